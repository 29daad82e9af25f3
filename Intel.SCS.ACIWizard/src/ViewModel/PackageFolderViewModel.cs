/*
 * Lets the user pick a package folder for a wizard step, and writes every chosen path straight
 * into the shared SCS properties. InitilizeInfo runs on entry: the first time, it records whether
 * a path was already stored and, if so, loads it, which keeps CanChangePackageFolder false.
 * ValidateInfo then requires an existing folder and asks for confirmation when the folder is not
 * empty before finishing through the base step. BrowseCommand fills WorkingFolder from a folder
 * dialog.
 */
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.ACIWizard.View;
using Intel.SCSUICommons.Commands;
using Intel.SCSUICommons.Controls;
using Intel.SCS.WizardUX.View;
using Intel.SCS.WizardUX.ViewModel;
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;

namespace Intel.SCS.ACIWizard.ViewModel
{
    internal class PackageFolderViewModel : StepViewModel
    {
        public override string NextButtonText
        {
            get
            {
                return WizardUX.Properties.Resources.Next;
            }
        }

        private readonly ACICommonData _Data;

        private string _workingFolder;
        private static ILog _Log = LogManager.GetLogger(typeof(PackageFolderViewModel));
        public PackageFolderViewModel(ACICommonData pData) : base(Resources.PackageFolderTitle)
        {
            _Log.Debug("Entering SettingsViewModel.ctor");
            _Data = pData;
            StepUserControl = new PackageFolderView() { DataContext = this };

        }
        public string WorkingFolder
        {
            get { return _workingFolder; }
            set
            {
                _workingFolder = value;
                // The path is stored even when the folder does not exist yet, so the shared
                // properties always mirror the field.
                _Data.ActionPerformer.SCSProperties.SCCMPackageFolderPath = _workingFolder;
                OnPropertyChanged("WorkingFolder");
                // Only a non-empty path to an existing directory enables completion, so a typed
                // path to a folder not yet created leaves ExecutionDone false.
                ExecutionDone = !string.IsNullOrEmpty(WorkingFolder) && Directory.Exists(WorkingFolder);
            }
        }

        public ICommand Browse { get { return new RelayCommand(BrowseCommand); } }

        public override bool InitilizeInfo(out string err)
        {
            // Null means the question has not been answered yet, so it is computed once, and a
            // later re-entry keeps the first answer unless ValidateInfo has reset it.
            if (HadPreviousInstallationFolder == null)
            {
                HadPreviousInstallationFolder = !string.IsNullOrEmpty(_Data.ActionPerformer.SCSProperties.SCCMPackageFolderPath);
            }
            if ( HadPreviousInstallationFolder == true)
            {
                WorkingFolder = _Data.ActionPerformer.SCSProperties.SCCMPackageFolderPath;
            }
            // Unlike the WorkingFolder setter, this checks only that the path is non-empty, not
            // that it exists.
            ExecutionDone = !string.IsNullOrEmpty(WorkingFolder);
            OnPropertyChanged("ExecutionDone", "CanChangePackageFolder");
            return base.InitilizeInfo(out err);
        }

        public override void ValidateInfo(object param)
        {

            if ( Directory.Exists(WorkingFolder) == false)
            {
                // A missing folder unlocks the folder choice so the user can pick another one.
                HadPreviousInstallationFolder = false;
                OnPropertyChanged("CanChangePackageFolder");
                OnPostActionDone(false, Resources.SelectedFolderDoesNotExists);
                return;
            }
            if (Directory.GetFiles(WorkingFolder).Count() > 0 || Directory.GetDirectories(WorkingFolder).Count() > 0)
            {
                // The user's answer becomes the step result, and base validation is skipped. A
                // null answer reports nothing.
                MessageBoxView.Confirm(Resources.SelectedFolderContainsFiles, (x) => { if (x != null) OnPostActionDone(x.Value, ""); }, false);
                return;
            }
            _Log.Info("Leaving Settings Screen");
            base.ValidateInfo(param);
        }

        /// <summary>
        /// There are three states: null means not checked, true means a stored path was found, and
        /// false means the folder can be chosen.
        /// </summary>
        public System.Nullable<bool> HadPreviousInstallationFolder = null;

        public bool CanChangePackageFolder
        {
            get { return HadPreviousInstallationFolder == false; }
        }
        public void BrowseCommand(object o)
        {
            using FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            // With no folder chosen, the dialog starts at the root of the system drive.
            folderBrowserDialog.SelectedPath = string.IsNullOrEmpty(WorkingFolder) ? Path.GetPathRoot(Environment.SystemDirectory) : WorkingFolder;

            System.Windows.Forms.IWin32Window win = HwndSource.FromHwnd(Process.GetCurrentProcess().MainWindowHandle).RootVisual as System.Windows.Forms.IWin32Window;
            // If the dialog is cancelled, WorkingFolder and the stored path stay unchanged.
            if (folderBrowserDialog.ShowDialog(win) != DialogResult.OK) return;
            WorkingFolder = folderBrowserDialog.SelectedPath;
        }

    }
}
