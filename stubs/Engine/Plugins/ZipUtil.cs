// Stand-in for the UnityZip plugin (ZipUtil): unzips through System.IO.Compression. Entry paths
// are taken relative to location, and files already there are overwritten.
using System.IO.Compression;

public static class ZipUtil
{
    public static void Unzip(string zipFilePath, string location)
    {
        ZipFile.ExtractToDirectory(zipFilePath, location, true);
    }
}
