/*
 * Builds Configuration Manager task-sequence commands (install, configure, discover and
 * unconfigure) for one solution plugin identified by a GUID. Each WQL query joins SMS_R_System to
 * the SMS_G_System_Intel_Intel_SCS_Discovery_1_0 inventory class and filters on that GUID plus
 * flags such as Exists, APIAvailable and Managed. Each collection wraps one query, and each
 * command method picks the collection it targets. The constructor sets the shortened display name,
 * MSI path, GUID and solution enum, and every member reads those fields to build new objects on
 * each call. Install runs the MSI, while the other commands run PowerShell scripts from a shared
 * actions package.
 */
using System;
using System.Collections.Generic;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;
using Query = SCCMConfig.Domain.Query;

namespace SCCMConfig.Actions.SCCM_DB_WQL {
  /// <summary>
  /// All state is set once in the constructor and is read-only, so repeated calls return equal but
  /// separate objects.
  /// </summary>
  internal class PluginsCommands20 : ISCCMCommand {
    /// <summary>
    /// Holds at most 33 characters with ® removed. It appears in every display name, description,
    /// package name and folder this class builds.
    /// </summary>
    private readonly string _name;
    private readonly string _msiPath;
    /// <summary>
    /// Concatenated into each query rule and each script argument. Concatenation uses
    /// Guid.ToString(), which gives the lowercase hyphenated form.
    /// </summary>
    private readonly Guid _uuid;
    private readonly ACISolutions _solution;


    /// <summary>
    /// The only query that tests neither APIAvailable nor Managed. It returns every system whose
    /// discovery row for this GUID reports Exists '1', whether or not the plugin is installed.
    /// </summary>
    protected Domain.Query HardwareExists {
      get {
        return
          new Domain.Query {
            Description = "Intel: All systems with " + _name + " hardware.",
            Rule =
              "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
              "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
              "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + _uuid + "'"
          };
      }
    }
    /// <summary>
    /// Requires APIAvailable '1' and Exists '1' for this GUID. PluginNotInstalled tests '0', so a
    /// row with any other APIAvailable value falls in neither query.
    /// </summary>
    protected Domain.Query PluginExists {
      get {
        return
          new Domain.Query {
            Description = "Intel: All systems with " + _name + " plugin.",
            Rule =
              "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
              "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
              "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.APIAvailable = '1' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + _uuid + "'"
          };
      }
    }
    protected Domain.Query PluginNotInstalled {
      get {
        return
          new Domain.Query {
            Description = "Intel: All systems the " + _name + " plugin is not yet installed.",
            Rule =
              "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
              "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
              "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.APIAvailable = '0' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + _uuid + "'"
          };
      }
    }
    /// <summary>
    /// Tests Managed '0', against '1' in PluginManaged; both still require Exists '1' for this
    /// GUID.
    /// </summary>
    protected Domain.Query PluginNotManaged {
      get {
        return
          new Domain.Query {
            Description = "Intel: All not yet managed " + _name + " systems.",
            Rule =
              "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
              "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
              "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Managed = '0' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + _uuid + "'"
          };
      }
    }
    protected Domain.Query PluginManaged {
      get {
        return
          new Domain.Query {
            Description = "Intel: All managed " + _name + " systems.",
            Rule =
              "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
              "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
              "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Managed = '1' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.Exists = '1' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionGUID = '" + _uuid + "'"
          };
      }
    }

    /// <summary>
    /// The install flag selects one of two packages: true gives '&lt;name&gt; Installation' and
    /// false gives '&lt;name&gt; Actions', used for both the package name and its folder.
    /// Configure, Discover and UnConfigure all pass false, so their scripts share one package. For
    /// example, the name 'Foo' gives the folder 'Foo Actions'.
    /// </summary>
    protected Domain.PackageData Package(bool install) {
      return new Domain.PackageData {
        Display =
          new DisplayDataAndID {
            Data = new DisplayData {
              Description =
                @"This package is for task sequences that use Intel SCS components.",
              Name =
                string.Format("{0} {1}", _name, (install ? "Installation" : "Actions"))
            },
            DataID = string.Empty
          },
        FolderPath = string.Format("{0} {1}", _name, (install ? "Installation" : "Actions")),
      };
    }

    /// <summary>
    /// Each Col* property wraps exactly one query and builds its display name from _name plus a
    /// fixed suffix, e.g. 'Foo: Exists'. With a null _name, C# concatenation treats it as empty and
    /// yields ': Exists'.
    /// </summary>
    public Domain.Collection ColHardwareExists {
      get {
        return
          new Domain.Collection {
            Display = new DisplayData {
              Description =
                "All systems that has " + _name + " hardware.",
              Name = _name + ": Exists"
            },
            Queries = new List<Domain.Query> { HardwareExists },
          };
      }
    }
    public Domain.Collection ColPluginExists {
      get {
        return
          new Domain.Collection {
            Display = new DisplayData {
              Description =
                "All systems that has " + _name + " plugin.",
              Name = _name + ": Plugin Availble"
            },
            Queries = new List<Domain.Query> { PluginExists },
          };
      }
    }
    public Domain.Collection ColPluginNotManaged {
      get {
        return
          new Domain.Collection {
            Display = new DisplayData {
              Description =
                "All not yet managed " + _name + " systems.",
              Name = _name + ": Not Managed"
            },
            Queries = new List<Domain.Query> { PluginNotManaged },
          };
      }
    }
    public Domain.Collection ColPluginNotInstalled {
      get {
        return
          new Domain.Collection {
            Display = new DisplayData {
              Description =
                "All " + _name + " systems not yet installed.",
              Name = _name + ": Plugin not installed"
            },
            Queries = new List<Domain.Query> { PluginNotInstalled },
          };
      }
    }
    public Domain.Collection ColPluginManaged {
      get {
        return
          new Domain.Collection {
            Display = new DisplayData {
              Description =
                "All managed " + _name + " systems.",
              Name = _name + ": Managed"
            },
            Queries = new List<Domain.Query> { PluginManaged },
          };
      }
    }

    /// <summary>
    /// Targets systems where the hardware exists but APIAvailable is '0', and runs the MSI command
    /// built from _msiPath from the installation package. BatchFileArgsCreator and TSSuccessCodes
    /// are not set in this initializer, so they keep whatever SCCMCommand gives them by default.
    /// </summary>
    public SCCMCommand Install(bool remote) {
      return
        new SCCMCommand {
          Solution = _solution,
          CommandType = ACICommand.Install,
          TaskSequence = new DisplayData {
            Name = _name + " Plugin Install",
            Description = "Installs " + _name + " plugin.",
          },
          Package = Package(true),
          BatchFilePath = SCCMCommandImpl.GetMSICommand(_msiPath),
          Collections = new List<Domain.Collection> { ColPluginNotInstalled },
          Advertisement = new Domain.Advertisement {
            Display = new DisplayData {
              Name = _name + " Installation",
              Description =
                "Advertisement for the " + _name + " Installation task sequence."
            },
            ExistingProgramName = "*",
            Flags = AdvertFlags.Disable_Interaction
          },
        };
    }

    /// <summary>
    /// Targets systems where the plugin API is available and runs SCS-Configure.ps1 by a path
    /// relative to the working directory, with the GUID as -Component. For GUID g the command is
    /// "Powershell.exe" ".\SCS-Configure.ps1" -Component g.
    /// </summary>
    public SCCMCommand Configure(bool remote) {
      return
        new SCCMCommand {
          Solution = _solution,
          CommandType = ACICommand.Configure,
          TaskSequence = new DisplayData {
            Name = _name + " Configuration",
            Description =
              "Configures " + _name + " with settings in a configuration profile.",
          },
          Package = Package(false),
          Collections = new List<Domain.Collection> { ColPluginExists },
          BatchFilePath = "\"Powershell.exe\" \".\\SCS-Configure.ps1\" -Component " + _uuid,
          Advertisement = new Domain.Advertisement {
            Display = new DisplayData {
              Name = _name + " Configuration",
              Description =
                "Advertisement for " + _name + " Configuration task sequence."
            },
            ExistingProgramName = "*",
            Flags = AdvertFlags.Disable_Interaction
          },
        };
    }

    /// <summary>
    /// Uses the same target collection and package as Configure and differs only in its script,
    /// SCS-SolutionDiscovery.ps1, and its display names.
    /// </summary>
    public SCCMCommand Discover(bool remote) {
      return
        new SCCMCommand {
          Solution = _solution,
          CommandType = ACICommand.Discover,
          TaskSequence = new DisplayData {
            Name = _name + " Discovery",
            Description = "Gets data from the " + _name + " device."
          },
          Package = Package(false),
          Collections = new List<Domain.Collection> { ColPluginExists },
          BatchFilePath =
            "\"Powershell.exe\" \".\\SCS-SolutionDiscovery.ps1\" -Component " + _uuid,
          Advertisement = new Domain.Advertisement {
            Display = new DisplayData {
              Name = _name + " Discovery",
              Description =
                "Advertisement for the " + _name + " Discovery task sequence."
            },
            ExistingProgramName = "*",
            Flags = AdvertFlags.Disable_Interaction
          },
        };
    }
    /// <summary>
    /// Targets only systems reporting Managed '1' for this GUID, so systems that are not managed
    /// are not offered the unconfigure script.
    /// </summary>
    public SCCMCommand UnConfigure(bool remote) {
      return
        new SCCMCommand {
          Solution = _solution,
          CommandType = ACICommand.Unconfigure,
          TaskSequence = new DisplayData {
            Name = _name + " Unconfigure",
            Description =
              "Unconfigures " + _name + " on the system."
          },
          Package = Package(false),
          Collections = new List<Domain.Collection> { ColPluginManaged },
          BatchFilePath =
            "\"Powershell.exe\" \".\\SCS-Unconfigure.ps1\" -Component " + _uuid,
          Advertisement = new Domain.Advertisement {
            Display = new DisplayData {
              Name = _name + " Unconfigure",
              Description =
                "Advertisement for the " + _name + " Unconfigure task sequence."
            },
            ExistingProgramName = "*",
            Flags = AdvertFlags.Disable_Interaction
          },
        };
    }

    /// <summary>
    /// Names, in upper case, the four commands whose builder methods return a value.
    /// </summary>
    public List<string> AvailableCommands() {
      return new List<string> {
        "INSTALL",
        "CONFIGURE",
        "DISCOVER",
        "UNCONFIGURE",
      };
    }

    public PluginsCommands20(Guid uuid, string name, string msiPath) {
      _uuid = uuid;
      // Names of 34 or more characters are cut to their first 33, while shorter, empty or null
      // names pass through unchanged. For example, a 40-character name becomes 33 characters and a
      // 33-character name is kept.
      _name = string.IsNullOrEmpty(name) || name.Length < 34 ? name : name.Substring(0, 33);
      // The ® sign is removed after truncation, so a cut name that contains it ends up shorter
      // than 33. The ?. operator keeps a null name null instead of throwing.
      _name = _name?.Replace("®", "");
      _msiPath = msiPath;
      // Guid.ToString() gives lowercase hyphenated text, so the case labels must be written in
      // that form. Any GUID not listed maps to ACISolutions.Other, and every command built here
      // reports that value as its Solution.
      switch (uuid.ToString()) {
        case "a5e80b51-5429-4904-b412-589470884e97": _solution = ACISolutions.AMT; break;
        case "8f14b6c3-9981-4347-8f05-08582591f486": _solution = ACISolutions.iAT; break;
        case "a543b148-407c-419d-ab91-6a26af664828": _solution = ACISolutions.iSCT; break;
        case "0b93a9cb-64b1-43ed-bc33-e5b0b8692694": _solution = ACISolutions.SSDPro; break;
        default: _solution = ACISolutions.Other; break;
      }
    }

    public SCCMCommand Maintenance(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand GenericCommand(bool remote) { throw new NotImplementedException(); }
  }
}
