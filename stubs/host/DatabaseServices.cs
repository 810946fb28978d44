// Stand-in for the host CAD program's drawing database: a layer table and read-only transactions.
using System;
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead
    }

    public struct ObjectId
    {
        internal readonly object Target;

        internal ObjectId( object target )
        {
            Target = target;
        }
    }

    public class Database
    {
        internal readonly LayerTable Layers = new LayerTable();
        public readonly TransactionManager TransactionManager = new TransactionManager();

        public Database( params string[] layerNames )
        {
            foreach( string name in layerNames )
                Layers.Records.Add( new LayerTableRecord( name ) );
        }

        public ObjectId LayerTableId
        {
            get { return new ObjectId( Layers ); }
        }
    }

    public class TransactionManager
    {
        public Transaction StartTransaction()
        {
            return new Transaction();
        }

        /// <summary>
        /// This stub ignores mode and openErased and hands back the wrapped object as it is, while
        /// AutoCAD opens the object within the top transaction in the requested mode.
        /// </summary>
        public object GetObject( ObjectId id, OpenMode mode, bool openErased )
        {
            return id.Target;
        }
    }

    public class Transaction
    {
        // Nothing is written through a transaction here, so there is nothing to roll back.
        public void Abort()
        {
        }
    }

    public class LayerTable : IEnumerable
    {
        internal readonly List<LayerTableRecord> Records = new List<LayerTableRecord>();

        public IEnumerator GetEnumerator()
        {
            foreach( LayerTableRecord record in Records )
                yield return new ObjectId( record );
        }
    }

    public class LayerTableRecord : RXObject
    {
        internal LayerTableRecord( string name ) : base( Layer, name )
        {
        }

        internal LayerTableRecord( IntPtr block ) : base( block )
        {
        }
    }
}
