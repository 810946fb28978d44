// Stand-in for the host CAD program's managed runtime API: only the members the extension uses.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;

namespace Autodesk.AutoCAD.Runtime
{
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public class DynamicLinker
    {
        // Nothing to load here: the runtime loads the native stand-in on the first P/Invoke.
        public void LoadModule( string fileName, bool printErrors, bool loadDependencies )
        {
        }
    }

    public static class SystemObjects
    {
        public static readonly DynamicLinker DynamicLinker = new DynamicLinker();
    }

    /// <summary>
    /// A layer or filter and its block of native memory, laid out as the native module reads it:
    /// its kind, a pointer to an editor function or zero, and its name in UTF-16.
    /// </summary>
    public class RXObject
    {
        internal const int Layer = 1, Filter = 2;
        private static readonly Dictionary<IntPtr, RXObject> objects_ = new Dictionary<IntPtr, RXObject>();

        public IntPtr UnmanagedObject { get; private set; }
        public string Name { get; private set; }

        internal RXObject( int kind, string name )
        {
            IntPtr block = Marshal.AllocHGlobal( 2 * IntPtr.Size + 2 * ( name.Length + 1 ) );
            Marshal.WriteInt32( block, kind );
            Marshal.WriteIntPtr( block, IntPtr.Size, IntPtr.Zero );
            Marshal.Copy( ( name + "\0" ).ToCharArray(), 0, block + 2 * IntPtr.Size, name.Length + 1 );
            Attach( block );
        }

        internal RXObject( IntPtr block )
        {
            Attach( block );
        }

        private void Attach( IntPtr block )
        {
            UnmanagedObject = block;
            Name = Marshal.PtrToStringUni( block + 2 * IntPtr.Size );
            objects_[ block ] = this;
        }

        internal IntPtr Editor
        {
            get { return Marshal.ReadIntPtr( UnmanagedObject, IntPtr.Size ); }
        }

        /// <summary>Returns the object made for this block, else a new one of the block's kind.</summary>
        public static RXObject Create( IntPtr unmanagedPointer, bool autoDelete )
        {
            RXObject made;
            if( objects_.TryGetValue( unmanagedPointer, out made ) )
                return made;
            if( Marshal.ReadInt32( unmanagedPointer ) == Filter )
                return new LayerFilter( unmanagedPointer );
            return new LayerTableRecord( unmanagedPointer );
        }
    }
}
