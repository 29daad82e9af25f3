/*
 * Builds the wizard's step graph. The constructor restores any earlier installation settings into
 * the shared product data, creates the fixed steps and maps each step to a function that picks the
 * next one. After the features step or the RCS settings step, GetNextDynamicStep adds a plug-in
 * step for each configurable feature that needs settings. AddDynamicFeaturesToSteps then chains
 * those steps ahead of the package folder step or the progress step. Because each successor is a
 * function, it reads the feature tasks as they stand when it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using Intel.SCS.WizardUX.Model;
using Intel.SCS.WizardUX.ViewModel;
using Intel.SCS.ACIWizard.Model;
using log4net;

namespace Intel.SCS.ACIWizard.ViewModel
{
    class ACIStepsGenerator : StepsGeneratorBase
    {
        ILog _log = LogManager.GetLogger(typeof(ACIStepsGenerator));

        /// <summary>
        /// On the finish step the wizard closes without asking. Otherwise the user is asked to
        /// confirm, and a null answer counts as no. The value is read as soon as Ask returns.
        /// </summary>
        public override bool CanClose
        {
            get
            {
                if (_CurrentStep is FinishViewModel )
                    return true;

                bool userAllowsClosing = true;

                SCSUICommons.Controls.MessageBoxView.Ask(Intel.SCS.ACIWizard.Properties.Resources.ConfirmExit, b => { userAllowsClosing = b ?? false; }, false);
                
                return userAllowsClosing;
            }
        }

        /// <summary>
        /// Links each configurable feature to the plug-in step created for it, so that step can be
        /// removed from the graph when the feature's task changes.
        /// </summary>
        private Dictionary<IFeature, StepViewModel> _featuresToDynamicSteps = new Dictionary<IFeature,StepViewModel>();

        public ACIStepsGenerator()
        {
            SCSUICommons.Controls.MessageBoxView.ProductName = Properties.Resources.ACITitle;

            ACICommonData data = new ACICommonData()
            {
                ActionPerformer = new SCCMConfig.Actions.ActionPerformer(),
                Product = ProductFactory<ACIProduct>.Installer.Product
            };
            #region try existent installation
            try
            {
                IProduct product = data.Product;

                SCCMConfig.Domain.SCSAssistor.Container c = (data.Product as ACIProduct).GetSettingsContainer(data.ActionPerformer.SCSProperties, data.ActionPerformer.SCCMProperties);

                
                // A null container means no earlier settings were found, and the defaults stay in
                // place.
                if (c != null)
                {
                    (product.Features[SCSFrameworkFeature.Name] as SCSFrameworkFeature).FromProperties(c.SCS.Framework,c.SCS.Framework.Task == SCCMConfig.Domain.FeatureProperties.FeatureTask.Preserve ? !string.IsNullOrEmpty(c.SCS.Framework.PathToSourceFiles) : c.InstallSucceeded);
                    (product.Features[PlatformDiscoveryFeature.Name] as PlatformDiscoveryFeature).FromProperties(c.SCS.PlatformDiscovery, c.SCS.PlatformDiscovery.Task == SCCMConfig.Domain.FeatureProperties.FeatureTask.Preserve ? !string.IsNullOrEmpty(c.SCS.PlatformDiscovery.PathToSourceFiles) : c.InstallSucceeded);

                    foreach (SCCMConfig.Domain.PluginProperties p in c.SCS.Plugins)
                    {
                        // The AMT plug-in fills in the existing AMT feature. Every other plug-in
                        // is added as a new feature keyed by its name.
                        if (p.FeatureName == SCCMConfig.Domain.FeatureProperties.AMTPluginName)
                           (product.Features[AMTIntegrationFeature.Name] as AMTIntegrationFeature).FromProperties(p, c.InstallSucceeded);
                        else
                           product.Features.Add(p.FeatureName, PluginFeature.FromProperties(p, c.InstallSucceeded));

                    }
                }
                else
                    _log.Info("No previous settings found.");
            }
            catch (Exception e)
            {
                // Any failure while restoring old settings is logged, and the wizard continues
                // with whatever had been restored up to that point.
                _log.Error(e);
            }
            #endregion

            var stepWelcome = new WelcomeViewModel(data);
            var licenseAgreement = new LicenseAgreementViewModel(data);
            var sccmStepSettings = new SccmSettingsViewModel(data);
            var stepFeatures = new FeaturesViewModel(data);
            
            var stepRCSsettings = new RCSSettingsViewModel(data);
            var stepPackageFolder = new PackageFolderViewModel(data);
            var stepProgress = new ProgressViewModel(data);
            var finishStep = new FinishViewModel(data);





            // Declared before it is assigned so the successor lambdas can refer to the dictionary
            // itself when they add dynamic steps.
            Dictionary<StepViewModel, Func<StepViewModel>> steps = null;
            steps = new Dictionary<StepViewModel, Func<StepViewModel>> {
                {
                    stepWelcome, () =>
                    {
                        // Removal goes straight to progress. Changing the profile or upgrading
                        // skips the license and SCCM steps. Any other result throws.
                        switch (stepWelcome.Result)
                        {
                            case WelcomeViewModel.WelcomeStepResult.Install: return licenseAgreement;
                            case WelcomeViewModel.WelcomeStepResult.Remove: return stepProgress;
                            case WelcomeViewModel.WelcomeStepResult.ChangeProfile: return stepFeatures;
                            case WelcomeViewModel.WelcomeStepResult.Upgrade: return stepFeatures;
                        }
                        throw new ArgumentException();
                    }
                },
                {
                    licenseAgreement, () =>
                    {
                        return sccmStepSettings;
                    }
                },
                {
                    sccmStepSettings, () =>
                    {
                        return stepFeatures;
                    }
                },
                {
                    stepRCSsettings, () =>
                    {
                        // The package folder step follows only when some feature is to be
                        // installed, changed or upgraded. Otherwise progress follows directly,
                        // after any plug-in steps.
                        return GetNextDynamicStep(steps, data, data.Product.Features.Any(x => x.Value.Task == InstallerTask.Install || x.Value.Task == InstallerTask.Change || x.Value.Task == InstallerTask.Upgrade) ? stepPackageFolder : stepProgress);
                    }
                },
                {
                    stepFeatures, () =>
                    {
                        // The RCS settings step is shown only if a feature with RCS integration
                        // has an install, change or upgrade task. Otherwise the same routing as
                        // after the RCS step applies.
                        if (!data.Product.Features.Any(x => ((x.Value as IFeatureEx).RCSIntegration) && (x.Value.Task == InstallerTask.Install || x.Value.Task == InstallerTask.Change || x.Value.Task == InstallerTask.Upgrade)))
                            return GetNextDynamicStep(steps, data, data.Product.Features.Any(x =>  x.Value.Task == InstallerTask.Install || x.Value.Task == InstallerTask.Change || x.Value.Task == InstallerTask.Upgrade) ? stepPackageFolder : stepProgress);
                        return stepRCSsettings;
                    }
                },
                {
                    stepPackageFolder, () => 
                        {
                            return stepProgress;
                        }
                },
                {
                    stepProgress, () =>
                    {
                        return finishStep;
                    }
                },
                {
                    finishStep, () =>
                    {
                        // The finish step has no successor.
                        return null;
                    }
                }

            };
            Init(steps);
        }

        private StepViewModel GetNextDynamicStep(Dictionary<StepViewModel, Func<StepViewModel>> stepCollection, ACICommonData data, StepViewModel lastStep)
        {
            // Features being removed or preserved need no configuration step.
            Func<IFeature, bool> featureNeedConfiguration = f => f.Task != InstallerTask.Remove && f.Task != InstallerTask.Preserve;

            // Drops, from both maps, every linked step whose feature has left the product or still
            // needs configuration. The latter are created again below, so their steps are new on
            // each call. Features that are now removed or preserved keep their existing link.
            _featuresToDynamicSteps.Keys.Where(f => !data.Product.Features.ContainsValue(f) || featureNeedConfiguration(f)).ToList().ForEach(k => 
            {
                stepCollection.Remove( _featuresToDynamicSteps[k]);
                _featuresToDynamicSteps.Remove(k);
            });

            // Only configurable features that need configuration and have no linked step qualify.
            // They are read from the installer's product.
            List<IFeatureEx> notLinkedConfigurableFeatures = ProductFactory<ACIProduct>.Installer.Product.Features.Values.Where(x => ! _featuresToDynamicSteps.ContainsKey(x))
                                                                .Select(x => x as IFeatureEx).Where(fx => fx.Configurable && featureNeedConfiguration(fx)).ToList();

            foreach (IFeatureEx f in notLinkedConfigurableFeatures)
            {
                PlugInViewModel viewmodelStep = new PlugInViewModel(data, f);
                viewmodelStep.RaiseShowModal += x_RaiseShowModal;
                _featuresToDynamicSteps.Add(f, viewmodelStep);
            }


            // Returns the first new plug-in step, or lastStep when there are none.
            return AddDynamicFeaturesToSteps(stepCollection, notLinkedConfigurableFeatures.Select(x => _featuresToDynamicSteps[x]).ToList(), lastStep);
        }





        /// <summary>
        /// Chains the steps recursively from the end, consuming featureSteps as it goes. For [A, B]
        /// with lastStep P, it registers B → P, then A → B, and returns A. An empty list returns P.
        /// </summary>
        private StepViewModel AddDynamicFeaturesToSteps(Dictionary<StepViewModel, Func<StepViewModel>> steps, List<StepViewModel> featureSteps, StepViewModel lastStep)
        {
            if (featureSteps.Count == 0)
                return lastStep;


            StepViewModel current = featureSteps[0];
            featureSteps.RemoveAt(0);
            StepViewModel nextStep = AddDynamicFeaturesToSteps(steps, featureSteps, lastStep);
            steps.Add(current, () => { return nextStep; });

            return current;
        }

        public override string Title
        {
            get { return Properties.Resources.ACITitle; }
        }
    }
}
