/*
 * Writes each feature's package files into its SCCM package subfolders, driven by the task set on
 * each feature in the SCS properties. For every feature that is not preserved, DoWork records
 * which target folders already exist, creates missing ones and clears their top-level files. It
 * then fills each folder from embedded resources and from the feature's own source files. For
 * removal or upgrade, existing folders are filled through sibling "_temp" folders; the old folders
 * are deleted and each temp folder is moved into the old name. Script resources get placeholder
 * tokens replaced before they are written, and progress messages go out through
 * WorkerReportProgress.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using SCCMConfig.Actions.SCCM_DB_WQL;
using SCCMConfig.DAL;
using SCCMConfig.Domain;
using System.Security;
using RalleNix.Utils;

namespace SCCMConfig.Actions.Batch_Files
{
    [ActionOrder(2)]
    public class FileActionsWorker : IWorker
    {
        #region Events

        public event EventHandler<ProgressEventArgs> WorkerReportProgress;

        #endregion Events

        #region Override Actions
        /// <summary>
        /// Returns true on every path that finishes; errors from extraction, copying or moving
        /// propagate as exceptions, and only folder deletion in Uninstall is silenced.
        /// </summary>
        public bool DoWork(SCCMInstallationProperties pSCCMProps, SCSProperties pSCSProps)
        {
            foreach (var item in pSCSProps.AllFeatureProperties)
            {
                if (item.Task != FeatureProperties.FeatureTask.Preserve)
                {
                    // Maps the feature to its embedded resource segment: plugins share one
                    // segment, and other names turn "(R)" into "_R_" and spaces into underscores,
                    // e.g. "My Feature(R) X" gives "PackageFiles.My_Feature_R__X.".
                    string resourceFolder = string.Format("PackageFiles.{0}." ,item.IsSFPlugin ? "SCSPlugin" : item.FeatureName.Replace("(R)", "_R_").Replace(' ', '_'));
                    // A missing package folder ends the whole loop, so this feature and every
                    // later one are skipped while the worker still returns true.
                    if (pSCSProps.SCCMPackageFolderPath == null)
                    {
                        if (WorkerReportProgress != null)
                        {
                            WorkerReportProgress.Invoke(this, new ProgressEventArgs(" - No package folder, Skipping batch flow..."));
                        }
                        return true;
                    }
                    // This must run before EnsureFolder, so the list holds only folders that
                    // existed before this run; that list decides which folders are staged and
                    // which are deleted.
                    List<string> existingFolders = GetInstalledFolders(item, pSCSProps.SCCMPackageFolderPath);
                    EnsureFolder(item, pSCSProps.SCCMPackageFolderPath);
                    // Clearing runs before any staging, so an existing folder loses its top-level
                    // files even when its new content is written to a temp folder.
                    ClearFolderFiles(item, pSCSProps.SCCMPackageFolderPath);
                    List<string> folders = item.GetSCCMPackagesSubFolders(pSCSProps.SCCMPackageFolderPath, false);
                    List<string> backedup = new List<string>();
                    string temppostfix = "_temp";
                    // Removal and upgrade replace existing folders as a whole; install and
                    // reinstall write straight into them.
                    bool backupNeeded = item.ToRemove || item.ToUpgrade;
                    if (item.ToInstall || item.ToReinstall || item.ToUpgrade)
                    {
                        if (WorkerReportProgress != null)
                        {
                            WorkerReportProgress.Invoke(this, new ProgressEventArgs(string.Format(" - Creating required files for {0} folder...", item.FeatureName)));
                        }
                        foreach (var folder in folders)
                        {
                            var destinationPath = folder;
                            if (existingFolders.Contains(folder))
                            {
                                if (backupNeeded)
                                {
                                    // New files go to a sibling such as "Pkg_temp" for folder
                                    // "Pkg", which leaves the old folder in place until the
                                    // removal step below.
                                    destinationPath = folder + temppostfix;
                                    if (!Directory.Exists(destinationPath))
                                    {
                                        Directory.CreateDirectory(destinationPath);
                                    }
                                    backedup.Add(folder);
                                }
                            }
                            // Plugin features get embedded resources only in action folders, and
                            // non-action folders get the feature's source files. A non-plugin
                            // feature's non-action folder therefore gets both.
                            if (!item.IsSFPlugin || item.IsActionFolder(folder))
                            {
                                ExtractResources(item, destinationPath, resourceFolder, pSCCMProps);
                            }
                            if (!item.IsActionFolder(folder))
                            {
                                CopyFilesForFeature(item, destinationPath);
                            }
                        }
                    }
                    // An existing folder is deleted only if it is the directory of the source
                    // files, an action folder or a staged folder; other existing folders survive
                    // removal.
                    if (backupNeeded)
                    {
                        foreach (var folder in existingFolders)
                        {
                            if (((!string.IsNullOrEmpty(item.PathToSourceFiles)) &&
                                Path.GetDirectoryName(item.PathToSourceFiles).Equals(folder, StringComparison.InvariantCultureIgnoreCase)) || item.IsActionFolder(folder) || backedup.Contains(folder))
                            {
                                Uninstall(folder);
                            }

                        }
                    }
                    // This runs after deletion so each temp folder can take the original name; for
                    // a plain removal the list is empty and nothing moves.
                    foreach (var folder in backedup)
                    {
                        Directory.Move(folder + temppostfix, folder);
                    }
                }
            }
            return true;
        }
        #endregion Override Actions

        #region Private Actions
        /// <summary>
        /// Takes every manifest resource whose name contains the segment and writes it under the
        /// text that follows the segment. For example, a resource ending in
        /// "PackageFiles.SCSPlugin.run.bat" becomes run.bat in destfolder.
        /// </summary>
        private void ExtractResources(FeatureProperties featureProperties, string destfolder, string resourceFolder, SCCMInstallationProperties pSCCMProps)
        {
            string resourceFile;
            foreach (var file in Assembly.GetExecutingAssembly().GetManifestResourceNames().Where(x => x.Contains(resourceFolder)))
            {
                resourceFile = file.Split(new string[] { resourceFolder }, StringSplitOptions.None)[1];
                string fileFullPath = Path.Combine(destfolder, resourceFile);
                string ext = Path.GetExtension(fileFullPath).ToLower();
                // Scripts are read as text so their tokens can be replaced; any other resource is
                // extracted unchanged through ExtractResourceFile.
                if (ext.Contains("bat") || ext.Contains("vbs") || ext.Contains("ps1"))
                {
                    // The lookup name passed to the extractor is everything after "Resources." in
                    // the manifest name.
                    string content = ResourceExtractor.GetTextFileFromResource(file.Split(new string[] { "Resources." }, StringSplitOptions.None)[1]);
                    // Success codes are joined with single spaces, so codes 0 and 1 become "0 1".
                    content = content.Replace("%_ACUSuccesCodes%", string.Join(" ", SCCMCommandImpl.GetACUSuccessCodes().Select(x => x.ToString()).ToArray()));
                    
                    #region Subscription workflow

                    if (featureProperties is PluginProperties)
                    {
                        var pass = SecureStringUtilities.UnsecureString((featureProperties as PluginProperties).ProfileEncryptionPassword, false);
                        // The password is wrapped in double quotes and every % is doubled so batch
                        // files do not expand it; a null password becomes "".
                        content = content.Replace("%_DecryptionPassword%", string.Format("\"{0}\"", pass ?? string.Empty).Replace("%", "%%"));
                        string profileXML = (featureProperties as PluginProperties).ProfileXML;
                        // Line breaks are stripped so the XML fits in one single-quoted literal; a
                        // null XML becomes ''.
                        content = content.Replace("$ProfileXML", string.Format("'{0}'", (profileXML ?? string.Empty).Replace(Environment.NewLine, "")));
                    }
                    #endregion

                    // Server name and site code are substituted in every script, whether or not
                    // the feature is a plugin.
                    content = content.Replace("%DEFAULTMP%", pSCCMProps.ServerName);
                    content = content.Replace("%DEFAULTSiteCode%", pSCCMProps.SiteCode);

                    File.WriteAllText(fileFullPath, content);
                }
                else
                {
                    ExtractResourceFile(file, destfolder, resourceFile);
                }
            }
        }

        /// <summary>
        /// Deletes top-level files, then each subdirectory recursively, then the emptied folder
        /// itself. Any exception stops deletion where it occurred and is discarded, so the caller
        /// carries on.
        /// </summary>
        private void Uninstall(string packageFolder)
        {
            if (WorkerReportProgress != null)
            {
                WorkerReportProgress.Invoke(this, new ProgressEventArgs(string.Format(" - Removing package files from {0} folder...", packageFolder)));
            }
            try
            {
                Directory.GetFiles(packageFolder).ToList().ForEach(File.Delete);
                new DirectoryInfo(packageFolder).GetDirectories().Select(x => x.FullName).ToList().ForEach(x => Directory.Delete(x, true));
                Directory.Delete(packageFolder);
            }
            catch (Exception)
            { }
        }

        private void CopyFilesForFeature(FeatureProperties featureProps, string featurePackageFolder)
        {
            CopyMultipleFiles(featureProps.PathToSourceFiles, featureProps.FilesToCopy, featurePackageFolder);
            // Profile handling runs only for the feature whose name equals this literal exactly,
            // case-sensitive.
            if (featureProps.FeatureName.Equals("Intel AMT"))
            {
                CopyProfile(featureProps, featurePackageFolder);
            }
        }

        private void CopyProfile(FeatureProperties featureProps, string featurePackageFolder)
        {
            // Only plugin features that carry a profile name take part.
            if (featureProps is PluginProperties && !string.IsNullOrEmpty((featureProps as PluginProperties).ProfileName))
            {
                // The old profile file is deleted only when it is a different path from the
                // current profile (case-insensitive) and exists on disk.
                if (!string.IsNullOrEmpty((featureProps as PluginProperties).ProfileNameToRemove) &&
                    !(featureProps as PluginProperties).ProfileNameToRemove.Equals((featureProps as PluginProperties).ProfileName, StringComparison.InvariantCultureIgnoreCase) &&
                    File.Exists((featureProps as PluginProperties).ProfileNameToRemove))
                {
                    File.Delete((featureProps as PluginProperties).ProfileNameToRemove);
                }
                // With RCS integration set, no profile file is put into the package folder.
                if (!featureProps.RCSIntegration)
                {
                    var profileName = Path.Combine(featurePackageFolder, Path.GetFileName((featureProps as PluginProperties).ProfileName));
                    // The copy is skipped when the profile already is the target file, since
                    // copying a file onto itself fails.
                    if (!(featureProps as PluginProperties).ProfileName.Equals(profileName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        File.Copy((featureProps as PluginProperties).ProfileName, profileName, true);
                    }
                }
            }
        }

        /// <summary>
        /// The source may name a folder or a file; for a file, its directory is used. Each listed
        /// name is copied with overwrite to the same name under the destination.
        /// </summary>
        private void CopyMultipleFiles(string from, List<string> filesToCopy, string to)
        {
            string folder = Directory.Exists(from) ? from : Path.GetDirectoryName(from);
            // When source and destination are the same folder, the files are already in place, so
            // nothing is created or copied.
            if (folder.Equals(to, StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            if (!Directory.Exists(to))
            {
                Directory.CreateDirectory(to);
            }
            foreach (var fileToCopy in filesToCopy)
            {
                File.Copy(Path.Combine(folder, fileToCopy), Path.Combine(to, fileToCopy), true);
            }
        }

        private void ExtractResourceFile(string pFileName, string destFolder, string pDestFileName)
        {
            // Passes the part after ".Resources." as the resource name, the same part
            // ExtractResources uses for script text.
            var resourceName = pFileName.Split(new string[] { ".Resources." }, StringSplitOptions.None)[1];
            ResourceExtractor.ExtractFile(resourceName, destFolder, "SCCMConfig", null, pDestFileName);
        }

        /// <summary>
        /// Keeps only the candidate subfolders that already exist on disk.
        /// </summary>
        private List<string> GetInstalledFolders(FeatureProperties featureProps, string pSCCMPackageFolderPath)
        {
            var retList = new List<string>();
            var subFolders = featureProps.GetSCCMPackagesSubFolders(pSCCMPackageFolderPath, true);
            foreach (var folder in subFolders)
            {
                if (Directory.Exists(folder))
                {
                    retList.Add(folder);
                }
            }
            return retList;
        }

        private void EnsureFolder(FeatureProperties featureProps, string pSCCMPackageFolderPath)
        {
            // Features being removed get no new folders.
            if (!featureProps.ToRemove)
            {
                var subFolders = featureProps.GetSCCMPackagesSubFolders(pSCCMPackageFolderPath, false);
                foreach (var folder in subFolders)
                {
                    if (!Directory.Exists(folder))
                    {
                        Directory.CreateDirectory(folder);
                    }
                }
            }
        }

        private void ClearFolderFiles(FeatureProperties featureProps, string pSCCMPackageFolderPath)
        {
            var subFolders = featureProps.GetSCCMPackagesSubFolders(pSCCMPackageFolderPath, false);
            foreach (var folder in subFolders)
            {
                // A folder is cleared only when the feature has source files and the folder is not
                // their directory, so the source files survive for the copy step; subfolders are
                // left untouched.
                if (!string.IsNullOrEmpty(featureProps.PathToSourceFiles) && !Path.GetDirectoryName(featureProps.PathToSourceFiles).Equals(folder, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (Directory.Exists(folder))
                    {
                        Directory.GetFiles(folder).ToList().ForEach(File.Delete);
                    }
                }
            }
        }
        #endregion Private Actions
    }
}
