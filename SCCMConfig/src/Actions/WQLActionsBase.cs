/*
 * Drives a Configuration Manager site over WQL, creating and deleting packages, task sequences,
 * collections, membership rules, advertisements, reports and dashboards through one
 * WqlConnectionManager opened on the local host by the constructor. Execute walks each feature in
 * _SCSProperties, first removing installed objects of features marked for removal, reinstall or
 * upgrade, then adding all objects of features marked for install, reinstall or upgrade. Install
 * first runs a bootstrap unless Is2012 is set, then deletes the temporary collection it used and
 * calls Execute. Lookups share RunExistanceQuery and GetQueryEnumeration, and all progress goes
 * out through Report.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Microsoft.ConfigurationManagement.ManagementProvider;
using Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine;
using SCCMConfig.Domain;
using SCCMConfig.DAL;
using System.IO;
using SCCMConfig.Domain.Enums;
using SCCMConfig.Actions.SCCM_DB_WQL;
using SCSWMI;
using System.Security;
using System.Threading;
using System.Reflection;
using System.Globalization;

namespace SCCMConfig.Actions
{
    public abstract class WQLActionsBase
    {

        #region Fields

        //----------------------------------------------------------------------
        // Query
        //----------------------------------------------------------------------
        #region Queries
        protected const string _SCCMTaskSequenceQuery = "select * from SMS_TaskSequencePackage where Name='{0}'";
        /// <summary>
        /// Both templates place {0} inside a single-quoted WQL literal, so the value goes through
        /// EscapeWqlString before formatting, as IsTaskSequencePackageExist and GetCollection do;
        /// an unescaped quote would end the literal early.
        /// </summary>
        protected const string _SCCMCollectionGetQuery = "select * from SMS_Collection where Name='{0}'";

        #endregion

        //----------------------------------------------------------------------
        // Resource
        //----------------------------------------------------------------------
        #region Resources
        protected const string _SCCMAdvertisementDesc = "Advertising {0}";

        #endregion

        //----------------------------------------------------------------------
        // Connection
        //----------------------------------------------------------------------
        protected WqlConnectionManager _Connection;



        //----------------------------------------------------------------------
        // SCCM Installation properties object
        //----------------------------------------------------------------------
        protected SCCMInstallationProperties _SCCMProps;


        //----------------------------------------------------------------------
        // SCS properties object
        //----------------------------------------------------------------------
        protected SCSProperties _SCSProperties;


        //----------------------------------------------------------------------
        // SCS Plugin's DashBoard
        //----------------------------------------------------------------------
        protected DashBoard _PluginDashBoard;

        #endregion

        #region Events
        /// <summary>
        /// Raised only from Report; with no subscriber the messages are simply dropped and nothing
        /// else changes.
        /// </summary>
        public event EventHandler<ProgressEventArgs> WQLReportProgress;


        #endregion

        #region Protected properties

        //----------------------------------------------------------------------
        // Determines wheter reporting is enabled in WMI database
        //----------------------------------------------------------------------
        protected bool _ReportingServicePoint = true;


        #endregion

        #region Constructor


        //----------------------------------------------------------------------
        // CTOR
        //----------------------------------------------------------------------

        protected WQLActionsBase(SCCMInstallationProperties pSCCMProps, SCSProperties pSCSProps)
        {

            // Save properties

            _SCCMProps = pSCCMProps;
            // Both property objects are kept before Connect runs in the constructor, so a failure
            // to reach the local provider propagates out and no instance exists without a live
            // _Connection.
            _SCSProperties = pSCSProps;

            // Connect to wmi classes in SCCM db

            _Connection = Connect();


            // Create Dashboard object
            _PluginDashBoard = new DashBoard
            {
                ColumnCount = 2,
                RowVerticalLimit = 0,

                Display = new DisplayData()
                {
                    Name = "Intel SCS Discovery",
                    Description = "Shows the result of all Intel SCS Disocvery queries. "
                },
                ReportIDs = new List<int>()
            };


        }

        #endregion

        #region Public methods


        //----------------------------------------------------------------------
        // Generic execution over all defined commands
        //----------------------------------------------------------------------

        public virtual void Execute()
        {
            // Each feature is handled fully, removal then addition, before the next one starts, so
            // an exception rethrown by RemoveCommand or AddCommand ends the pass and leaves later
            // features untouched.
            foreach (FeatureProperties fp in _SCSProperties.AllFeatureProperties)
            {
                // Reinstall and upgrade remove the installed objects just like plain removal does,
                // so the second phase can rebuild them from AllCommandsProperties.
                if (fp.ToReinstall || fp.ToRemove || fp.ToUpgrade)
                {
                    foreach (SCCMCommand command in fp.InstalledCommandsProperties)
                    {
                        // updateFlow is true unless the feature is being removed; for reinstall
                        // and upgrade this keeps the command's collections and their IDs in place
                        // so CreateCollections can find and reuse them, while
                        // ToRemoveCollectionNames are deleted in every case.
                        RemoveCommand(command, !fp.ToRemove);
                    }
                }


                // A feature flagged only ToRemove skips this phase, and a feature with no flag set
                // is not touched at all.
                if (fp.ToReinstall || fp.ToInstall || fp.ToUpgrade)
                {
                    foreach (SCCMCommand command in fp.AllCommandsProperties)
                    {
                        // The folder path is made absolute under SCCMPackageFolderPath only once:
                        // with a root of C:\Pkgs, Discovery becomes C:\Pkgs\Discovery, and a later
                        // pass sees the prefix and leaves it as it is.
                        command.Package.FolderPath = command.Package.FolderPath.StartsWith(_SCSProperties.SCCMPackageFolderPath)
                            ? command.Package.FolderPath
                            : Path.Combine(_SCSProperties.SCCMPackageFolderPath, command.Package.FolderPath);

                        // The feature travels with the command so CreateTaskSequence can build its
                        // arguments from it and CreateCollections can honour ToUpgrade.
                        AddCommand(command, fp);
                    }
                }
            }
        }


        //-----------------------------------------------------------
        // Triggers the client hardware inventory in order to update SCCM collections relevant to SCS
        // 
        // username - the credential used to sign to client WMI (Domain\username)
        // password - the credential password used to sign to client WMI
        //-----------------------------------------------------------
        public DateTime EnforceImmediateHardwareInventory(string username, SecureString password)
        {
            // The last line of the collection evaluation log is taken as a time baseline before
            // anything is triggered; dataldr.log lines are later accepted only relative to it, and
            // the final result is read from this same parser.
            SCCMLogParser collEvalLog = new SCCMLogParser(_SCCMProps.CollEvalLogFullPath);

            // Any exception, including one from an empty log or an unreachable client, is reported
            // and rethrown; Install catches it and carries on.
            try
            {
                // Update the log model prior to logging data; and get latest log row from log
                string latest = collEvalLog.Log[collEvalLog.Log.Length - 1];
                // An empty log makes the index -1, which throws and lands in the catch below.
                DateTime dtLatest = collEvalLog.ParseLogDT(latest);



                // Shared across all clients: once a dataldr.log line confirms inventory it ends
                // both the polling loop and the client loop, and it decides between
                // DateTime.MinValue and a real timestamp as the result.
                bool isInvocationExecuted = false;

                // Check clients for this site
                WMI_SCCM_Server_DAL sccmWMI = new WMI_SCCM_Server_DAL();


                // Go over all clients search one to invoke hardware inventory on
                foreach (KeyValuePair<string, string> pair in sccmWMI.GetLatestClient())
                {
                    // pair.Value is used as the address to reach the client; Install calls this
                    // method with an empty user name and a null password.
                    WMI_SCCM_Client_DAL targetClient = new WMI_SCCM_Client_DAL(pair.Value, username, password);

                    // Clients with no resolved name, or whose name is the IPv4 loopback literal,
                    // are skipped and the next client is tried.
                    if (string.IsNullOrEmpty(targetClient.ClientName) || targetClient.ClientName == "127.0.0.1")
                    {
                        continue;
                    }

                    Report("Client address to invoke hardware inventory: " + targetClient.ClientName);



                    // Add Platform and client discovery mofs to the target machine prior to triggering heartbeat
                    if (_SCSProperties.PlatformDiscovery != null && _SCSProperties.PlatformDiscovery.EnabledFeatureModes != null)
                    {
                        // Discovery MOF compilation happens only when the feature is being
                        // installed, reinstalled or upgraded and has at least one enabled mode,
                        // and it runs before the temporary collection and inventory trigger below.
                        if (_SCSProperties.PlatformDiscovery.ToInstall || _SCSProperties.PlatformDiscovery.ToReinstall || _SCSProperties.PlatformDiscovery.ToUpgrade)
                        {
                            if (_SCSProperties.PlatformDiscovery.EnabledFeatureModes.Count() > 0)
                            {
                                Report("Compiling Discovery mof files on SCCM managed machine(this can take up to 10 minutes). ");

                                // The MOF text comes from an embedded resource and is compiled on
                                // the target client, with the package folder path passed along.
                                string platformDiscoveryMOF = ResourceExtractor.GetTextFileFromResource("MOFs.configuration_SCSDiscovery.mof");
                                targetClient.CompileMofFile(platformDiscoveryMOF, targetClient.ClientName, _SCSProperties.SCCMPackageFolderPath);
                            }

                        }

                    }

                    // Add Amt discovery mofs to the target machine prior to triggering heartbeat
                    if (_SCSProperties.Plugins != null)
                    {

                        // The same install, reinstall or upgrade test with enabled modes, applied
                        // to the plugins matched by the FeatureName literal; a plugin with null
                        // EnabledFeatureModes fails the first clause before Count is called.
                        if (_SCSProperties.Plugins.Any(x => (x.FeatureName == "Intel AMT" && x.EnabledFeatureModes != null) &&
                            (x.ToInstall || x.ToReinstall || x.ToUpgrade) &&
                            x.EnabledFeatureModes.Count() > 0))
                        {
                            Report("Compiling AMT mof file on SCCM managed machine(this can take up to 10 minutes). ");
                            string amtDiscoveryMOF = ResourceExtractor.GetTextFileFromResource("MOFs.configuration_AMT.mof");


                            targetClient.CompileMofFile(amtDiscoveryMOF, targetClient.ClientName, _SCSProperties.SCCMPackageFolderPath);
                        }

                    }   // End of platform destination compiling scope



                    // Invoke hardware inventory detected on target machine
                    SCCMCommandImpl.TemporaryCollection.Collections[0].Queries[0] = new Query { Description = SCCMCommandImpl.ALL_MACHINES.Description, Rule = SCCMCommandImpl.ALL_MACHINES.Rule + string.Format(" Where Name='{0}' OR IPAddresses='{0}'", EscapeWqlString(targetClient.ClientName)) };

                    // The line above overwrites the first query of the shared static
                    // TemporaryCollection so it selects only this client: for a client named ws01
                    // the rule becomes ALL_MACHINES.Rule followed by  Where Name='ws01' OR
                    // IPAddresses='ws01'. CreateCollections then commits it under SMS00001 and
                    // returns the IDs it committed.
                    List<string> newCollections = CreateCollections("SMS00001", SCCMCommandImpl.TemporaryCollection, true);

                    // Inventory is triggered only if at least one collection was committed;
                    // otherwise this client is reported as failed and the next one is tried.
                    if (newCollections != null && 0 < newCollections.Count)
                    {
                        targetClient.TriggerHardwareInventory();

                        // Each client gets its own two-minute window, measured from just after the
                        // trigger call.
                        DateTime waitEnds = DateTime.Now.AddMinutes(2);
                        SCCMLogParser dataLdrLog = new SCCMLogParser(_SCCMProps.DataLdrLogPath);

                        Report("Triggered hardware inventory. Waiting for dataldr.log to reflect it...");



                        // Polls roughly every five seconds until the deadline passes or a matching
                        // line is found, searching the whole log held by the parser on each pass.
                        while (waitEnds >= DateTime.Now && !isInvocationExecuted)
                        {
                            dataLdrLog.UpdateLog();

                            var stringFormat = "Processing Inventory for Machine: {0}";

                            // The server may log the client under the name returned with it, the
                            // address used to reach it, or the host name the client reports, so
                            // all three forms are tried.
                            List<string> toMatch = new List<string>()
                            { 
                                string.Format(stringFormat, pair.Key),
                                string.Format(stringFormat, pair.Value),
                                string.Format(stringFormat, targetClient.HostName)
                            };


                            // A line counts when, ignoring case, it contains one of the three
                            // messages and its own timestamp plus 90 seconds is not earlier than
                            // the colleval baseline. With a baseline of 10:00:00, a line stamped
                            // 09:59:00 passes (10:00:30), while one stamped 09:58:00 fails
                            // (09:59:30).
                            if (dataLdrLog.Log.Any(line => toMatch.Any(clientLine => line.ToLowerInvariant().Contains(clientLine.ToLowerInvariant())) && dataLdrLog.ParseLogDT(line).AddMinutes(1.5) >= dtLatest))
                            {
                                Report("Hardware inventory invoked successfully on client.");
                                isInvocationExecuted = true;
                                break;
                            }

                            if (!isInvocationExecuted)
                                Thread.Sleep(5000);
                        }

                        if (isInvocationExecuted)
                        {
                            // Leaves the client loop, so no further client is inventoried after
                            // the first confirmed success.
                            break;
                        }
                    }

                    // Hardware inventory ended with failure on this client
                    if (!isInvocationExecuted)
                        Report("Failed to perform remote hardware inventory on client: " + targetClient.ClientName);

                } // End of clients lookup loop

                // DateTime.MinValue tells the caller that no client could be confirmed; Install
                // turns it into an error message.
                if (!isInvocationExecuted)
                    return DateTime.MinValue;
            }
            catch (Exception ex)
            {
                Report(string.Format("Failed initiating Hardware inventory ({0}).", ex.Message));
                throw;
            }


            // On success the result is the timestamp of the last line held by the colleval parser
            // created at the start; Install hands it to VerifyCollEval.
            return collEvalLog.ParseLogDT(collEvalLog.Log[collEvalLog.Log.Length - 1]);
        } // End of EnforceImmediateHardwareInventory method


        //-----------------------------------------------------------
        // Logs error for immediate report of any errors occured while creating collections
        //-----------------------------------------------------------
        public void VerifyCollEval(DateTime latest)
        {
            // A new parser is opened on every call, and the check against latest is left entirely
            // to VerifyCollEvalLogNoError.
            SCCMLogParser logParser = new SCCMLogParser(_SCCMProps.CollEvalLogFullPath);

            // Error while updating collections
            if (!logParser.VerifyCollEvalLogNoError(latest))
            {
                Report(string.Format("Error detected in {0}.", _SCCMProps.CollEvalLogFullPath));

                // The failure is both reported and thrown; Install catches the exception, reports
                // its message and continues.
                throw new Exception("colleval.log seems to contain a SQL error, typical after the MOF files has been updated, and before Hardware Inventory cycle has been invoked on at least one machine.");
            }
            else
            {
                Report("Did not find any errors in colleval.log.");
            }

        }


        /// <summary>
        /// Returns true as soon as either expected class is found, polling every two seconds for up
        /// to two minutes; a class is only probed when its feature is being installed, reinstalled
        /// or upgraded, so with neither feature flagged the loop runs to the deadline and returns
        /// false.
        /// </summary>
        public bool VerifyWMIClassesCreation()
        {
            bool isWmiClassExist = false;

            DateTime waitEnds = DateTime.Now.AddMinutes(2);
            var wmiClassTestPairs = new[] { 
                new { className = "Intel_SCS_Discovery", namespaceName = "root\\cimv2" },
                new { className = "Intel_AMT_ManageabilityInfo_Capabilities", namespaceName = "root\\cimv2\\sms" } 
            }.ToList();

            // Each probe creates a new server DAL, asks it for the class in its namespace, then
            // checks Meta_Class over _Connection with a LIKE match on the class name.
            Func<string, string, bool> outerExistanceQuery = (namespaceName, className) =>
            {
                WMI_SCCM_Server_DAL serverWMI = new WMI_SCCM_Server_DAL();

                // Trigger the WMI to re-defined connected namespaces and classes
                serverWMI.GetClassFromNS(namespaceName, className);

                return RunExistanceQuery(string.Format("Select * From Meta_Class Where __Class like '%{0}%'", className));
            };



            while (waitEnds >= DateTime.Now && !isWmiClassExist)
            {
                try
                {
                    if (_SCSProperties.PlatformDiscovery.ToInstall
                        || _SCSProperties.PlatformDiscovery.ToReinstall
                        || _SCSProperties.PlatformDiscovery.ToUpgrade)
                    {
                        // The || short-circuits, so once a class has been found the probe is not
                        // run again.
                        isWmiClassExist = isWmiClassExist || outerExistanceQuery(wmiClassTestPairs[0].namespaceName, wmiClassTestPairs[0].className);
                    }

                    if (_SCSProperties.Plugins.Any(x => x.FeatureName == "Intel AMT" && (x.ToInstall || x.ToReinstall || x.ToUpgrade)))
                    {
                        isWmiClassExist = isWmiClassExist || outerExistanceQuery(wmiClassTestPairs[1].namespaceName, wmiClassTestPairs[1].className);
                    }
                }
                catch 
                {   }


                // Any exception from either probe is swallowed above and the attempt repeats; this
                // sleep also runs once after a successful probe before the loop condition ends it.
                Thread.Sleep(2000);
            }

            return isWmiClassExist;
        }



        #endregion

        #region Protected methods


        //-----------------------------------------------------------
        // Wrapper to use the Report event
        //-----------------------------------------------------------
        protected void Report(string toReport)
        {
            // Each message is wrapped with a " - " prefix, so Adding Report: X is sent as  -
            // Adding Report: X.
            if (WQLReportProgress != null)
            {
                WQLReportProgress(this, new ProgressEventArgs(string.Format(" - {0}", toReport)));
            }
        }




        //-----------------------------------------------------------
        // Main execution of install commands
        //-----------------------------------------------------------

        public void Install()
        {
            // latest keeps this default if the inventory call throws; if the call returns
            // DateTime.MinValue, that value is kept and reaches VerifyCollEval.
            DateTime latest = DateTime.Now;
            bool isClassCreationSucceded = false;

            Report("Adding Temporary SCCM objects to create...");


            // The bootstrap runs only when Is2012 is false; otherwise isClassCreationSucceded
            // stays false.
            if (!_SCCMProps.Is2012)
            {
                Report("Initiating Hardware inventory to generate SCCM object tables (Might take up to 10 minutes)...");

                try
                {
                    // Failures here are reported and swallowed, so the WMI class check and the
                    // later steps still run.
                    latest = EnforceImmediateHardwareInventory(string.Empty, null);

                    if (latest.Equals(DateTime.MinValue))
                    {
                        throw new Exception("Cannot find any host with client installed which is not current server");
                    }
                }
                catch (Exception ex)
                {
                    Report("Enforce Hardware Inventory failed: " + ex.Message);
                }

                Report("Verifying new WMI classes has been created properly (Might take up to 10 minutes)...");
                // The assignment records the outcome for the Is2007 check below; a false result
                // only leads to a colleval.log check rather than stopping the install.
                if (!(isClassCreationSucceded = VerifyWMIClassesCreation()))
                {
                    Report("Could not verify WMI classes creation. Will check for errors in colleval.log... ");
                }

            }

            // The log check runs only on Is2007 sites whose class check did not succeed, and its
            // failure is reported and ignored.
            if (_SCCMProps.Is2007 && !isClassCreationSucceded)
            {
                Report("Verify no colleval.log errors after creating collections...");

                try
                {
                    VerifyCollEval(latest);
                }
                catch (Exception ex)
                {
                    Report("Creating collection query failed: " + ex.Message);
                }
            }

            Report("Removing Temporary SCCM objects to create...");

            // The temporary collection is deleted by name before Execute runs, whether or not the
            // bootstrap succeeded; every collection with a matching name goes.
            DeleteCollections(SCCMCommandImpl.TemporaryCollection.GetCollectionNames());

            Execute();
        }




        /// <summary>
        /// Runs the same Execute pass as Install without the bootstrap; what gets removed or added
        /// depends only on the feature flags.
        /// </summary>
        public void Uninstall()
        {
            // Uninstall activity continues with a an unmodified flow
            Execute();
        }


        //----------------------------------------------------------------------
        // Add new SCCM object
        //----------------------------------------------------------------------
        public void AddCommand(SCCMCommand command, FeatureProperties feature)
        {
            try
            {
                Report(string.Format("Adding \"{0}\" SCCM objects...", command.TaskSequence.Name));

                // 1. add package if possible
                if (string.IsNullOrEmpty(command.Package.Display.DataID))
                {
                    // A package ID already on the command is used as is, without checking or
                    // creating; otherwise an existing package with the same name is reused before
                    // a new one is made.
                    if (!IsPackageExist(command.Package.Display.Data.Name))
                    {
                        // The version recorded is the executing assembly's version, so packages
                        // created by different builds carry different versions.
                        command.Package.Display.DataID = CreatePackage(
                           command.Package.Display.Data.Name,
                           Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                           "English",
                           command.Package.Display.Data.FullDescription,
                           2,
                           command.Package.FolderPath);
                    }
                    else
                    {
                        // GetQueryEnumeration returns partial objects keyed by PackageID; the
                        // first one whose name is exactly equal supplies the ID, and First throws
                        // if none matches.
                        command.Package.Display.DataID = GetQueryEnumeration("SMS_Package", "PackageID", "Name")
                                                            .Where(x => x.Value["Name"].StringValue.Equals(command.Package.Display.Data.Name))
                                                            .Select(x => x.Key).First();
                    }
                }

                // 2. add task sequence (program) if possible
                if (!IsTaskSequencePackageExist(command.TaskSequence.Name))
                {
                    // An existing task sequence with this name is kept as it is, so a changed
                    // command line takes effect only after RemoveCommand has deleted the old one.
                    CreateTaskSequence(command, feature);
                }


                // 3. Add collections if possible
                CreateCollections("SMS00001", command, true, feature.ToUpgrade);



                // 4. add advertisement if possible

                // First calculate what collections to advertise on
                // This will hold task collections ID
                List<string> runningCollections = new List<string>();


                // Application install commands advertise only to SMS00001; every other command
                // advertises to collections looked up by display name among all SMS_Collection
                // instances.
                if (command.Solution == ACISolutions.Application && command.CommandType == ACICommand.Install)
                {
                    runningCollections.Add("SMS00001");
                }
                else
                {
                    // This will hold the collection ids as keys and values as SMS_Collection objects
                    Dictionary<string, IResultObject> Collections = GetQueryEnumeration("SMS_Collection", "CollectionID", "Name");

                    // Fall back to the command's own collections
                    if (command.Advertisement.CollectionsToRunOn == null || !command.Advertisement.CollectionsToRunOn.Any())
                    {

                        // The fallback writes command.Collections into the advertisement, so it
                        // stays on the command object for later calls.
                        command.Advertisement.CollectionsToRunOn = command.Collections;
                    }


                    foreach (Collection coll in command.Advertisement.CollectionsToRunOn)
                    {
                        // A name can yield several IDs when several collections share it, and a
                        // name with no collection yields none; an empty runningCollections makes
                        // CreateAdvertisement create nothing. The advertisement's package is the
                        // task sequence's PackageID, found by exact name.
                        runningCollections.AddRange(Collections.Where(x => x.Value["Name"].StringValue.Equals(coll.Display.Name)).Select(x => x.Key));
                    }

                }


                // Create Advertisement if not exist
                if (command.Advertisement.Display != null && !IsAdvertisementExist(command.Advertisement.Display.Name))
                {

                    // Get all known program IDs (task sequence pkg ids are program IDs)
                    Dictionary<string, IResultObject> programIds = (GetQueryEnumeration("SMS_TaskSequencePackage", "PackageID", "Name"));

                    // Try to find which PackageID of TaskSequence we created
                    string existingProgramId = programIds.Where(x => x.Value.PropertyList["Name"].Equals(command.TaskSequence.Name)).First().Value.PropertyList["PackageID"];

                    // 5. add advertisement
                    CreateAdvertisement(runningCollections, existingProgramId, command.Advertisement, command.CommandType == ACICommand.Maintanance);
                }
            }
            catch (Exception ex)
            {
                // Errors from any step are reported with the task sequence name and rethrown,
                // ending the Execute pass; objects made by earlier steps stay on the server.
                Report(string.Format("Failed adding \"{0}\" command ({1}).", command.TaskSequence.Name, ex.Message));
                throw;
            }
        }



        //----------------------------------------------------------------------
        // Remove an existing SCCM Object from the server
        //----------------------------------------------------------------------
        public void RemoveCommand(SCCMCommand command, bool updateFlow)
        {
            try
            {
                Report(string.Format("Removing \"{0}\" SCCM objects...", command.TaskSequence.Name));

                // Deletion runs advertisement, package, task sequence, then collections, each
                // checked first so a partly installed command can still be removed.
                if (command.Advertisement.Display != null && IsAdvertisementExist(command.Advertisement.Display.Name))
                {
                    DeleteAdvertisement(command.Advertisement.Display.Name);
                }

                if (IsPackageExist(command.Package.Display.Data.Name))
                {
                    DeletePackage(command.Package.Display.Data.Name);
                }

                if (IsTaskSequencePackageExist(command.TaskSequence.Name))
                {
                    DeleteTaskSequence(command.TaskSequence.Name);
                }

                // remove collections, but ONLY if not during update flow
                // during update flow we should add new ver collection prior to removing old col
                if (!updateFlow && IsCollectionsExist(command.GetCollectionNames()))
                {
                    // Command collections are deleted only outside an update flow and only if at
                    // least one of them exists; ToRemoveCollectionNames are deleted next in either
                    // flow.
                    DeleteCollections(command.GetCollectionNames());
                }


                // Remove collections if defined as to remove
                DeleteCollections(command.ToRemoveCollectionNames());

            }
            catch (Exception ex)
            {
                Report(string.Format("Failed removing \"{0}\" command ({1}).", command.TaskSequence.Name, ex.Message));
                throw;
            }

        }



        //----------------------------------------------------------------------
        // Connect to SCCM server
        //----------------------------------------------------------------------
        public WqlConnectionManager Connect()
        {
            // An empty named-values dictionary is passed, so nothing beyond the host is set on the
            // connection.
            SmsNamedValuesDictionary namedValues = new SmsNamedValuesDictionary();
            WqlConnectionManager connection = new WqlConnectionManager(namedValues);


            // Will try to connect to local host as SCS should be installed on the SCCM Server
            string host = System.Net.Dns.GetHostName();

            connection.Connect(host);

            return connection;
        }



        /// <summary>
        /// Commits each collection of newCommand not marked RemoveOnly and returns their
        /// CollectionIDs in order, whether new or reused; afterwards a refresh is requested on
        /// existingParentCollectionID, even when nothing was committed. Any failure propagates and
        /// leaves the collections committed so far in place.
        /// </summary>
        public List<string> CreateCollections(string existingParentCollectionID, SCCMCommand newCommand, bool ownedByThisSite, bool upgrade = false)
        {

            List<String> IDList = new List<String>();
            foreach (Collection newCollection in newCommand.Collections)
            {
                if (!newCollection.RemoveOnly)
                {

                    //---------------------------
                    // Collection lookup
                    //
                    bool foundPrev = false;

                    //------ Task Collection
                    IResultObject SCCMCollection = null;

                    // if we have a collection from previous version - and we are in upgrade mode - use it
                    if (upgrade && !string.IsNullOrEmpty(newCollection.PreviousVerKey))
                    {
                        // In upgrade mode the previous version's collection, looked up by
                        // PreviousVerKey as a collection name, is taken over and renamed below, so
                        // its CollectionID is kept.
                        SCCMCollection = GetCollection(newCollection.PreviousVerKey);
                        foundPrev = (null != SCCMCollection);
                    }

                    // if did not find from newCollection - filter by it's name as was normal path until created this support logic
                    if (!foundPrev)
                    {
                        // Otherwise the collection is matched by its display name, and only when
                        // neither lookup finds one is a new instance created.
                        SCCMCollection = GetCollection(newCollection.Display.Name);
                    }

                    // Create it - if not found
                    if (SCCMCollection == null)
                        SCCMCollection = _Connection.CreateInstance("SMS_Collection");

                    //---------------------------
                    // Task Collection config
                    //
                    SCCMCollection["Name"].StringValue = newCollection.Display.Name;

                    SCCMCollection["Comment"].StringValue = newCollection.Display.FullDescription;

                    SCCMCollection["OwnedByThisSite"].BooleanValue = ownedByThisSite;

                    SCCMCollection["RefreshType"].LongValue = 2/*Incremental update*/;

                    //---------------------------
                    // Task collection refresh config

                    IResultObject recuringScheduleEvery1Day = _Connection.CreateEmbeddedObjectInstance("SMS_ST_RecurInterval");
                    // A single recurring interval of one day becomes the refresh schedule,
                    // replacing any schedule a reused collection had.
                    recuringScheduleEvery1Day["DaySpan"].IntegerValue = 1;

                    SCCMCollection.SetArrayItems("RefreshSchedule", new List<IResultObject>() { recuringScheduleEvery1Day });

                    // Limit to built-in device collection "All Systems" on 2012 SP
                    if (_SCCMProps.Is2012) SCCMCollection["LimitToCollectionID"].StringValue = "SMS00001";


                    //---------------------------
                    // Commit Task collection
                    //

                    SCCMCollection.Put();
                    // Put commits the object and Get reloads it, which fills CollectionID for a
                    // new instance before it is recorded and used below.
                    SCCMCollection.Get();
                    IDList.Add(SCCMCollection["CollectionID"].StringValue);


                    //---------------------------
                    // Root->Task Collection restructure
                    // - ONLY IN 2007
                    if (_SCCMProps.Is2007)
                    {
                        // On Is2007 sites the collection is linked under
                        // existingParentCollectionID through a new SMS_CollectToSubCollect
                        // instance.
                        IResultObject spotCollector = _Connection.CreateInstance("SMS_CollectToSubCollect");
                        spotCollector["parentCollectionID"].StringValue = existingParentCollectionID;
                        spotCollector["subCollectionID"].StringValue = SCCMCollection["CollectionID"].StringValue;
                        spotCollector.Put();
                    }

                    //---------------------------
                    // Collection Criterias
                    //

                    // remove automatically created queries (SCCM 2007)

                    List<IResultObject> existingCollectionRules = SCCMCollection.GetArrayItems("CollectionRules");
                    // All existing membership rules are deleted first, so a reused or renamed
                    // collection ends with exactly the rules from newCollection.Queries.
                    if (existingCollectionRules.Any())
                    {
                        Dictionary<string, object> inParams = new Dictionary<string, object>();
                        inParams.Add("collectionRules", existingCollectionRules);
                        SCCMCollection.ExecuteMethod("DeleteMembershipRules", inParams);
                    }



                    if (newCollection.Queries != null)
                    {
                        foreach (Query criteria in newCollection.Queries)
                        {
                            try
                            {
                                // Criteria lookup
                                IResultObject query = GetQuery(criteria.Description, true);

                                // The rule lookup matches RuleName by substring against
                                // criteria.Description; a match is reused and overwritten,
                                // otherwise a new SMS_CollectionRuleQuery is made. The rule is
                                // passed to AddMembershipRule rather than committed on its own.
                                if (query == null)
                                {
                                    query = _Connection.CreateInstance("SMS_CollectionRuleQuery");
                                }

                                //---------------------------
                                // Criteria config
                                //
                                query["QueryExpression"].StringValue = criteria.Rule;
                                query["RuleName"].StringValue = criteria.FullDescription;


                                //---------------------------
                                // Bind them together
                                Dictionary<string, object> inParams = new Dictionary<string, object>();
                                inParams.Add("collectionRule", query);
                                SCCMCollection.ExecuteMethod("AddMembershipRule", inParams);

                            }   // End of try
                            catch (Exception ex)
                            {
                                // A failing rule is reported with its query and collection and
                                // rethrown, leaving the collection committed with the rules added
                                // so far.
                                Report(string.Format("Error adding membership rule query: {0}, Collection: {1}. ({2})", criteria.Rule, newCollection.Display.Name, ex.Message));
                                throw;
                            }   // End of catch
                        }   // End of new collection criterias loop
                    }
                }



            }   // End of new collections loop






            //---------------------------
            // Request a refresh of the parent collection
            IResultObject parentCollection = _Connection.GetInstance("SMS_Collection.CollectionID='" + EscapeWqlString(existingParentCollectionID) + "'");

            Dictionary<string, object> inParam = new Dictionary<string, object>() { { "IncludeSubCollections", false } };

            // The parent is fetched by key path, such as SMS_Collection.CollectionID='SMS00001',
            // and refreshed without its sub-collections.
            parentCollection.ExecuteMethod("RequestRefresh", inParam);


            return IDList;

        } // End of CreateCollections method



        // Close to what default settings of wizards creates
        private List<IResultObject> GetMandatoryAssignment()
        {
            // Minimal settings
            var mandatory = _Connection.CreateEmbeddedObjectInstance("SMS_ST_NonRecurring");

            // The start time is local time in the CIM DATETIME layout: 14 digits yyyyMMddHHmmss, a
            // six-digit fraction of zeros, then a sign and *** so no UTC offset is stated; IsGMT
            // false keeps it local.
            string dtNow = DateTime.Now.ToString("yyyyMMddHHmmss");
            // Some padding is needed
            string effectiveDateTime = dtNow + ".000000+***";

            // All durations are zero, so this non-recurring schedule is a single start at the
            // moment the advertisement is created.
            mandatory["DayDuration"].IntegerValue = 0;
            mandatory["HourDuration"].IntegerValue = 0;
            mandatory["MinuteDuration"].IntegerValue = 0;
            mandatory["IsGMT"].BooleanValue = false;
            mandatory["StartTime"].StringValue = effectiveDateTime;

            return new List<IResultObject>() { mandatory };
        }


        /// <summary>
        /// Used for maintenance advertisements: one recurring interval with a DaySpan of 1, that is
        /// every day, with no start time set here.
        /// </summary>
        private List<IResultObject> GetRecurrance()
        {
            // Minimal settings
            var recur = _Connection.CreateEmbeddedObjectInstance("SMS_ST_RecurInterval");
            recur["DaySpan"].IntegerValue = 1;

            return new List<IResultObject>() { recur };
        }


        /// <summary>
        /// Creates one advertisement per collection ID, all with the same name, package, program
        /// and settings, and returns their new IDs in the same order; an empty list creates
        /// nothing.
        /// </summary>
        public List<string> CreateAdvertisement(List<string> existingCollectionID, string existingPackageID, Advertisement newAdvertisement, bool isMaintenance)
        {
            List<string> IDList = new List<string>();

            // Create each Advertisement for the received collection IDs
            foreach (string id in existingCollectionID)
            {
                IResultObject advertisement = _Connection.CreateInstance("SMS_Advertisement");

                advertisement["CollectionID"].StringValue = id;
                advertisement["PackageID"].StringValue = existingPackageID;
                advertisement["ProgramName"].StringValue = newAdvertisement.ExistingProgramName;
                advertisement["AdvertisementName"].StringValue = newAdvertisement.Display.Name;
                advertisement["Comment"].StringValue = newAdvertisement.Display.FullDescription;
                // The flag enum is stored as its underlying integer; Priority and
                // RemoteClientFlags are fixed values.
                advertisement["AdvertFlags"].IntegerValue = (int)newAdvertisement.Flags;
                advertisement["PresentTime"].DateTimeValue = DateTime.Now;
                advertisement["PresentTimeEnabled"].BooleanValue = true;
                advertisement["SourceSite"].StringValue = _SCCMProps.SiteCode;
                advertisement["Priority"].IntegerValue = 1;
                advertisement["RemoteClientFlags"].IntegerValue = 2336;
                advertisement["AssignedScheduleEnabled"].BooleanValue = true;

                // Schedule calculation

                List<IResultObject> scheduling = isMaintenance ? GetRecurrance() : GetMandatoryAssignment();

                // A maintenance advertisement gets the daily recurring schedule; any other gets a
                // one-off start at the current time.
                advertisement.SetArrayItems("AssignedSchedule", scheduling);

                // Commit Advertisement and get its unique id
                advertisement.Put();
                // Get after Put reloads the instance so the server-assigned AdvertisementID can be
                // read.
                advertisement.Get();
                IDList.Add(advertisement["AdvertisementID"].StringValue);
            }

            return IDList;
        }



        /// <summary>
        /// Builds a task sequence with one run-command-line step bound to the command's package and
        /// commits it through CreateTaskSequencePackage; command.Package.Display.DataID must
        /// already be set, which AddCommand does before calling it.
        /// </summary>
        public void CreateTaskSequence(SCCMCommand command, FeatureProperties feature)
        {
            IResultObject automation = _Connection.CreateInstance("SMS_TaskSequence");

            // The command line is BatchFilePath followed directly by the argument string with no
            // separator added; success codes are joined with single spaces, so codes 0 and 3010
            // become 0 3010.
            IResultObject runCmd = _Connection.CreateEmbeddedObjectInstance("SMS_TaskSequence_RunCommandLineAction");

            // Binding task sequence to an existing device packag id
            runCmd["packageId"].StringValue = command.Package.Display.DataID;

            // batch file to execute with arguments
            runCmd["CommandLine"].StringValue = command.BatchFilePath + command.BatchFileArgsCreator(feature, _SCSProperties, _SCCMProps);

            // custom success codes for this task
            runCmd["SuccessCodes"].StringValue = String.Join(" ", command.TSSuccessCodes.Select(x => x.ToString()).ToArray());


            // Metadata
            runCmd["Name"].StringValue = command.TaskSequence.Name;
            runCmd["Description"].StringValue = command.TaskSequence.FullDescription;
            runCmd["Enabled"].BooleanValue = true;
            runCmd["ContinueOnError"].BooleanValue = false;

            // Commit command step to start the entire TS 
            // - push command to commit list
            List<IResultObject> commitList = automation.GetArrayItems("Steps");
            // A new SMS_TaskSequence can return no Steps array, so an empty list is substituted
            // before the step is appended.
            if (commitList == null)
            {
                commitList = new List<IResultObject>();
            }
            commitList.Add(runCmd);

            automation.SetArrayItems("Steps", commitList);

            // Create the SCCM TaskSequence object in DB, and the WMI task sequence object 
            CreateTaskSequencePackage(automation, command.TaskSequence.Name, command.TaskSequence.FullDescription);

        }


        /// <summary>
        /// Commits the sequence by calling the static SetSequence method on the
        /// SMS_TaskSequencePackage class with both objects; the package instance itself is not Put
        /// here, and ProgramFlags is a fixed value.
        /// </summary>
        private IResultObject CreateTaskSequencePackage(IResultObject taskSequence, string taskName, string taskDescription)
        {
            try
            {
                Dictionary<string, object> inParams = new Dictionary<string, object>();

                IResultObject program = _Connection.CreateInstance("SMS_TaskSequencePackage");
                program["Name"].StringValue = taskName;
                program["Description"].StringValue = taskDescription;

                program["ProgramFlags"].IntegerValue = 152089616;

                inParams.Add("TaskSequence", taskSequence);
                inParams.Add("TaskSequencePackage", program);

                _Connection.ExecuteMethod("SMS_TaskSequencePackage", "SetSequence", inParams);

                Report("Created Task Sequence Package: " + taskName);

                // The returned object is the local instance; AddCommand ignores it and later finds
                // the package ID by name.
                return program;
            }
            catch (SmsException ex)
            {
                Report("Failed to create Task Sequence Package: " + ex.Message);
                throw;
            }
        }




        /// <summary>
        /// Creates the package, reads back its server-assigned PackageID through Put and Get, then
        /// assigns it to each distribution point; the manufacturer is fixed and the other fields
        /// come from the arguments.
        /// </summary>
        public string CreatePackage(string packageName, string packageVersion, string packageLanguage, string packageDescription,
           int packageSourceFlag, string packageSourcePath)
        {
            IResultObject package = _Connection.CreateInstance("SMS_Package");
            package["Name"].StringValue = packageName;
            package["Version"].StringValue = packageVersion;
            package["Language"].StringValue = packageLanguage;
            package["Manufacturer"].StringValue = "Intel";
            package["Description"].StringValue = packageDescription;


            // Real DB storage location/mask
            package["PkgSourceFlag"].IntegerValue = packageSourceFlag;
            package["PkgSourcePath"].StringValue = packageSourcePath;

            // Commit and assign package id
            package.Put();
            package.Get();

            string packageID = package["PackageID"].StringValue;

            // do what UI also does
            AssignPackageToDistributionPoint(packageID);

            // If distribution point assignment throws, the exception reaches the caller after the
            // package is already committed.
            return packageID;
        }



        /// <summary>
        /// Creates a dashboard or updates the first existing one with the same name; a dashboard
        /// with null Display or ReportIDs, or an empty name, is ignored.
        /// </summary>
        public void CreateDashBoard(DashBoard dashboard)
        {
            if (dashboard == null || dashboard.Display == null || dashboard.ReportIDs == null || string.IsNullOrEmpty(dashboard.Display.Name)) return;



            // Verify dashboard is new or add to existing one
            IResultObject qResult = _Connection.QueryProcessor.ExecuteQuery(String.Format("select * from SMS_ReportDashboard where Name='{0}'", EscapeWqlString(dashboard.Display.Name)));

            // reportsID is the caller's own list, so the stored IDs are appended to
            // dashboard.ReportIDs itself; with new IDs 5 and 6 and stored IDs 6 and 7 the list
            // becomes 5, 6, 6, 7.
            List<int> reportsID = dashboard.ReportIDs;


            IResultObject existing = null;
            foreach (IResultObject wmiInstanceResult in qResult)
            {
                existing = wmiInstanceResult;
                reportsID.AddRange(wmiInstanceResult["ReportIDs"].IntegerArrayValue);
                break;
            }


            // Create new if not found
            if (existing == null) existing = _Connection.CreateInstance("SMS_ReportDashboard");



            // Set wmi properties
            existing["Name"].StringValue = dashboard.Display.Name;
            existing["Comment"].StringValue = dashboard.Display.FullDescription;
            existing["ColumnCount"].IntegerValue = dashboard.ColumnCount;
            existing["RowVerticalLimit"].IntegerValue = dashboard.RowVerticalLimit;
            existing["ReportIDs"].IntegerArrayValue = reportsID.ToArray();



            // Commit created dashboard
            existing.Put();
        }
        /// <summary>
        /// Creates one SMS_Report per collection query of the command, skipping the ALL_MACHINES
        /// and ALL_MS_SYSTEMS base queries and any report whose name already exists, and returns
        /// the new ReportIDs; with reporting disabled or a null command it returns an empty list.
        /// </summary>
        public List<int> CreateReport(SCCMCommand command)
        {
            List<int> Reports = new List<int>();

            if (command == null || !_ReportingServicePoint)
                return Reports;


            // Enumerate all collections defined for a command
            foreach (Collection collection in command.Collections)
            {
                if (collection != null)
                {
                    // These collections can have losts of queries and conditions, which build the query syntax, and need to be reflected in reports
                    foreach (Query query in collection.Queries)
                    {
                        // Per-query failures are reported and skipped so the remaining queries
                        // still run; a failure inside IsReportExist also clears
                        // _ReportingServicePoint, after which that check returns false.
                        try
                        {
                            // Bypass adding reports for all queries in prerequisite collection, or exist queries
                            if (string.Equals(query.Description, SCCMCommandImpl.ALL_MACHINES.Description, StringComparison.InvariantCultureIgnoreCase)
                                || string.Equals(query.Description, SCCMCommandImpl.ALL_MS_SYSTEMS.Description, StringComparison.InvariantCultureIgnoreCase)
                                || IsReportExist(query.FullDescription))
                                continue;



                            IResultObject qResult = _Connection.CreateInstance("SMS_Report");

                            Report(string.Format("Adding Report: {0}", query.FullDescription));

                            //---------------------------
                            // Report Config
                            //
                            qResult["Category"].StringValue = command.TaskSequence.Name;
                            // Category groups reports by task sequence name, the comment names the
                            // collection, and the report name is the query's full description,
                            // which IsReportExist matches exactly.
                            qResult["Comment"].StringValue = collection.Display.Name;
                            qResult["Name"].StringValue = query.FullDescription;
                            qResult["UnicodeData"].BooleanValue = true;

                            // Older versions of SCCM does not have a SQLQuery property
                            try
                            {
                                qResult["SQLQuery"].StringValue = query.Rule;
                                qResult.Put();
                            }
                            catch (Exception)
                            {
                                // If the first Put throws, the same object is retried once with
                                // .Exists replaced by .Exist in the rule; a second failure goes to
                                // the outer catch.
                                qResult["SQLQuery"].StringValue = query.Rule.Replace(".Exists", ".Exist");
                                qResult.Put();
                            }

                            // Get reloads the committed report so its ReportID can be read.
                            qResult.Get();
                            Reports.Add(qResult["ReportID"].IntegerValue);








                        }   // End of try
                        catch (Exception ex)
                        {
                            Report(string.Format("Failed adding report \"{1}\", please create it manually after resolving the issue. (Error: {0})", ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : string.Empty), query.FullDescription));
                        }   // End of catch
                    }   // End of command -> collection query reports addition loop
                }   // End of command -> collection not null scope
            }   // End of command -> collections loop

            return Reports;
        }


        //-----------------------------------------------------------
        // Gets all created reports for a given task sequence command
        //-----------------------------------------------------------

        public List<int> GetReportIDs(SCCMCommand command)
        {
            // Skips the same two base queries as CreateReport, but matches each query with LIKE on
            // its short Description, so every report whose name contains it is included and
            // overlapping descriptions can add an ID twice.
            List<int> Reports = new List<int>();

            if (command == null || !_ReportingServicePoint)
                return Reports;


            // Enumerate all collections defined for a command
            foreach (Collection collection in command.Collections)
            {
                if (collection != null)
                {
                    foreach (Query query in collection.Queries)
                    {

                        try
                        {
                            if (string.Equals(query.Description, SCCMCommandImpl.ALL_MACHINES.Description, StringComparison.InvariantCultureIgnoreCase) ||
                                string.Equals(query.Description, SCCMCommandImpl.ALL_MS_SYSTEMS.Description, StringComparison.InvariantCultureIgnoreCase))
                                continue;

                            // Find all tasks which have the full description the same to query description
                            string sccmTasksQuery = string.Format("select ReportID from SMS_Report where Name LIKE '%{0}%'", EscapeWqlString(query.Description));

                            // Querry SCCM
                            IResultObject queryResults = _Connection.QueryProcessor.ExecuteQuery(sccmTasksQuery);

                            // Each matching report adds its ID; a failing query is reported and
                            // the remaining queries still run.
                            foreach (IResultObject ido in queryResults)
                            {
                                Reports.Add(ido["ReportID"].IntegerValue);
                            }
                        }
                        catch (Exception ex)
                        {
                            Report(string.Format("Failed finding report ID for \"{1}\", please delete it manually after resolving the issue. (Error: {0})", ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : string.Empty), query.FullDescription));
                        }
                    }
                }
            }

            return Reports;
        }

        /// <summary>
        /// Returns the DashboardID of the first dashboard with exactly this name, or -1 when none
        /// is found, reporting is disabled, Display is null, or the query throws.
        /// </summary>
        public int GetDashboardID(DashBoard dashboard)
        {
            int dashboardId = -1;

            if (dashboard == null || !_ReportingServicePoint || dashboard.Display == null)
            {
                return dashboardId;
            }


            try
            {
                // Find all wmi instances for the dashboard
                string sccmTasksQuery = string.Format("select * from SMS_ReportDashboard where Name='{0}'", EscapeWqlString(dashboard.Display.Name));

                // Querry SCCM for the dashboard
                IResultObject queryResults = _Connection.QueryProcessor.ExecuteQuery(sccmTasksQuery);

                foreach (IResultObject ido in queryResults)
                {
                    dashboardId = ido["DashboardID"].IntegerValue;
                    break;
                }

            }
            catch (Exception ex)
            {
                Report(string.Format("Failed finding Dashboard ID for \"{1}\", please delete it manually after resolving the issue. (Error: {0})", ex.Message + (ex.InnerException != null ? " " + ex.InnerException.Message : string.Empty), dashboard.Display.Name));
            }


            return dashboardId;
        }


        /// <summary>        
        /// Assign the package to Distribution point
        /// </summary>
        /// <param name="existingPackageID"></param>
        public void AssignPackageToDistributionPoint(string existingPackageID)
        {
            // Creates one SMS_DistributionPoint assignment per server holding the distribution
            // point role, copying its NALPath and SiteCode; with no such server the package is
            // assigned nowhere and no error is raised.
            try
            {
                // NAL Share and site code retrieval query
                IResultObject qResult = _Connection.QueryProcessor.ExecuteQuery(
                    "SELECT * FROM SMS_SystemResourceList WHERE RoleName='SMS Distribution Point'");
                foreach (IResultObject wmiInstanceResult in qResult)
                {
                    IResultObject package = _Connection.CreateInstance("SMS_DistributionPoint");
                    package["PackageID"].StringValue = existingPackageID;
                    package["ServerNALPath"].StringValue = wmiInstanceResult["NALPath"].StringValue;
                    package["SiteCode"].StringValue = wmiInstanceResult["SiteCode"].StringValue;
                    package.Put();
                }
            }
            catch (SmsException ex1)
            {
                // Only SmsException is caught, reported and rethrown; other exceptions pass
                // through unreported.
                Report("Failed to create Package. Error: " + ex1.Message);
                throw;
            }
        }




        //----------------------------------------------------------------------
        // SCCM Object Verification
        //----------------------------------------------------------------------

        public bool IsPackageExist(string pPackageName)
        {
            // Exact name match after escaping; a query failure reads as not found because
            // RunExistanceQuery swallows it.
            return RunExistanceQuery(
                String.Format("select * from SMS_Package where Name='{0}'", EscapeWqlString(pPackageName)));
        }


        public bool IsTaskSequencePackageExist(string pTaskSequenceName)
        {
            return RunExistanceQuery(String.Format(_SCCMTaskSequenceQuery, EscapeWqlString(pTaskSequenceName)));
        }


        public bool IsCollectionExist(string pCollection)
        {
            // True when GetCollection finds a collection with exactly this name.
            return null != GetCollection(pCollection);
        }

        // NOTE: can NOT search queries with full description (like "xyz Does Not Exist ..."), you'll always get false result for that 
        // - WMI failure - must strip all from start :Does xyz to match correctly !
        public bool IsQueryExist(string pRule, bool substring = false)
        {
            return null != GetQuery(pRule, substring);
        }


        public bool IsCollectionsExist(List<string> pCollections)
        {
            // True if at least one named collection exists and false for an empty list; a null
            // list throws.
            return pCollections.Any(x => IsCollectionExist(x));
        }


        public bool IsAdvertisementExist(string pAdvertisement)
        {
            return RunExistanceQuery(
            String.Format("select * from SMS_Advertisement where AdvertisementName='{0}'", EscapeWqlString(pAdvertisement)));
        }


        /// <summary>
        /// Returns false without querying once _ReportingServicePoint is cleared; if an exception
        /// reaches the catch, the flag is cleared for the rest of this object's life, which also
        /// makes CreateReport, GetReportIDs and DeleteReports return early.
        /// </summary>
        public bool IsReportExist(string pReport)
        {
            try
            {
                return (_ReportingServicePoint && RunExistanceQuery(String.Format("select * from SMS_Report where Name='{0}'", EscapeWqlString(pReport))));
            }
            catch (Exception ex1)
            {
                Report(string.Format("Failed finding if \"{1}\" report exist, please check if WMI class SMS_Report exist. (Error: {0})", ex1.Message + (ex1.InnerException != null ? " " + ex1.InnerException.Message : string.Empty), pReport));
                _ReportingServicePoint = false;
            }

            return false;
        }


        /// <summary>
        /// Same pattern as IsReportExist and the same flag, so a dashboard failure also switches
        /// report handling off.
        /// </summary>
        public bool IsDashboardExist(string pDashboard)
        {
            try
            {
                return (_ReportingServicePoint && RunExistanceQuery(String.Format("select * from SMS_ReportDashboard where Name='{0}'", EscapeWqlString(pDashboard))));
            }
            catch (Exception ex1)
            {
                Report(string.Format("Failed finding if \"{1}\" dashboard exist, please check if WMI class SMS_ReportDashboard exist. (Error: {0})", ex1.Message + (ex1.InnerException != null ? " " + ex1.InnerException.Message : string.Empty), pDashboard));
                _ReportingServicePoint = false;
            }

            return false;
        }


        /// <summary>
        /// Runs the query and stops at the first result, passing it out in obj; no result or any
        /// exception gives false with obj null, so a failed query cannot be told apart from an
        /// empty one.
        /// </summary>
        private bool RunExistanceQuery(string pQuery, out IResultObject obj)
        {
            int count = 0;
            obj = null;

            try
            {
                IResultObject queryResults = _Connection.QueryProcessor.ExecuteQuery(pQuery);

                foreach (var result in queryResults)
                {
                    count++;
                    if (count > 0)
                    {
                        obj = (IResultObject)result;
                        break;
                    }
                }
            }
            catch (Exception)
            {
            }


            return count > 0;
        }

        private bool RunExistanceQuery(string pQuery)
        {
            // Existence check for callers that do not need the object itself.
            IResultObject dummy;
            return RunExistanceQuery(pQuery, out dummy);
        }

        /// <summary>
        /// Returns the first SMS_Collection with exactly this name, or null; with several
        /// collections of the same name, the one returned first is used.
        /// </summary>
        public IResultObject GetCollection(string collectionName)
        {
            string pQuery = string.Format(_SCCMCollectionGetQuery, EscapeWqlString(collectionName));

            IResultObject obj = null;

            RunExistanceQuery(pQuery, out obj);

            return obj;
        }


        /// <param name="queryName">Collection Rule (criteria) name. will get indirectly through rule query which the criteria has</param>
        /// <param name="substring">When false, will match Name EXACTLY ( = ), for TRUE, will do a LIKE.</param>
        public IResultObject GetQuery(string queryName, bool substring = false)
        {
            // NOTE: must use Name without full description prefix
            string pQuery = substring ? string.Format("select * from SMS_CollectionRuleQuery where RuleName LIKE '%{0}%'", EscapeWqlString(queryName)) : string.Format("select * from SMS_CollectionRuleQuery where RuleName='{0}'", EscapeWqlString(queryName));

            // With substring true the name is wrapped in % wildcards for LIKE; only backslash and
            // quote are escaped, so % or _ in the name still act as LIKE wildcards. The first
            // matching rule is returned, or null.
            IResultObject obj = null;

            RunExistanceQuery(pQuery, out obj);

            return obj;
        }


        //----------------------------------------------------------------------
        // Escapes a value placed inside a quoted WQL string literal
        //----------------------------------------------------------------------
        private static string EscapeWqlString(string value)
        {
            // Backslashes are doubled before quotes are escaped, because the reverse order would
            // double the backslash just added to each quote: a'b\c becomes a\'b\\c. Null passes
            // through unchanged.
            return value == null ? value : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }


        private void DeleteWQL(string className, string primaryKey, string nameToDelete)
        {
            // Any class whose lowercased name contains advertisement is matched on
            // AdvertisementName; all others use Name.
            var nameColumn = className.ToLower().Contains("advertisement") ? "AdvertisementName" : "Name";

            DeleteWQL(className, primaryKey, nameToDelete, nameColumn);
        }

        /// <summary>
        /// Deletes every instance whose nameColumn value equals nameToDelete ignoring case, not
        /// just the first; each is re-fetched by a key path such as SMS_Package.PackageID='X' and
        /// then deleted, and no match deletes nothing.
        /// </summary>
        private void DeleteWQL(string className, string primaryKey, string nameToDelete, string nameColumn)
        {
            Dictionary<string, IResultObject> all = GetQueryEnumeration(className, primaryKey, nameColumn);

            foreach (KeyValuePair<string, IResultObject> pair in all)
            {
                if (pair.Value[nameColumn].StringValue.ToLower(CultureInfo.InvariantCulture).Equals(nameToDelete.ToLower()))
                {
                    string key = pair.Value[primaryKey].StringValue;
                    IResultObject toDelete = _Connection.GetInstance(String.Format("{0}.{1}='{2}'", className, primaryKey, EscapeWqlString(key)));

                    toDelete.Delete();
                }
            }
        }

        private Dictionary<string, IResultObject> GetQueryEnumeration(string className, string primaryKey, string nameColumn)
        {
            Dictionary<string, IResultObject> all = new Dictionary<string, IResultObject>();
            // Only the key and name columns are selected, so each returned object carries just
            // those two properties.
            string query = String.Format("SELECT {0}, {1} FROM {2}", primaryKey, nameColumn, className);

            IResultObject queryResults = _Connection.QueryProcessor.ExecuteQuery(query);

            foreach (IResultObject ido in queryResults)
            {
                string keyValue = ido[primaryKey].StringValue;

                // Rows with a null or empty key are skipped; the rest are keyed by their primary
                // key value.
                if (!String.IsNullOrEmpty(keyValue))
                {
                    all.Add(keyValue, ido);
                }
            }

            return all;
        }

        public void DeleteCollections(List<string> collections)
        {
            // A null list is ignored; each name goes through DeleteCollection, which removes every
            // collection of that name.
            if (collections != null)
            {
                foreach (string collection in collections)
                {
                    DeleteCollection(collection);
                }
            }
        }

        public void DeleteReports(List<int> reportsID)
        {
            // Nothing is deleted once reporting is disabled or when the list is null.
            if (!_ReportingServicePoint || reportsID == null)
                return;

            foreach (int id in reportsID)
            {
                DeleteReport(id);
            }
        }

        public void DeleteReport(int reportID)
        {
            // The ID is passed as the match value and ReportID as the column, so the match is on
            // the ID itself rather than a name; DeleteDashboard works the same way.
            DeleteWQL("SMS_Report", "ReportID", reportID.ToString(), "ReportID");
        }

        public void DeleteDashboard(int dashboardID)
        {
            DeleteWQL("SMS_ReportDashboard", "DashboardID", dashboardID.ToString(), "DashboardID");
        }

        public void DeleteCollection(string pCollectionName)
        {
            DeleteWQL("SMS_Collection", "CollectionID", pCollectionName);
        }

        public void DeletePackage(string pPackageName)
        {
            DeleteWQL("SMS_Package", "PackageID", pPackageName);
        }

        public void DeleteAdvertisement(string pAdvertisementName)
        {
            // Advertisements are matched on AdvertisementName, which DeleteWQL picks from the
            // class name.
            DeleteWQL("SMS_Advertisement", "AdvertisementID", pAdvertisementName);
        }

        public void DeleteTaskSequence(string pTaskSequenceName)
        {
            // Unlike DeleteWQL, names are compared case-sensitively and the partial objects from
            // the enumeration are deleted directly, without re-fetching by key.
            Dictionary<string, IResultObject> all = GetQueryEnumeration("SMS_TaskSequencePackage", "PackageID", "Name");
            var keysToDelete = all.Where(x => x.Value["Name"].StringValue.Equals(pTaskSequenceName));

            foreach (KeyValuePair<string, IResultObject> pair in keysToDelete)
            {
                pair.Value.Delete();
            }
        }


        public void AddMachineEntry(string pAdminPassword)
        {
            Dictionary<string, object> inParams = new Dictionary<string, object>();

            IResultObject test = _Connection.GetClassObject("SMS_Site");
            inParams["AdminPassword"] = pAdminPassword;


            _Connection.CreateEmbeddedObjectInstance("ImportMachineEntry");
        }

        #endregion
    }
}
