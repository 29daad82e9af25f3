/*
 * Builds the Configuration Manager objects that install the Solutions Framework MSI. It defines
 * WQL queries over the SMS_G_System_Intel_Intel_SCS_Discovery_1_0 inventory class, collections
 * that wrap those queries, a package and an advertisement, and Install puts them all into one
 * SCCMCommand. Every property builds new objects on each read, so a caller can change what it gets
 * without affecting later results. Display names and the folder come from the fixed _name, and the
 * MSI path given to the constructor is the per-instance value that Install uses.
 */
using System;
using System.Collections.Generic;
using SCCMConfig.Domain;
using SCCMConfig.Domain.Enums;
using Query = SCCMConfig.Domain.Query;

namespace SCCMConfig.Actions.SCCM_DB_WQL {
  public class FrameworkCommand : ISCCMCommand {
    private const string _name = "Solutions Framework";
    private readonly Version _version;
    private readonly string _msiPath;

    /// <summary>
    /// Matches systems whose discovery row for the framework solution reports APIAvailable '1'.
    /// Because of the inner join, a system with no discovery row at all is never returned.
    /// </summary>
    protected Domain.Query Installed {
      get {
        return
          new Domain.Query {
            Description =
              "All systems with Solutions Framework installed.",
            Rule =
              "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
              "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
              "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionName = 'Solutions Framework' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.APIAvailable = '1'"
          };
      }
    }
    /// <summary>
    /// Uses the same join and solution filter as Installed, with the APIAvailable test negated. The
    /// two queries therefore split the systems that have a framework discovery row, and a system
    /// without such a row falls in neither.
    /// </summary>
    protected Domain.Query NotInstalled {
      get {
        return
          new Domain.Query {
            Description =
              "All systems without Solutions Framework installed.",
            Rule =
              "select * from SMS_R_System inner join SMS_G_System_Intel_Intel_SCS_Discovery_1_0 " +
              "on SMS_G_System_Intel_Intel_SCS_Discovery_1_0.ResourceId = SMS_R_System.ResourceId " +
              "where SMS_G_System_Intel_Intel_SCS_Discovery_1_0.SolutionName = 'Solutions Framework' " +
              "and SMS_G_System_Intel_Intel_SCS_Discovery_1_0.APIAvailable != '1'"
          };
      }
    }

    /// <summary>
    /// Static because it reads only the constant _name. This gives the package name 'Intel SCS:
    /// Solutions Framework' in the folder 'Solutions Framework'. DataID is left empty.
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
    /// PreviousVerKey is set to the display name of FrameworkCommand20's collection of the same
    /// role, read through a static member of that class. The two are therefore linked by name and
    /// not by an ID.
    /// </summary>
    private Domain.Collection ColHSMNotInstalled {
      get {
        return
          new Domain.Collection {
            Display = new DisplayData {
              Description =
                "All systems that do not have Solutions Framework installed.",
              Name = "Intel SCS: " + _name + " Not Installed",
            },
            Queries = new List<Domain.Query> { NotInstalled },
            PreviousVerKey = FrameworkCommand20.ColHSMNotInstalled.Display.Name
          };
      }
    }
    private Domain.Collection ColHSMInstalled {
      get {
        return
          new Domain.Collection {
            Display =
              new DisplayData {
                Description =
                  "All systems that have Solutions Framework installed.",
                Name = "Intel SCS: " + _name + " Installed"
              },
            Queries = new List<Domain.Query> { Installed }
          };
      }
    }

    /// <summary>
    /// Both collections are listed, but the advertisement targets only the not-installed one. Each
    /// property read builds a new Collection, so the ColHSMNotInstalled in Collections and the one
    /// in CollectionsToRunOn are separate objects with equal contents. The argument creator ignores
    /// its three inputs and always returns an empty string, so it adds nothing to the command from
    /// GetMSICommand.
    /// </summary>
    public SCCMCommand Install(bool remote) {
      return
        new SCCMCommand {
          Solution = ACISolutions.Framework,
          CommandType = ACICommand.Install,
          TaskSequence = new DisplayData {
            Name = "Intel SCS: " + _name + " Installation",
            Description = "Installs " + _name + ".",
          },
          TSSuccessCodes = SCCMCommandImpl.GetMSISuccessCodes(),
          Package = Package,
          BatchFilePath = SCCMCommandImpl.GetMSICommand(_msiPath),
          BatchFileArgsCreator = (feature, scs, sccm) => "",
          Collections = new List<Domain.Collection> { ColHSMNotInstalled, ColHSMInstalled },
          Advertisement = new Domain.Advertisement {
            Display = new DisplayData {
              Name = "Intel SCS: " + _name + " Installation",
              Description =
                "Advertisement for the " + _name + " Installation task sequence."
            },
            ExistingProgramName = "*",
            Flags = AdvertFlags.Disable_Interaction,
            CollectionsToRunOn = new List<Domain.Collection> { ColHSMNotInstalled }
          },
        };
    }


    /// <summary>
    /// Lists only INSTALL, the one command this class builds.
    /// </summary>
    public List<string> AvailableCommands() {
      return new List<string> {
        "INSTALL"
      };
    }

    /// <summary>
    /// Neither argument is checked; msiPath is passed unchanged to GetMSICommand when Install runs.
    /// </summary>
    public FrameworkCommand(Version version, string msiPath) {
      _version = version;
      _msiPath = msiPath;
    }

    public SCCMCommand Configure(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand UnConfigure(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand Discover(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand Maintenance(bool remote) { throw new NotImplementedException(); }
    public SCCMCommand GenericCommand(bool remote) { throw new NotImplementedException(); }

  }
}
