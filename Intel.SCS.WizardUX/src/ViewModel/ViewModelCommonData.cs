/*
 * Carries the product shared with step view models, such as for its license text.
 */
using Intel.SCS.WizardUX.Model;

namespace Intel.SCS.WizardUX.ViewModel
{
    public class ViewModelCommonData
    {
        public IProduct Product { get; set; }
    
    }
}
