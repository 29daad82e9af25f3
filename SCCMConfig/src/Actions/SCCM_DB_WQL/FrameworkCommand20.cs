/*
 * Describes how to deploy the Intel Solutions Framework MSI through ConfigMgr. Install is the only
 * supported action; the other ISCCMCommand methods throw NotSupportedException. The queries,
 * package and collection are properties that build new objects on every access. Two reads
 * therefore never return the same instance, and changing one result does not affect later
 * commands.
 */
using System;
using System.Collections.Generic;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;

namespace SCCMConfig.Actions.SCCM_DB_WQL
{
    public class FrameworkCommand20 : ISCCMCommand
    {
        private const string _name = "Intel Solutions Framework";
        private readonly Version _version;
        private readonly string _msiPath;

        #region Queries

        /// <summary>
        /// Inventory rows must have SolutionName 'Intel SCS Framework'. Exists = '1' selects
        /// systems that have it, and NotInstalled uses the same rule with '0'.
        /// </summary>
        protected Query Installed { get { return new Query { Description = "Intel: All systems with Intel Solutions Framework installed.", Rule = "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionName = 'Intel SCS Framework' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1'" }; } }
        protected static Query NotInstalled { get { return new Query { Description = "Intel: All systems without Intel Solutions Framework installed.", Rule = "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionName = 'Intel SCS Framework' and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '0'" }; } }

        #endregion

        #region Packaging

        /// <summary>
        /// Builds the name from _name, giving "Intel Solutions Framework Installation", and places
        /// it in the folder "Intel Solutions Framework".
        /// </summary>
        public static PackageData Package { get { return new PackageData { Display = new DisplayDataAndID { Data = new DisplayData { Description = "This package is for task sequences that use Intel SCS components.", Name = string.Format("{0} Installation", _name) }, DataID = string.Empty }, FolderPath = _name }; } }

        #endregion

        #region Collections

        /// <summary>
        /// Wraps NotInstalled, so installation targets systems whose inventory reports Exists =
        /// '0'.
        /// </summary>
        public static Collection ColHSMNotInstalled { get { return new Collection { Display = new DisplayData { Description = "All systems that do not have Intel Solutions Framework installed.", Name = "Intel Solutions Framework: Not Installed" }, Queries = new List<Query> { NotInstalled } }; } }

        #endregion

        /// <summary>
        /// The batch command comes from SCCMCommandImpl.GetMSICommand using the MSI path given to
        /// the constructor. The remote flag is ignored, so both forms give the same command.
        /// </summary>
        public SCCMCommand Install(bool remote)
        {
            return new SCCMCommand
            {
                Solution = ACISolutions.Framework,
                CommandType = ACICommand.Install,
                TaskSequence = new DisplayData { Name = "Intel Solutions Framework Installation", Description = "Installs Intel Solutions Framework." },
                Package = Package,
                BatchFilePath = SCCMCommandImpl.GetMSICommand(_msiPath),
                Collections = new List<Collection> { ColHSMNotInstalled },
                Advertisement = new Advertisement { Display = new DisplayData { Name = "Intel Solutions Framework Installation", Description = "Advertisement for the Intel Solutions Framework Installation task sequence." }, ExistingProgramName = "*", Flags = AdvertFlags.Disable_Interaction }
            };
        }

        public List<String> AvailableCommands()
        {
            List<String> commands = new List<string>();
            commands.Add("INSTALL");
            return commands;
        }

        public FrameworkCommand20(Version version, string msiPath)
        {
            _version = version;
            _msiPath = msiPath;
        }

        /// <summary>
        /// The remaining ISCCMCommand members throw NotSupportedException, matching
        /// AvailableCommands, which lists only "INSTALL".
        /// </summary>
        public SCCMCommand Configure(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand UnConfigure(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand Discover(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand Maintenance(bool remote)
        {
            throw new NotSupportedException();
        }

        public SCCMCommand GenericCommand(bool remote)
        {
            throw new NotSupportedException();
        }
    }
}
