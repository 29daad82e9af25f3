/*
 * Copies every manifest resource of an assembly whose name contains "Help" into a folder, naming
 * each file after the part of the resource name following that word.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;

namespace Intel.SCSUICommons
{
    /// <summary>
    /// General productivity uitilities.
    /// </summary>
    public class Utils
    {
        #region Resources

        /// <summary>
        /// Unpacks embedded help files (stored in resources) to file system folder.
        /// </summary>
        /// <param name="folderPath">Folder path.</param>
        /// <param name="assembly">Assembly containing help files.</param>
        public static void ExtractHelpFiles(string folderPath, Assembly assembly)
        {
            Directory.CreateDirectory(folderPath);

            string helpResource = "Help";
            foreach (var res in assembly.GetManifestResourceNames())
            {
                // Case-sensitive match anywhere in the resource name.
                if (res.Contains(helpResource))
                {
                    using (BinaryReader reader = new BinaryReader(assembly.GetManifestResourceStream(res)))
                    {
                        // Skips "Help" plus one separator character, so "My.App.Help.index.html"
                        // becomes "index.html".
                        string helpFile = Path.Combine(folderPath, res.Substring(res.IndexOf(helpResource) + helpResource.Length + 1));
                        using (var fs = File.OpenWrite(helpFile))
                        {
                            // OpenWrite keeps an existing file's old length, so it is set to the
                            // resource length to avoid leftover bytes.
                            fs.SetLength(reader.BaseStream.Length);
                            using (var writer = new BinaryWriter(fs))
                            {
                                // The whole resource is read into memory in one call; its length
                                // is cast to int.
                                writer.Write(reader.ReadBytes((int)reader.BaseStream.Length));
                            }
                        }
                    }
                }
            }
        }

        #endregion
    }
}
