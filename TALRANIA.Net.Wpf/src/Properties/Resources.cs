using System.IO;

namespace TALRANIA.Net.Wpf.Properties
{
    internal static class Resources
    {
        /// <summary>
        /// The sound played when an order is matched (match.wav, a blank placeholder).
        /// </summary>
        public static UnmanagedMemoryStream match => (UnmanagedMemoryStream)typeof(Resources).Assembly.GetManifestResourceStream("TALRANIA.Net.Wpf.Properties.match.wav");
    }
}
