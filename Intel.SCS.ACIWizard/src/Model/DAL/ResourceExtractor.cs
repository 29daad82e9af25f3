/*
 * Copies a resource embedded in the executing assembly, named Intel.SCS.ACIWizard.Resources.
 * followed by the file name, to a file of the same name in a destination folder. ExtractFile
 * throws a wrapped exception naming the file when the resource cannot be opened, while SaveDLL
 * reports write failures as false.
 */
using System.IO;
using System.Reflection;

namespace Intel.SCS.ACIWizard.Model.DAL
{
    class ResourceExtractor
    {
        public static bool ExtractFile(string filename, string destinationFolder)
        {
            Assembly assembly        = Assembly.GetExecutingAssembly();
            BinaryReader reader = null;

            try
            {
                // GetManifestResourceStream returns null for an unknown name, and BinaryReader
                // throws on a null stream, so a wrong file name lands in the catch below.
                reader = new BinaryReader(assembly.GetManifestResourceStream(
                     string.Format("Intel.SCS.ACIWizard.Resources.{0}", filename))
                     );

            }
            catch (System.Exception ex)
            {
                throw new System.Exception(Intel.SCS.ACIWizard.Properties.Resources.Cannot_extract_embedded_resource__ + filename, ex);
            }

            using (reader)
                return SaveDLL(reader, filename, destinationFolder);

        }

        private static bool SaveDLL(BinaryReader dll, string filename, string destinationFolder)
        {
            try
            {
                // Folder there or not, not a problem
                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                string path = Path.Combine(destinationFolder, filename);
                
                // FileMode.Create replaces any existing file. The whole resource is then read in
                // one ReadBytes call, with its length cast to int.
                using (FileStream objfilestream = new FileStream(path, FileMode.Create))
                {
                    objfilestream.SetLength(dll.BaseStream.Length);
                    using (BinaryWriter sw = new BinaryWriter(objfilestream))
                        sw.Write(dll.ReadBytes((int)dll.BaseStream.Length));
                };
            }
            catch (System.Exception)
            {
                // Any failure to create the folder or write the file is turned into a false result
                // instead of an exception.
                return false;
                
            }
            return true;
        }
    }
}
