/*
 * Reads product metadata from an MSI package. The constructor opens the package database read-only
 * through the Windows Installer COM interface. It then copies four properties into read-only
 * properties using GetProperty.
 */
using System;
using WindowsInstaller;

namespace Intel.SCS.ACIWizard.Model
{
    partial class WindowsInstaller
    {
        public WindowsInstaller(string msifile)
        {
            Installer objInstaller = new global::WindowsInstaller.Installer();
            try
            {
                Database objWIDatabase = objInstaller.OpenDatabase(msifile, MsiOpenDatabaseMode.msiOpenDatabaseModeReadOnly);
                ProductVersion = GetProperty(objWIDatabase, "ProductVersion");
                ProductName = GetProperty(objWIDatabase, "ProductName");
                ProductCode = GetProperty(objWIDatabase, "ProductCode");
                UpgradeCode = GetProperty(objWIDatabase, "UpgradeCode");
            }
            catch (Exception)
            {
                throw new Exception(string.Format("An invalid Intel MSI file was supplied.\n ({0})", msifile));
            }
        }
        public string ProductVersion { get; private set; }

        public string ProductName { get; private set; }

        public string ProductCode { get; private set; }
        
        public string UpgradeCode { get; private set; }


    }
}
