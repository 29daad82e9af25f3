/*
 * Works out which features already have package folders under a root folder, and builds a feature
 * object for each folder it recognises. GetInstalledFeatures walks the sorted subfolders. It skips
 * each folder ending in " actions", along with the following folders that share its prefix. Every
 * other folder goes to GenerateFeatureFromPackageFolder, which returns null for anything it cannot
 * map, so such folders add nothing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using System.Windows;
using SCCMConfig.Actions;
using Intel.SCS.WizardUX.Model;
using Intel.SCS.ACIWizard.Model.DAL;

namespace Intel.SCS.ACIWizard.Model.BLL
{
    class InstallationIdentifierByFiles : InstallationIdentifier
    {
        string _root;

        public InstallationIdentifierByFiles(string pathToRootFolder)
        {
            _root = pathToRootFolder;
        }

        public List<IFeatureEx> GetInstalledFeatures()
        {

            List<IFeatureEx> found = new List<IFeatureEx>();

            List<string> folders = Directory.GetDirectories(_root).ToList();
            // Sorting puts "<name> actions" before "<name> installation", because 'a' sorts before
            // 'i'. The skip loop below depends on this order.
            folders.Sort();

            while (folders.Any())
            {
                string currentFolder = folders[0].ToLowerInvariant();
                
                // For example, "c:\root\foo actions" gives the prefix "c:\root\foo". The loop
                // drops it and any following folders that start with that prefix. It stops at
                // "c:\root\foo installation", which is then processed below.
                if (currentFolder.EndsWith(" actions"))
                {
                    string possiblePackageFolder = currentFolder.Substring(0, currentFolder.LastIndexOf(" actions"));

                    do
                    {
                        folders.RemoveAt(0);
                        // The list can run empty while folders are being skipped, so the method
                        // returns here.
                        if (!folders.Any())
                            return found;
                        currentFolder = folders[0].ToLowerInvariant();
                    }
                    while ( currentFolder.StartsWith(possiblePackageFolder) && !currentFolder.Equals(possiblePackageFolder + " installation"));
                }
                
                IFeatureEx feature = GenerateFeatureFromPackageFolder(currentFolder);
                if (feature != null)
                    found.Add(feature);
                
                // Removes the folder just processed, which is the one at index 0 after any
                // skipping.
                folders.RemoveAt(0);
            }
            return found;
        }
        private IFeatureEx GenerateFeatureFromPackageFolder(string folder)
        {
            IFeatureEx featureEx = null;
            string folderName = new DirectoryInfo(folder).Name;

            // Names are compared with the package folder paths in lowercase, because currentFolder
            // was lowercased.
            if (folderName.Equals(SCCMConfig.Actions.SCCM_DB_WQL.AMTCommands20.Package.FolderPath.ToLowerInvariant()))
            {
                featureEx = new AMTIntegrationFeature();
            }
            else if (folderName.Equals(SCCMConfig.Actions.SCCM_DB_WQL.PlatformDiscoveryCommand20.Package.FolderPath.ToLowerInvariant()))
            {
                featureEx = new PlatformDiscoveryFeature();
            }
            else if (folderName.Equals(SCCMConfig.Actions.SCCM_DB_WQL.FrameworkCommand20.Package.FolderPath.ToLowerInvariant()))
            {
                featureEx = new SCSFrameworkFeature();
            }
            else if (folderName.EndsWith(" installation"))
            {
                // An installation folder becomes a plugin feature built from the first file whose
                // name ends in ".msi". If there is no such file, the folder is ignored.
                string msifile = Directory.GetFiles(Path.Combine(_root, folder)).FirstOrDefault(x => x.EndsWith(".msi"));
                if (string.IsNullOrEmpty(msifile))
                    return null;
                return new PluginFeature(msifile) { IsInstalled = true };
            }
            else
                return null;

            // A built-in feature is accepted only if IsPathValid accepts the path to the first
            // entry of its FilesToCopy inside this folder.
            string pathToFile = Path.Combine(folder, featureEx.FeatureProperties.FilesToCopy[0]);

            if (!featureEx.IsPathValid(pathToFile))
                return null;
            featureEx.PathToFile = pathToFile;
            featureEx.IsInstalled = true;            
            return featureEx;
        }
    }
}
