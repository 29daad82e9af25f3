/*
 * Declares a contract for reporting which features are installed, returned as a list of
 * IFeatureEx.
 */
using System.Collections.Generic;
using Intel.SCS.ACIWizard.Model.BLL.Features;

namespace Intel.SCS.ACIWizard.Model.BLL
{
    internal interface InstallationIdentifier
    {
        /// <summary>
        /// Get the details of all the features installed
        /// </summary>
        List<IFeatureEx> GetInstalledFeatures();
    }
}
