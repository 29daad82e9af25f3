/*
 * Wraps one installable feature for data binding and maps between localized action strings and the
 * feature's installer task, file path and integration flag. Setting SelectedAction changes the
 * task, then locks path and integration editing unless the task is install, change or upgrade.
 * Choosing no change puts back the integration flag and path captured in the constructor. A file
 * path comes either from a file dialog that reopens until the feature accepts the file, or from
 * CheckPath, which probes a location, its nearest existing folder and then parent folders for a
 * fixed layout. Setters raise change notifications for every property that depends on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Intel.SCS.ACIWizard.Model.BLL.Features;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.WizardUX.Model;
using Intel.SCS.WizardUX.ViewModel;

using Microsoft.Win32;
using Intel.SCSUICommons.Controls;

namespace Intel.SCS.ACIWizard.ViewModel
{
	/// <summary>
	/// Enable to choose a file or to checkit
	/// </summary>
	internal class FeatureViewModel : BaseViewModel
	{
		/// <summary>
		/// Snapshot taken in the constructor before any edit; the no-change action uses it to undo
		/// the user's changes.
		/// </summary>
		private bool InitialRCSIntegration;
		private string InitialPath;

		/// <summary>
		/// Written by the SelectedAction setter and true when the current task does not allow a
		/// file path.
		/// </summary>
		private bool _PathDisabled;
		public bool PathDisabled
		{
			get { return _PathDisabled; }
			set
			{
				_PathDisabled = value;
				OnPropertyChanged("PathDisabled");
			}
		}

		/// <summary>
		/// Set together with PathDisabled and has no notification of its own, so SelectedAction
		/// raises RCSIntegrationAllowed explicitly.
		/// </summary>
		private bool RCSIntegrationDisabled { get; set; }

		private IFeatureEx iFeature;
		public string Name { get { return iFeature.FeatureName; } }
		public string Path
		{
			get
			{
				return iFeature.PathToFile;
			}
			set
			{
				iFeature.PathToFile = value;
				// PathDescription is derived from Path, so both are notified.
				OnPropertyChanged(new[] { "Path", "PathDescription" });
			}
		}

		public string PathDescription
		{
			get
			{
				// A null or empty path shows a prompt to browse instead.
				if (!string.IsNullOrEmpty(Path))
					return Path;

				return Resources.Click_on_the_Browse_button_to_select_the_component_file_;
			}
		}

		public bool Installed
		{
			get
			{
				return iFeature.IsInstalled;
			}
		}

		/// <summary>
		/// Should uninstall the existing feature.
		/// </summary>		
		public bool Remove
		{
			get
			{
				return iFeature.Task == InstallerTask.Remove;
			}
		}

		public bool Install
		{
			get
			{
				// True for Install, ReInstall, Change and Upgrade; Preserve, Remove and any other
				// task give false.
				return iFeature.Task == InstallerTask.Install || iFeature.Task == InstallerTask.ReInstall || iFeature.Task == InstallerTask.Change || iFeature.Task == InstallerTask.Upgrade; 
			}
			set
			{
				// The assigned value is ignored and the action follows the feature state. For
				// example, an installed feature outside the upgrade flow gets the Change string,
				// and SelectedAction turns that into the Change task.
				SelectedAction = iFeature.IsInstalled ? IsUpgradeFlow ? Resources.FeatureActionUpgrade : Resources.FeatureActionChange : Resources.FeatureActionInstall;
			}
		}


		public bool RCSIntegration
		{
			get { return iFeature.RCSIntegration; }
			set
			{
				iFeature.RCSIntegration = value;
				OnPropertyChanged(new[] { "RCSIntegration", "Install" });
			}
		}

		public bool RCSIntegrationAllowed
		{
			get
			{
				// Never allowed for the framework feature, nor while the selected action has
				// disabled it.
				return (iFeature.FeatureName != SCSFrameworkFeature.Name) && !RCSIntegrationDisabled;
			}
		}

		public bool Removable
		{
			get { return iFeature.IsRemovable; }
		}

		/// <summary>
		/// Uninstall is permitted until a caller turns it off.
		/// </summary>
		private bool _allowUninstall = true;

		public bool AllowUninstall
		{
			get { return _allowUninstall; }
			set
			{
				_allowUninstall = value;
				OnPropertyChanged("AllowUninstall");
			}
		}

		public string SelectedAction
		{
			get
			{
				// ReInstall shares the Install label, and unknown tasks show as no change.
				switch (iFeature.Task)
				{
					case InstallerTask.Change:
						return Resources.FeatureActionChange;
					case InstallerTask.Install:
					case InstallerTask.ReInstall:
						return Resources.FeatureActionInstall;
					case InstallerTask.Preserve:
						return Resources.FeatureActionNoChange;
					case InstallerTask.Remove:
						return Resources.FeatureActionRemove;
					case InstallerTask.Upgrade:
						return Resources.FeatureActionUpgrade;
					default:
						return Resources.FeatureActionNoChange;
				}
			}
			set
			{
				// Matches the exact localized resource strings; any other text falls through to
				// Preserve.
				if (value.Equals(Resources.FeatureActionNoChange))
				{
					// No action
					iFeature.Task = InstallerTask.Preserve;
					// Restores through the property setters so their notifications fire.
					RCSIntegration = InitialRCSIntegration;
					Path = InitialPath;
				}
				else if (value.Equals(Resources.FeatureActionRemove))
				{
					// Remove
					iFeature.Task = InstallerTask.Remove;

					// Removal marks every possible mode and clears integration.
					iFeature.PossibleModes.ForEach(x => x.Value = true);
					RCSIntegration = false;
				}
				else if (value.Equals(Resources.FeatureActionChange))
				{
					// Change
					iFeature.Task = IsUpgradeFlow ? InstallerTask.Upgrade : InstallerTask.Change;
				}
				else if (value.Equals(Resources.FeatureActionInstall))
				{
					// Install
					iFeature.Task = iFeature.IsInstalled ? InstallerTask.Change : InstallerTask.Install;
				}
				else if (value.Equals(Resources.FeatureActionUpgrade))
				{
					// Upgrade
					iFeature.Task = iFeature.IsInstalled ? IsUpgradeFlow ? InstallerTask.Upgrade : InstallerTask.Change : InstallerTask.Install;
				}
				else
				{
					iFeature.Task = InstallerTask.Preserve;
				}

				// Chained assignment: Preserve, Remove and ReInstall set both flags to true. For
				// example, choosing Remove locks both the path and integration.
				RCSIntegrationDisabled = PathDisabled = iFeature.Task != InstallerTask.Install && iFeature.Task != InstallerTask.Change && iFeature.Task != InstallerTask.Upgrade;
				OnPropertyChanged(new[] { "SelectedAction", "RCSIntegration", "RCSIntegrationAllowed", "Path" });
			}
		}

		private bool IsUpgradeFlow { get; set; }

		/// <summary>
		/// Contains the different action configured
		/// </summary>
		public List<string> PossibleActions
		{
			get
			{
				// Installed features get Upgrade and Remove in the upgrade flow, otherwise
				// NoChange, Remove and Change. A plugin that is not installed, other than the
				// named plugin, gets Install only. Otherwise the order depends on whether the task
				// is still its default.
				var list = iFeature.IsInstalled ? IsUpgradeFlow ? new List<string> { Resources.FeatureActionUpgrade, Resources.FeatureActionRemove } : new List<string> { Resources.FeatureActionNoChange, Resources.FeatureActionRemove, Resources.FeatureActionChange } :
						iFeature is PluginFeature && iFeature.FeatureName != SCCMConfig.Domain.FeatureProperties.AMTPluginName && !iFeature.IsInstalled ? new List<string> { Resources.FeatureActionInstall } :
						iFeature.Task == default(InstallerTask) ? new List<string> { Resources.FeatureActionNoChange, Resources.FeatureActionInstall } :
						new List<string> { Resources.FeatureActionInstall, Resources.FeatureActionNoChange };
            
                // Each read sets the action to the first entry. For an installed feature outside
                // the upgrade flow, that is Preserve, which restores the initial path and
                // integration.
                SelectedAction = list.First();
                OnPropertyChanged("SelectedAction");
               

				return list;
			}
		}

		/// <summary>
		/// The upgrade flow flag is fixed for the lifetime of this object.
		/// </summary>
		public FeatureViewModel(IFeatureEx iFeature, bool isUpgradeFlow = false)
		{
			this.iFeature = iFeature;
			InitialRCSIntegration = iFeature.RCSIntegration;
			InitialPath = iFeature.PathToFile;
			IsUpgradeFlow = isUpgradeFlow;
		}

		internal void AskUserForPath()
		{
			OpenFileDialog ofd = new OpenFileDialog
			{
				Title = string.Format(Resources.SelectFeatureFile, iFeature.FeatureName),
				Filter = iFeature.getFileFilter()
			};

			// The dialog starts in the current path's folder only while that path is still valid
			// for the feature.
			if (!string.IsNullOrEmpty(Path) && iFeature.IsPathValid(Path))
				ofd.InitialDirectory = System.IO.Path.GetDirectoryName(Path);

			// An invalid choice shows an error and reopens the dialog; cancelling leaves Path
			// unchanged.
			while (ofd.ShowDialog() == true)
			{
				if (iFeature.IsPathValid(ofd.FileName))
				{
					Path = ofd.FileName;
					break;
				}
				MessageBoxView.Error(Resources.InvalidPath);
			}
		}

		/// <summary>
		/// try to guess the right component
		/// </summary>
		/// <param name="path"></param>
		internal void CheckPath(string path)
		{
			// Only fills an empty path and never replaces one already set.
			if (!string.IsNullOrEmpty(Path))
				return;

			if (File.Exists(path))
			{
				if (iFeature.IsPathValid(path))
				{
					Path = path;
					return;
				}
			}

			// Climbs to the nearest existing ancestor; a path that is a file, or does not exist,
			// starts from its parent.
			var folder = new DirectoryInfo(path);
			while (folder != null && !folder.Exists)
				folder = folder.Parent;

			if (folder == null)
				return;

			// Check if the file is in the folder
			foreach (var item in folder.GetFiles())
			{
				if (item.Exists && iFeature.IsPathValid(item.FullName))
				{
					Path = item.FullName;
					return;
				}
			}

			// Climbs while the full folder path contains the marker text in any case. At each
			// level it tries a fixed relative subpath chosen by the second filter segment, for
			// example Configurator then ACUConfig.exe under the current folder.
			while (folder != null && folder.Exists && folder.FullName.ToLowerInvariant().Contains("intelscs"))
			{
				string file = null;

				if (iFeature.getFileFilter().Split('|')[1].Equals("ACUConfig.exe"))
					file = FindFileCaseInsensitive(folder.FullName, new[] { "Configurator", "ACUConfig.exe" });
				else if (iFeature.getFileFilter().Split('|')[1].Equals("HostSolutionManagerInstaller.msi"))
					file = FindFileCaseInsensitive(folder.FullName, new[] { "Solutions_Framework", "Framework", "HostSolutionManagerInstaller.msi" });
				else if (iFeature.getFileFilter().Split('|')[1].Equals("PlatformDiscovery.exe"))
					file = FindFileCaseInsensitive(folder.FullName, new[] { "Solutions_Framework", "PlatformDiscovery", "PlatformDiscovery.exe" });

				if (file != null)
				{
					Path = file;
					break;
				}

				folder = folder.Parent;
			}
		}

		/// <summary>
		/// Recursive walk: every element except the last names a subfolder, matched without regard
		/// to case, and the last names the file. With ("C:\A", "Framework", "x.msi") it finds the
		/// framework folder under C:\A, then x.msi inside it. A missing segment gives null, and
		/// empty args return parentpath only if that file exists.
		/// </summary>
		private string FindFileCaseInsensitive(string parentpath, params string[] args)
		{
			if (parentpath == null)
				return null;

			if (args.Length <= 0)
			{
				return File.Exists(parentpath) ? parentpath : null;
			}

			if (args.Length == 1)
			{
				return (from f in new DirectoryInfo(parentpath).GetFiles() where f.Name.ToLowerInvariant().Equals(args[0].ToLowerInvariant()) select f.FullName).FirstOrDefault();
			}

			return FindFileCaseInsensitive((from d in new DirectoryInfo(parentpath).GetDirectories() where d.Name.ToLowerInvariant().Equals(args[0].ToLowerInvariant()) select d.FullName).FirstOrDefault(), args.Skip(1).ToArray());
		}

		/// <summary>
		/// Verify if the file follow the standard
		/// </summary>
		/// <returns></returns>
		internal bool VerifyPath()
		{
			return iFeature.IsPathValid(Path);
		}
	}
}
