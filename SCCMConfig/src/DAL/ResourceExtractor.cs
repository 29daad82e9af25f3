/*
 * Reads files embedded as assembly manifest resources. GetTextFileFromResource decodes a resource
 * from this assembly's SCCMConfig.Resources namespace into a string. ExtractFile finds a resource
 * under a given namespace, in a given or the executing assembly, and SaveDLL writes its bytes to a
 * folder, reporting success as a boolean.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SCCMConfig.DAL
{
    public class ResourceExtractor
    {
        public static string GetTextFileFromResource(string fileName)
        {
            // Get the currently executing assembly.
            Assembly assembly = Assembly.GetExecutingAssembly();
            // A missing resource makes GetManifestResourceStream return null, and the BinaryReader
            // constructor then throws.
            BinaryReader br = new BinaryReader(assembly.GetManifestResourceStream("SCCMConfig.Resources." + fileName));
            byte[] bytes;
            // Reads the whole stream at once. Convert.ToInt32 throws for lengths above
            // int.MaxValue.
            bytes = br.ReadBytes(Convert.ToInt32(br.BaseStream.Length));
            br.Close();
            // Decodes with the platform's default encoding, so text in other encodings may not
            // come back exactly.
            return System.Text.Encoding.Default.GetString(bytes);
        }



        /// <summary>
        /// A null assembly means the executing assembly, and an empty output name means the
        /// resource file name is reused. The resource name is the namespace, then ".Resources.",
        /// then the file name.
        /// </summary>
        public static bool ExtractFile(string filename, string destinationFolder,string defaultNamespace, [Optional] Assembly assembly, [Optional] string outputFilename)
        {
            //steed check: no null reference
            if (assembly == null)
            {
                assembly = Assembly.GetExecutingAssembly();
            }
            if (string.IsNullOrEmpty(outputFilename))
            {
                outputFilename = filename;
            }

            BinaryReader br = null;
            try
            {
                br = new BinaryReader(assembly.GetManifestResourceStream(defaultNamespace+".Resources."+filename));
            }
            catch
            {
                // Any failure to open the resource is rethrown as a plain Exception that names the
                // file.
                throw new Exception("Cannot extract file: " + filename);
            }
            using (br)
                return SaveDLL(br, outputFilename, destinationFolder);

        }

        /// <summary>
        /// Creates the folder when missing and overwrites any existing file. It returns false
        /// instead of throwing on any I/O failure.
        /// </summary>
        private static bool SaveDLL(BinaryReader dll, string filename, string destinationFolder)
        {
            string tempFolderPath = destinationFolder;

            try
            {
                if (!Directory.Exists(tempFolderPath))
                {
                    Directory.CreateDirectory(tempFolderPath);
                }

                string fullPath = Path.Combine(tempFolderPath, filename);
                using (FileStream fs = new FileStream(fullPath, FileMode.Create))
                {
                    // Sizes the file to the resource length before the bytes are written.
                    fs.SetLength(dll.BaseStream.Length);
                    using (BinaryWriter bw = new BinaryWriter(fs))
                    {
                        bw.Write(dll.ReadBytes((int)dll.BaseStream.Length));
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }
    }
}
