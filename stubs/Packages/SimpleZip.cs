// Stand-in for Assets.SimpleZip (not the real package): hands on to System.IO.Compression.ZipFile.
using System.IO;
using System.IO.Compression;

namespace Assets.SimpleZip
{
    public static class Zip
    {
        public static void CompressDirectory(string directory, string archivePath, bool overwrite)
        {
            if (overwrite && File.Exists(archivePath))
            {
                File.Delete(archivePath);
            }

            ZipFile.CreateFromDirectory(directory, archivePath);
        }

        public static void DecompressArchive(string archivePath, string outputDirectory, bool overwrite)
        {
            ZipFile.ExtractToDirectory(archivePath, outputDirectory, overwrite);
        }
    }
}
