/*
 * Plain data objects that describe an SCCM deployment command: display texts, queries, packages,
 * collections, an advertisement and a dashboard. SCCMCommand groups them, and its helpers list
 * collection names.
 */
using System.Collections.Generic;
using System.Linq;
using SCCMConfig.Domain.Enums;

namespace SCCMConfig.Domain
{
    public class DisplayData
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// Adds the "Intel SCS: " prefix to Description. A null Description gives just the prefix.
        /// </summary>
        public string FullDescription { get { return "Intel SCS: " + Description; } }
    }

    public class Query : DisplayData
    {
        public string Rule { get; set; }
    }

    public class DisplayDataAndID
    {
        public DisplayData Data { get; set; }
        public string DataID { get; set; }
    }

    public class PackageData
    {
        public DisplayDataAndID Display { get; set; }
        public string FolderPath { get; set; }
    }

    public class Collection
    {
        public DisplayData Display { get; set; }
        public List<Query> Queries { get; set; }
        public bool RemoveOnly { get; set; }
        public string PreviousVerKey { get; set; }
    }

    public class Advertisement
    {
        public DisplayData Display { get; set; }
        public string ExistingProgramName { get; set; }
        public AdvertFlags Flags { get; set; }
        public List<Collection> CollectionsToRunOn { get; set; }
    }

    public class DashBoard
    {
        public DisplayData Display { get; set; }
        public int ColumnCount { get; set; }
        public int RowVerticalLimit { get; set; }
        public List<int> ReportIDs { get; set; }
    }

    public class SCCMCommand
    {
        /// <summary>
        /// Builds the argument string for the batch file from the feature, SCS and SCCM properties.
        /// </summary>
        public delegate string ScriptArgsCreator(FeatureProperties feature, SCSProperties scs, SCCMInstallationProperties sccm);

        public ACISolutions Solution { get; set; }
        public ACICommand CommandType { get; set; }
        public DisplayData TaskSequence { get; set; }
        public List<long> TSSuccessCodes { get; set; }
        public PackageData Package { get; set; }
        public string BatchFilePath { get; set; }
        public ScriptArgsCreator BatchFileArgsCreator { get; set; }
        public string LogFilePath { get; set; }
        public List<Collection> Collections { get; set; }
        public Advertisement Advertisement { get; set; }

        /// <summary>
        /// Throws if Collections is null or if any collection has no Display.
        /// </summary>
        public List<string> GetCollectionNames()
        {
            return Collections.Select(x => x.Display.Name).ToList();
        }

        /// <summary>
        /// Returns only collections flagged RemoveOnly, such as the onlyRemovePlugins entries built
        /// by PluginHardwareExists.
        /// </summary>
        public List<string> ToRemoveCollectionNames()
        {
            return Collections.Where(x => x.RemoveOnly).Select(x => x.Display.Name).ToList();
        }
    }
}
