using System;
using System.Windows.Forms;
using Autodesk.Aec;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.LayerManager;

namespace Example
{
    /// <summary>
    /// Does the host's part: loads the extension, opens the layer manager window on a drawing
    /// whose layers are named on the command line, and unloads the extension when it closes.
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main( string[] layerNames )
        {
            AecLayerManagerEx extension = new AecLayerManagerEx();
            extension.Initialize();
            Application.Run( new MainForm( new Database( layerNames ) ) );
            extension.Terminate();
        }
    }
}
