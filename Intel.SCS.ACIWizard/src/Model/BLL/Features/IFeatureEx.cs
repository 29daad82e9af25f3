/*
 * Abstract base that every wizard feature derives from, adding the state and conversions the
 * wizard needs on top of IFeature. Subclasses supply the name, UUID, path, flags and the mapping
 * to a FeatureProperties record. This class keeps the modes list and translates between the
 * wizard's InstallerTask and the record's FeatureTask. InstallerTaskToFeatureTask is used when
 * writing a record and FeatureTaskToInstallerTask when reading one, so the two switches must stay
 * mirror images.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Intel.SCS.WizardUX.Model;
using SCCMConfig.Domain;


namespace Intel.SCS.ACIWizard.Model.BLL.Features
{
    public abstract class IFeatureEx : IFeature
    {
        public abstract string FeatureName { get; set; }
        public abstract string FeatureUUID { get; set; }
        public abstract InstallerTask Task { get; set; }
        public abstract bool IsInstalled { get; set; }
        public abstract bool RCSIntegration { get; set; }
        public abstract bool InstalledWithRCSIntegration { get; set; }

        public abstract bool IsRemovable { get; }
        public abstract string PathToFile { get; set; }

        public abstract bool Configurable { get; }

        public abstract bool IsPathValid(string path);
        public abstract string getFileFilter();
        public abstract string FilterDescription { get; }
        public FeatureMode CurrentMode
        {
            get
            {
                throw new NotImplementedException();
            }
            set
            {
                throw new NotImplementedException();
            }
        }

        public abstract FeatureProperties FeatureProperties { get; }
        public abstract void AddToFeatureProperties(ref FeatureProperties prop);

        public string GetCMDParameters()
        {
            throw new NotImplementedException();
        }

        public string FeatureDescription { get { return string.Empty; } }
        public void SetDefaultMode()
        {
            throw new NotImplementedException();
        }


        public string GetUpgradeCMDParameters(int majorVersion)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Subclasses fill this in their constructors. The protected setter lets outside code
        /// change a mode's Value but not replace the list.
        /// </summary>
        public virtual List<FeatureMode> PossibleModes { get; protected set; }


        /// <summary>
        /// These assignments go through the subclass overrides, so each feature starts as not
        /// installed with task Preserve until something sets them.
        /// </summary>
        public IFeatureEx()
        {
            IsInstalled = false;
            Task = InstallerTask.Preserve;
        }

        /// <summary>
        /// Change maps to Reinstall and the other values map by name; any value outside the listed
        /// cases falls back to Preserve.
        /// </summary>
        protected FeatureProperties.FeatureTask InstallerTaskToFeatureTask()
        {
            switch (Task)
            {
                case InstallerTask.Install:
                    return FeatureProperties.FeatureTask.Install;
                case InstallerTask.Remove:
                    return FeatureProperties.FeatureTask.Remove;
                case InstallerTask.Upgrade:
                    return FeatureProperties.FeatureTask.Upgrade;
                case InstallerTask.Change:
                    return FeatureProperties.FeatureTask.Reinstall;
                case InstallerTask.Preserve:
                    return FeatureProperties.FeatureTask.Preserve;
                default:
                    return FeatureProperties.FeatureTask.Preserve;
            }
        }

        /// <summary>
        /// Reverse of InstallerTaskToFeatureTask, with Reinstall becoming Change, so a task
        /// round-trips: Change goes to Reinstall and back to Change. Unknown values set Preserve.
        /// </summary>
        protected void FeatureTaskToInstallerTask(FeatureProperties.FeatureTask ftask)
        {
            switch (ftask)
            {
                case FeatureProperties.FeatureTask.Install:
                    Task = InstallerTask.Install;
                    break;

                case FeatureProperties.FeatureTask.Remove:
                    Task = InstallerTask.Remove;
                    break;

                case FeatureProperties.FeatureTask.Reinstall:
                    Task = InstallerTask.Change;
                    break;

                case FeatureProperties.FeatureTask.Upgrade:
                    Task = InstallerTask.Upgrade;
                    break;

                case FeatureProperties.FeatureTask.Preserve:
                    Task = InstallerTask.Preserve;
                    break;

                default:
                    Task = InstallerTask.Preserve;
                    break;
            }
        }
    }
}
