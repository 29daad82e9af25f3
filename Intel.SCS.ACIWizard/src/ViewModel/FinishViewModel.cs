/*
 * Builds the final wizard page from shared data, using the product's success flag and the
 * features' tasks to pick the title, summary text and warning state. The constructor attaches the
 * Finish view and hides Cancel and Back. InitilizeInfo then sets the title and notifies the view
 * to re-read the derived properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.WizardUX.Model;
using Intel.SCS.WizardUX.View;
using Intel.SCS.WizardUX.ViewModel;

namespace Intel.SCS.ACIWizard.ViewModel
{
	public class FinishViewModel : StepViewModel
	{
		private readonly ACICommonData _Data;

		[DllImport("User32.dll", EntryPoint = "SetForegroundWindow")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		public bool CompletedWithWarning
		{
			get
			{
				// Shows a warning only when installation succeeded but the action performer
				// reports broken queries.
				return _Data.Product.SuccessfullyInstalled && _Data.ActionPerformer.BrokenQueries;
			}
		}

		public string FinishText
		{
			get
			{
				var isInstall = _Data.Product.Features.Any(x => x.Value.Task == InstallerTask.Install);
				var isRemove = _Data.Product.Features.Any(x => x.Value.Task == InstallerTask.Remove);
				var isChange = _Data.Product.Features.Any(x => x.Value.Task == InstallerTask.Change);
				var isUpgrade = _Data.Product.Features.Any(x => x.Value.Task == InstallerTask.Upgrade);

				var success = _Data.Product.SuccessfullyInstalled;

				// Priority is Upgrade, then Change, then Install, and otherwise the uninstall
				// message. For example, features with both Install and Remove tasks get the
				// installation text.
				return isUpgrade ? (success ? Resources.FinishUpgradeSuccessful : Resources.FinishUpgradeFailed) :
							isChange ? (success ? Resources.ProgressNoteProfileChangeSucceeded : Resources.ProgressNoteProfileChangeFailed) :
						           	isInstall ? (success ? Resources.FinishInstallationSuccessful : Resources.FinishInstallationFailed) :
						           	(success ? Resources.ProgressNoteUninstallationSucceeded : Resources.ProgressNoteUninstallationFailure);
			}
		}

		public List<string> PossibleNames { get; set; }

		public FinishViewModel(ACICommonData pData)
			: base(Resources.FinishTitle)
		{
			_Data = pData;

			ExecutionDone = true;
			StepUserControl = new View.Finish { DataContext = this };
			// The flags are assigned directly, so their change notifications are raised by hand.
			ShowCancel = ShowBack = false; // Hide buttons
			OnPropertyChanged(new[] { "ShowCancel", "ShowBack" });
		}

		public override string NextButtonText
		{
			get
			{
				return Intel.SCS.WizardUX.Properties.Resources.Finish;
			}
		}

		public override bool InitilizeInfo(out string err)
		{
			var res = base.InitilizeInfo(out err);

			// The title reflects the success state read at initialization, not at construction.
			Name = _Data.Product.SuccessfullyInstalled ? Resources.FinishTitleSucceeded : Resources.FinishTitleFailed;
			OnPropertyChanged(new[] { "FinishText", "LaunchConsole", "Name", "ShowLaunch", "CompletedWithWarning" });
			return res;
		}
	}
}
