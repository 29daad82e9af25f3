/*
 * Defines an installable product: its features keyed by string, MSI path, product code, license
 * and install folder, and the package version beside a separately settable installed version. It
 * also carries an install-success flag, an Installing flag and an error message.
 */
using System;
using System.Collections.Generic;

namespace Intel.SCS.WizardUX.Model
{
    public interface IProduct
    {
        Dictionary<string, IFeature> Features
        {
            get;
        }

        string FullPathToMSI
        {
            get;
            set;
        }

        Guid ProductCode
        {
            get;
        }

        string License
        {
            get;
            set;
        }

        string ProductName
        {
            get;
        }

        string ProductDescription
        {
            get;
        }

        string ProductInstallationFolder
        {
            get;
            set;
        }

        Version ProductVersion
        {
            get;
        }

        Version InstalledVersion
        {
            get;
            set;
        }

        bool SuccessfullyInstalled
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the product-level command-line parameter string; each IFeature builds its own
        /// through its own GetCMDParameters.
        /// </summary>
        string GetCMDParameters();

        #region Properties Exposed

        bool Installing
        {
            get;
            set;
        }

        string ErrorOccuredMsg
        {
            get;
            set;
        }

        #endregion
    }
}
