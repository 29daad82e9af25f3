/*
 * Extends the data shared by the wizard steps with the action performer that runs the work.
 */
using Intel.SCS.WizardUX.ViewModel;
using SCCMConfig.Actions;

namespace Intel.SCS.ACIWizard.ViewModel
{
    public class ACICommonData : ViewModelCommonData
    {
        public IActionPerformer ActionPerformer { get; set; }
    }
}
