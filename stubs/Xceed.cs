// Stand-in for the compression library's licensing class: the map constructor sets the key. The
// stand-in keeps it and checks nothing; no compression is used.
namespace Xceed.Compression.Formats
{
    public static class Licenser
    {
        public static string LicenseKey;
    }
}
