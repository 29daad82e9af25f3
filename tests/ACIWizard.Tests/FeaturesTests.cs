/*
 * Checks how a feature row in the wizard turns a feature's installed state and upgrade flow into
 * the actions it offers, and how picking one of those actions sets the feature's task, the path
 * and RCS state, and the saved plug-in entry. Rows are built straight on the feature model
 * objects, so each assertion reads the effect on the feature itself. Action names in the test data
 * are short words. They are turned into the localized resource strings that FeatureViewModel
 * compares against.
 */
using System;
using System.IO;
using System.Linq;
using Intel.SCS.ACIWizard.Model.BLL.Features;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.ACIWizard.ViewModel;
using Intel.SCS.WizardUX.Model;
using SCCMConfig.Domain;
using Xunit;

namespace ACIWizard.Tests
{
    public class FeaturesTests
    {
        /// <summary>
        /// Maps a short action word to its resource text. Any word not listed, including
        /// "NoChange", falls through to FeatureActionNoChange.
        /// </summary>
        private static string Action(string name)
        {
            switch (name)
            {
                case "Install": return Resources.FeatureActionInstall;
                case "Change": return Resources.FeatureActionChange;
                case "Upgrade": return Resources.FeatureActionUpgrade;
                case "Remove": return Resources.FeatureActionRemove;
                default: return Resources.FeatureActionNoChange;
            }
        }

        /// <summary>
        /// A plug-in feature gets a fresh UUID and an Install task. An AMT feature gets Preserve
        /// when installed and Install otherwise, which matches the task a row starts from.
        /// </summary>
        private static IFeatureEx Feature(bool installed, bool plugin)
        {
            if (plugin)
                return PluginFeature.FromProperties(new PluginProperties("Plug") { UUID = Guid.NewGuid(), IsInstalled = installed, Task = FeatureProperties.FeatureTask.Install }, true);
            return new AMTIntegrationFeature { IsInstalled = installed, Task = installed ? InstallerTask.Preserve : InstallerTask.Install };
        }

        /// <summary>
        /// Each case lists the offered actions in order. The first one must also be preselected;
        /// for example, an installed AMT feature outside the upgrade flow offers NoChange, Remove,
        /// Change and starts on NoChange.
        /// </summary>
        [Theory]
        [InlineData(false, false, false, "Install,NoChange")]
        [InlineData(true, false, false, "NoChange,Remove,Change")]
        [InlineData(true, true, false, "Upgrade,Remove")]
        [InlineData(false, false, true, "Install")]
        public void RowOffersActionsByStateAndPreselectsTheFirst(bool installed, bool upgradeFlow, bool plugin, string expected)
        {
            var feature = Feature(installed, plugin);
            var row = new FeatureViewModel(feature, upgradeFlow);

            // Assert.Equal on two sequences compares them element by element in order, so the
            // order of the offered actions matters as well as the set.
            Assert.Equal(expected.Split(',').Select(Action), row.PossibleActions);
            Assert.Equal(Action(expected.Split(',')[0]), row.SelectedAction);
        }

        /// <summary>
        /// The same "Change" choice gives Upgrade in the upgrade flow and Change outside it. Remove
        /// and NoChange disable the path, and RCS integration is expected to be allowed exactly
        /// when the path is enabled.
        /// </summary>
        [Theory]
        [InlineData(false, false, "Install", InstallerTask.Install, false)]
        [InlineData(true, false, "Change", InstallerTask.Change, false)]
        [InlineData(true, true, "Change", InstallerTask.Upgrade, false)]
        [InlineData(true, false, "Remove", InstallerTask.Remove, true)]
        [InlineData(true, false, "NoChange", InstallerTask.Preserve, true)]
        public void ChoosingAnActionSetsTaskAndPathState(bool installed, bool upgradeFlow, string action, InstallerTask task, bool pathDisabled)
        {
            var feature = Feature(installed, false);
            // The object initializer runs the SelectedAction setter after the constructor has made
            // its own preselection, so the setter's effects are what the asserts see.
            var row = new FeatureViewModel(feature, upgradeFlow) { SelectedAction = Action(action) };

            Assert.Equal(task, feature.Task);
            Assert.Equal(pathDisabled, row.PathDisabled);
            Assert.Equal(!pathDisabled, row.RCSIntegrationAllowed);
        }

        [Fact]
        public void RemoveClearsRcsAndEnablesAllModesAndNoChangeRestoresRcsAndPath()
        {
            // The feature starts installed with RCS on and an old path. The row's path is then
            // changed, so the NoChange step can show that the old path comes back.
            var feature = new AMTIntegrationFeature { IsInstalled = true, RCSIntegration = true, PathToFile = "/old/ACUConfig.exe" };
            var row = new FeatureViewModel(feature) { Path = "/new/ACUConfig.exe" };

            // Remove must turn RCS off and switch every possible mode on.
            row.SelectedAction = Action("Remove");
            Assert.False(feature.RCSIntegration);
            Assert.True(feature.PossibleModes.All(m => m.Value));

            // Going back to NoChange must restore RCS and drop the row's new path in favour of the
            // path the feature held before.
            row.SelectedAction = Action("NoChange");
            Assert.True(feature.RCSIntegration);
            Assert.Equal("/old/ACUConfig.exe", feature.PathToFile);
        }

        /// <summary>
        /// A component file is found only when the kit root folder is named IntelSCS_Kit. The
        /// component paths in the data use varied letter case, and "Kit" as the root is expected to
        /// leave the path unset.
        /// </summary>
        [Theory]
        [InlineData("IntelSCS_Kit", "amt", "configurator/acuconfig.exe", true)]
        [InlineData("IntelSCS_Kit", "sf", "SOLUTIONS_FRAMEWORK/framework/HostSolutionManagerInstaller.MSI", true)]
        [InlineData("IntelSCS_Kit", "pd", "Solutions_Framework/PlatformDiscovery/platformdiscovery.exe", true)]
        [InlineData("Kit", "amt", "Configurator/ACUConfig.exe", false)]
        public void CheckPathFindsTheComponentAboveTheWizardFolder(string root, string kind, string component, bool found)
        {
            // A unique folder under the temp path keeps runs apart. The finally block deletes it
            // recursively even when an assert fails.
            string temp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                string wizard = Path.Combine(temp, root, "Wizard");
                string file = Path.Combine(temp, root, component);
                Directory.CreateDirectory(wizard);
                File.WriteAllText(Path.Combine(wizard, "wizard.exe"), "");
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, "");
                // The kind word picks the feature type whose component path is searched for.
                IFeatureEx feature = kind == "amt" ? new AMTIntegrationFeature() : kind == "sf" ? (IFeatureEx)new SCSFrameworkFeature() : new PlatformDiscoveryFeature();
                var row = new FeatureViewModel(feature);

                row.CheckPath(wizard);

                // A null Path is folded to "" so that "not found" can be asserted either way.
                Assert.Equal(found ? file : "", row.Path ?? "");
            }
            finally
            {
                Directory.Delete(temp, true);
            }
        }

        [Fact]
        public void FeatureWritesItsChoicesIntoTheSavedEntryKeepingItsProfile()
        {
            var saved = new PluginProperties("Intel AMT") { ProfileName = "Profile1", IsInstalled = true, EnabledFeatureModes = { "CONFIGURE" } };
            var amt = new AMTIntegrationFeature();
            amt.FromProperties(saved, true);
            // The row is never used again. Only its setters' side effects on amt are being tested.
            new FeatureViewModel(amt) { SelectedAction = Action("Change"), RCSIntegration = true };

            FeatureProperties entry = saved;
            // AddToFeatureProperties takes the entry by ref. The asserts require it to write into
            // the same saved object and not replace it, keeping the profile name and modes while
            // mapping Change to Reinstall.
            amt.AddToFeatureProperties(ref entry);

            Assert.Same(saved, entry);
            Assert.Equal("Profile1", saved.ProfileName);
            Assert.Equal(FeatureProperties.FeatureTask.Reinstall, saved.Task);
            Assert.True(saved.RCSIntegration);
            Assert.Equal(new[] { "CONFIGURE" }, saved.EnabledFeatureModes);
        }
    }
}
