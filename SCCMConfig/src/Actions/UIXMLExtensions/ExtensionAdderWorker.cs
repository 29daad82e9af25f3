/*
 * Installs and removes console UI extension files under the admin folder's XmlStorage\Extensions
 * tree, inside fixed GUID subfolders of Actions and Nodes. DoWork deletes any existing node and
 * action files, then writes only the action file, built from an embedded XML resource with a
 * placeholder replaced. Uninstall deletes both files. Every folder lookup creates missing
 * directories on the way, so even Uninstall can leave empty folders behind. A progress message
 * goes out through WorkerReportProgress before either operation.
 */
using System;
using System.IO;
using SCCMConfig.DAL;
using SCCMConfig.Domain;

namespace SCCMConfig.Actions.UIXMLExtensions {
    public class ExtensionAdderWorker {
        public bool DoWork(SCCMInstallationProperties pSCCMProps, SCSProperties pSCSProps) {
            if (WorkerReportProgress != null){
                WorkerReportProgress(this, new ProgressEventArgs(" - Adding UI extensions..."));            
            }
            var extensionFolder = GetExtensionFolder(pSCCMProps.AdminFolder);
            var actionFolder = GetActionGUIDFolder(extensionFolder);
            var nodeFolder = GetNodeGUIDFolder(extensionFolder);
            var nodeStr = Path.Combine(nodeFolder, _IntelScsNodeFileName);
            var actionStr = Path.Combine(actionFolder, _IntelScsActionFileName);
            var actionResource = ResourceExtractor.GetTextFileFromResource("XML_Files." + _IntelScsActionFileName);
            // string.Replace substitutes every occurrence of the placeholder in the resource text.
            var replacedActionResource = actionResource.Replace("acuwizardpath", "2978d,knmcntodokdnfnjknt");

            // An existing node file is removed and never written again here. The action file is
            // deleted and then rewritten from the resource.
            if (File.Exists(nodeStr)) File.Delete(nodeStr);
            if (File.Exists(actionStr)) File.Delete(actionStr);
            File.WriteAllText(actionStr, replacedActionResource);
            return true;
        }

        public bool Uninstall(SCCMInstallationProperties pSCCMProps, SCSProperties pSCSProps) {
            if (WorkerReportProgress != null) {
                WorkerReportProgress(this, new ProgressEventArgs(" - Removing UI extensions..."));
            }
            var extensionFolder = GetExtensionFolder(pSCCMProps.AdminFolder);
            var actionFolder = GetActionGUIDFolder(extensionFolder);
            var nodeFolder = GetNodeGUIDFolder(extensionFolder);
            // File.Delete does not throw for a file that does not exist, and the folder lookups
            // above have just created the directories, so repeated uninstalls succeed.
            File.Delete(Path.Combine(actionFolder, _IntelScsActionFileName));
            File.Delete(Path.Combine(nodeFolder, _IntelScsNodeFileName));
            return true;
        }

        /// <summary>
        /// Returns Extensions\Actions\&lt;action GUID&gt; and creates each level that is missing.
        /// </summary>
        public string GetActionGUIDFolder(string pExtensionFolder) {
            var actionFolder = MergePathOrCreate(pExtensionFolder, "Actions");
            return MergePathOrCreate(actionFolder, _IntelScsActionGUID);
        }

        public string GetNodeGUIDFolder(string pExtensionFolder) {
            var nodeFolder = MergePathOrCreate(pExtensionFolder, "Nodes");
            return MergePathOrCreate(nodeFolder, _IntelScsNodeGUID);
        }

        /// <summary>
        /// Get where the UI extensions save the extensions
        /// </summary>
        /// <param name="pSCCMAdminFolder"></param>
        /// <returns></returns>
        public string GetExtensionFolder(string pSCCMAdminFolder) {
            var xmlStorageFolder = MergePathOrCreate(pSCCMAdminFolder, "XmlStorage");
            return MergePathOrCreate(xmlStorageFolder, "Extensions");
        }

        /// <summary>
        /// This methods merges two folders path and creates the folder if one doesn't exist.
        /// </summary>
        /// <param name="pBaseFolder"></param>
        /// <param name="pFolder"></param>
        /// <returns></returns>
        private string MergePathOrCreate(string pBaseFolder, string pFolder) {
            // For example, ("Admin", "XmlStorage") gives "Admin\XmlStorage". CreateDirectory also
            // creates any missing parent folders.
            var result = Path.Combine(pBaseFolder, pFolder);
            if (!Directory.Exists(result))
                Directory.CreateDirectory(result);
            return result;
        }


        /// <summary>
        /// Fixed subfolder names that the node and action files are placed under.
        /// </summary>
        private const string _IntelScsNodeGUID = "98d0236e-d896-47c0-93df-41748043a2f3";
        private const string _IntelScsActionGUID = "bf116d5c-8bab-4a42-b73d-3d10c9701900";
        private const string _IntelScsNodeFileName = "IntelScsNode.xml";
        private const string _IntelScsActionFileName = "IntelScsAction.xml";
        public event EventHandler<ProgressEventArgs> WorkerReportProgress;
    }
}
