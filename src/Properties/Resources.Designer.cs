using System.Resources;

namespace CaeCompressor.Properties
{
    internal class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                {
                    resourceManager = new ResourceManager("CaeCompressor.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceManager;
            }
        }

        //The bundled caesiumclt.exe, written out by Compressor.EnsureExeExists.
        internal static byte[] caesiumclt
        {
            get { return (byte[])ResourceManager.GetObject("caesiumclt"); }
        }
    }
}
