// Stand-in for the Xceed Zip licenser, which can't be had here: it only holds the key it is given.
namespace Xceed.Zip.ReaderWriter
{
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
