/*
 * Gives each test a uniquely named directory under the temp path. The first File call creates it
 * and Dispose deletes it recursively.
 */
using System;
using System.IO;

namespace SCCMConfig.Tests
{
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "sccmconfig-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Creates any parent folders, overwrites an existing file, writes empty content by default
        /// and returns the full path.
        /// </summary>
        public string File(string name, string content = "")
        {
            var path = System.IO.Path.Combine(Path, name);
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        public void Dispose()
        {
            if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }
}
