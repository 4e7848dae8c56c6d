/*
 * Loads a PNG embedded in the assembly under the PriviVia. prefix into a frozen bitmap.
 */
using System.IO;
using System.Reflection;
using System.Windows.Media.Imaging;

namespace PriviVia
{
    public static class Res
    {
        public static BitmapSource Png(string name, int size)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("PriviVia." + name))
            {
                // The resource is copied to memory and loaded with OnLoad caching, so the bitmap
                // keeps its pixels after the stream is disposed.
                var ms = new MemoryStream();
                s.CopyTo(ms);
                ms.Position = 0;
                var b = new BitmapImage();
                b.BeginInit();
                b.CacheOption = BitmapCacheOption.OnLoad;
                // A size of zero or less keeps the image's own width.
                if (size > 0)
                    b.DecodePixelWidth = size;
                b.StreamSource = ms;
                b.EndInit();
                b.Freeze();
                return b;
            }
        }
    }
}
