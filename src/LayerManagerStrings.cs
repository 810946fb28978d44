using System.Resources;

namespace Autodesk.Aec
{
	/// <summary>Retrieves strings saved in the neutral resources file.</summary>
    public class LayerManagerStrings
	{
		private static ResourceManager rm_ = null;

        public static string GetString( string name )
        {
			// The unsynchronized null check lets concurrent first calls each create a manager; the
			// last assignment wins.
			if ( rm_ == null )
			{
                rm_ = new ResourceManager(typeof(LayerManagerStrings));
			}
			return rm_.GetString( name );
		}
	}
}
