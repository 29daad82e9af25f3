/*
 * Wraps a file-system path so callers can build child paths with Path.Combine and test whether a
 * file or directory exists there.
 */
using System.IO;

namespace SCCMConfig.DAL
{
    public class LocalFile
    {
        public string FilePath { get; set; }

        public LocalFile(string path)
        {
            FilePath = path;
        }

        public LocalFile Child(string path)
        {
            return new LocalFile(Path.Combine(FilePath, path));
        }

        public bool Exists()
        {
            return File.Exists(FilePath) || Directory.Exists(FilePath);
        }
    }
}
