/*
 * Builds the SCCM install command for platform discovery: a task sequence that runs
 * DiscoverAll.bat, its package, log path and advertisement, and a set of device collections.
 * PluginHardwareExists builds those collections: one for all Microsoft systems, then one for each
 * solution, selecting systems whose discovery inventory reports that solution's GUID as existing.
 * The solution list is KnownSolutions unless the static DynamicSolutions list has entries, and
 * entries in the static OnlyRemoveSolutions list add collections marked for removal only. Both
 * static lists are shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;
using Query = SCCMConfig.Domain.Query;

namespace SCCMConfig.Actions.SCCM_DB_WQL {
  public class PlatformDiscoveryCommand : ISCCMCommand {
    /// <summary>
    /// Used in the task sequence, package and collection names and as the package folder path.
    /// </summary>
    private const string _name = "Platform Discovery";
    /// <summary>
    /// Base of the log file path: the log is this path with ".log" appended.
    /// </summary>
    private readonly string _exePath;
    private readonly Guid _uuid;

    /// <summary>
    /// Returns a new object on every read, so a caller that rewrites FolderPath
    /// (GetSCCMPackagesSubFolders does) changes only its own copy.
    /// </summary>
    protected static Domain.PackageData Package {
      get {
        return new Domain.PackageData {
          Display =
            new DisplayDataAndID {
              Data = new DisplayData {
                Description =
                  @"This package is for task sequences that use Intel SCS components.",
                Name =
                  "Intel SCS: " + _name
              }, DataID = string.Empty
            }, FolderPath = _name,
        };
      }
    }

    /// <summary>
    /// Static and shared by all instances; the PlatformDiscoveryProperties setter replaces the
    /// whole list.
    /// </summary>
    public static List<KeyValuePair<string, string>> DynamicSolutions
      = new List<KeyValuePair<string, string>>();
    /// <summary>
    /// Each entry becomes a collection with RemoveOnly set. Install passes this list without a null
    /// check, so it must not be set to null.
    /// </summary>
    public static List<KeyValuePair<string, string>> OnlyRemoveSolutions
      = new List<KeyValuePair<string, string>>();

    /// <summary>
    /// Pairs of display name and solution GUID. This is an instance field, and PluginHardwareExists
    /// clears and refills it when given other plugins.
    /// </summary>
    public List<KeyValuePair<string, string>> KnownSolutions
      = new List<KeyValuePair<string, string>> {
                                       new KeyValuePair<string, string>("Intel AMT", "a5e80b51-5429-4904-b412-589470884e97"),
                                       new KeyValuePair<string, string>("Intel SSD Pro Series", "0b93a9cb-64b1-43ed-bc33-e5b0b8692694"),
                                       new KeyValuePair<string, string>("Intel Smart Connect Technology", "a543b148-407c-419d-ab91-6a26af664828"),
                                       new KeyValuePair<string, string>("Intel Anti-Theft Technology", "8f14b6c3-9981-4347-8f05-08582591f486"),
                                     };

    /// <summary>
    /// Static collection shared by Install's collection list and its advertisement. PreviousVerKey
    /// holds the name of the matching collection from PlatformDiscoveryCommand20.
    /// </summary>
    private static Domain.Collection colAllMSSystems = new Domain.Collection {
      Display = new DisplayData {
        Description =
          "All Systems with Microsoft OS.",
        Name = "Intel SCS: " + _name
      },
      Queries = new List<Domain.Query> { SCCMCommandImpl.ALL_MS_SYSTEMS },
      PreviousVerKey = PlatformDiscoveryCommand20.colAllMSSystems.Display.Name
    };

    /// <summary>
    /// Escapes backslashes before quotes, so the backslashes added for quotes are not doubled
    /// again. For example, a'b becomes a\'b. Null is returned unchanged.
    /// </summary>
    private static string EscapeWql(string value) {
      return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    /// <summary>
    /// Returns the all-systems collection first, then one collection for each known or supplied
    /// solution, then one removal-only collection for each entry in onlyRemovePlugins.
    /// </summary>
    protected List<Domain.Collection> PluginHardwareExists(
      List<KeyValuePair<string, string>> otherPlugins, List<KeyValuePair<string, string>> onlyRemovePlugins) {
      var knownItems = KnownSolutions;
      // A null or empty otherPlugins leaves KnownSolutions as it is. Otherwise that list is
      // emptied and refilled from otherPlugins.
      if (otherPlugins != null && 0 < otherPlugins.Count) {
        knownItems.Clear();
        foreach (var plugin in otherPlugins) {
          // Skips a plugin when any value already kept contains its value as a substring. An exact
          // duplicate GUID is therefore added only once.
          if (!knownItems.Any(x => x.Value.Contains(plugin.Value))) {
            knownItems.Add(plugin);
          }
        }
      }
      var ret = new List<Domain.Collection> { colAllMSSystems };
      foreach (var solution in knownItems) {
        // Strips registered-mark text for descriptions only; the Name keeps the key unchanged. For
        // example, "Intel(R) AMT" becomes "Intel AMT".
        var solNoRegs = solution.Key.Replace("(R)", "").Replace("®", "");
        ret.Add(new Domain.Collection {
          Display =
            new DisplayData {
              Description =
                "All systems with " + solNoRegs + " capability.",
              Name = solution.Key + ": Exists"
            },
          Queries = new List<Domain.Query> {
            new Domain.Query {
              // The rule joins system resources to the discovery inventory class by ResourceId and
              // keeps rows where Exists is '1' and SolutionGUID equals the escaped solution value.
              Description =
                "All systems with " + solNoRegs + " capability.",
              Rule =
                "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
                "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
                "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' " +
                "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + EscapeWql(solution.Value) + "'"
            }
          },
        });
        // The AMT GUID's collection, which is the one just added, also gets the AMT_SUPPORTED
        // query.
        if ("a5e80b51-5429-4904-b412-589470884e97" == solution.Value) {
          ret.Last().Queries.Add(AMTCommands.AMT_SUPPORTED);
        }
      }
      foreach (var solution in onlyRemovePlugins) {
        ret.Add(new Domain.Collection {
          Display =
            new DisplayData {
              Description =
                "All systems with " + solution.Key + " capability.",
              Name = solution.Key + ": Exists"
            },
          Queries = new List<Domain.Query> {
            new Domain.Query {
              Description =
                "All systems with " + solution.Key + " capability.",
              Rule =
                "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
                "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
                "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' " +
                "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + EscapeWql(solution.Value) + "'"
            }
          },
          RemoveOnly = true
        });
      }
      return ret;
    }


    /// <summary>
    /// With remote true, the batch arguments are a space followed by the RCS server address in
    /// double quotes. Otherwise the arguments are empty. For example, exe path P gives the log path
    /// "P.log" with the quotes included.
    /// </summary>
    public SCCMCommand Install(bool remote) {
      // Passes null instead of an empty DynamicSolutions list, so PluginHardwareExists keeps
      // KnownSolutions. The advertisement targets only the all-Microsoft-systems collection.
      return
        new SCCMCommand {
          Solution = ACISolutions.PlaformDiscovery,
          CommandType = ACICommand.Install,
          TaskSequence = new DisplayData {
            Name = "Intel SCS: " + _name,
            Description =
              "Run the discovery script with the Platform Discovery.",
          },
          TSSuccessCodes = SCCMCommandImpl.GetPDSuccessCodes(),
          Package = Package,
          BatchFilePath = @"DiscoverAll.bat",
          BatchFileArgsCreator =
            remote
              ? new SCCMCommand.ScriptArgsCreator((feature, scs, sccm) => string.Format(" \"{0}\"", scs.RCSServerAddress))
              : new SCCMCommand.ScriptArgsCreator((feature, scs, sccm) => ""),
          LogFilePath = @"""" + _exePath + @".log""",
          Collections = PluginHardwareExists(
          (DynamicSolutions.Any()) ? DynamicSolutions : null, OnlyRemoveSolutions),
          Advertisement = new Domain.Advertisement {
            Display = new DisplayData {
              Name = "Intel SCS: " + _name,
              Description =
                "Advertisement for the Platform Discovery task sequence."
            },
            ExistingProgramName = "*",
            Flags = AdvertFlags.Disable_Interaction,
            CollectionsToRunOn = new List<Domain.Collection> { colAllMSSystems }
          },
        };
    }

    /// <summary>
    /// INSTALL is the only name listed. GetCommands intersects the enabled modes with this list, so
    /// Install is the only method it reaches on this class.
    /// </summary>
    public List<string> AvailableCommands() {
      return new List<string> {
        "INSTALL"
      };
    }

    /// <summary>
    /// The path is kept only to build the log file path.
    /// </summary>
    public PlatformDiscoveryCommand(string exePath) {
      _exePath = exePath;
    }

    public SCCMCommand Configure(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand UnConfigure(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand Discover(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand Maintenance(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand GenericCommand(bool remote) { throw new NotImplementedException(); }

  }
}
