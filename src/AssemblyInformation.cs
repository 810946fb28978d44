using System;
using System.Reflection;

[assembly: AssemblyVersion( Autodesk.Aec.AssemblyInformation.Version )]
[assembly: AssemblyFileVersion( Autodesk.Aec.AssemblyInformation.Version )]
[assembly: AssemblyCopyright( Autodesk.Aec.AssemblyInformation.Copyright )]

namespace Autodesk.Aec
{
    /// <summary>
    /// Internal class used to update the version information of the DLL.
    /// </summary> 
    internal class AssemblyInformation
    {
        /// <summary>
        /// Constants are compiled into any assembly that references them, so callers keep the old
        /// value until rebuilt.
        /// </summary>
        public const string Version      = "5.7.68.0";
        public const string Copyright    = "(C) Copyright Example Software, Inc. 1998-2008. All rights reserved.";
    }
}
