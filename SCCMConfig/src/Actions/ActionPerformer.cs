/*
 * Sets up and runs an SCCM configuration pass. Detect probes the installation, retrying once after
 * two seconds, and rejects anything that is not a 2012 installation. DoWork then runs each worker
 * class found in this assembly, in the order of its ActionOrder attribute, and passes each one the
 * detected SCCM properties and the current SCS properties. Worker progress messages are raised
 * again through ReportActionsProgress. A static resolver loads missing dependencies, first from
 * embedded resources and then from the admin console bin folder. Until Detect has run,
 * SCCMProperties is null and DoWork passes null to the workers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SCCMConfig.DAL;
using SCCMConfig.Domain;
using SCCMConfig.Actions.SCCM_DB_WQL;
using System.IO;
using System.Threading;
using SCCMConfig.Actions.UIXMLExtensions;
using SCSWMI;

namespace SCCMConfig.Actions {
    public class ActionPerformer : IActionPerformer {
        public event EventHandler<ProgressEventArgs> ReportActionsProgress;

        /// <summary>
        /// indicacte whether the current installation of SCCM has broken queires that need to be fixed.
        /// </summary>
        public bool BrokenQueries { get; set; }

        /// <summary>
        /// contains AMT mof version, captured from hardware inventory in WMI
        /// </summary>
        public Version AMTMofVersion { get; set; }

        public Version DiscoveryMofVersion { get; set; }

        /// <summary>
        /// handler for resolving external assemblies from embedded resources or the admin console bin folder
        /// </summary>
        static ActionPerformer() {
            // this handler resolved loading external dependencies.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => {
                // Any failure returns null, which leaves the assembly unresolved, so the runtime
                // reports its original load error.
                try {
                    var name = args.Name.Split(',')[0] + ".dll";
                    // The embedded copy is looked up first, as the resource
                    // "SCCMConfig.Resources.Foo.Bar.dll" in the example above.
                    using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("SCCMConfig.Resources.{0}", name));
                    if (stream != null) {
                        var block = new byte[stream.Length];
                        stream.Read(block, 0, (int)stream.Length);
                        return Assembly.Load(block);
                    }
                    // The installation is probed only on the first fallback and then cached in the
                    // static _Props, apart from any instance's Detect result.
                    if (_Props == null) {
                        var prober = new SCCMProber();
                        _Props = prober.Detect();
                    }
                    string path = Path.Combine(_Props.AdminFolder, "bin");
                    path = Path.Combine(path, name);
                    return Assembly.LoadFrom(path);
                } catch (Exception) { return null; }
            };
        }

        /// <summary>
        /// Static cache shared by every instance; only the assembly resolver fills it.
        /// </summary>
        private static SCCMInstallationProperties _Props;

        /// <summary>
        /// list of workers that are used to perform actions
        /// </summary>
        IEnumerable<IWorker> _workers;

        /// <summary>
        /// Built lazily on first access. Without the final ToList, each enumeration would create
        /// new worker instances, and their progress handlers would not be attached.
        /// </summary>
        IEnumerable<IWorker> Workers {
            get {
                if (_workers == null) {
                    _workers = new List<IWorker>();
                    // Each non-abstract class in this assembly that implements IWorker needs a
                    // public parameterless constructor and an ActionOrderAttribute, because the
                    // ordering step reads Ordinal from the attribute directly.
                    Type typeWorker = typeof(IWorker);

                    //load all workers
                    _workers = Assembly.GetExecutingAssembly().GetTypes()
                        .Where(x => x.IsClass && !x.IsAbstract && typeWorker.IsAssignableFrom(x))
                        .Select(x => Activator.CreateInstance(x))
                        .Cast<IWorker>();

                    //load the workers in the correct order
                    _workers = _workers
                        .OrderBy(x => ((ActionOrderAttribute)Attribute.GetCustomAttribute(
                            x.GetType(),
                            typeof(ActionOrderAttribute
                        ))).Ordinal)
                        .ToList();

                    // Each worker event is re-raised with this performer as sender and the same
                    // report text; when nothing subscribes, the message is dropped.
                    Action<IWorker> eventBinder = x => x.WorkerReportProgress +=
                        (sender, e) => {
                            if (ReportActionsProgress != null)
                                this.ReportActionsProgress(this, new ProgressEventArgs(e.ProgressReport));
                        };
                    foreach (var item in _workers) eventBinder(item);
                }
                return _workers;
            }
        }

        /// <summary>
        /// Starts as a fresh empty instance, so DoWork has SCS properties even if nothing assigns
        /// them.
        /// </summary>
        private SCSProperties _SCSProperties = new SCSProperties();
        public SCSProperties SCSProperties {
            get { return _SCSProperties; }
            set {
                _SCSProperties = value;
            }
        }

        /// <summary>
        /// Assigned only by Detect.
        /// </summary>
        private SCCMInstallationProperties _sccmProperties;
        public SCCMInstallationProperties SCCMProperties {
            get { return _sccmProperties; }
        }

        /// <summary>
        /// executes configuration creation
        /// </summary>
        public bool DoWork() {
            var result = true;
            foreach (var item in Workers) {
                // DoWork is found by name through reflection, so each worker must expose a public
                // DoWork that takes (SCCMInstallationProperties, SCSProperties) and returns bool.
                var mi = item.GetType().GetMethod("DoWork");
                var workerResult = (bool)mi.Invoke(item, new object[] { this.SCCMProperties, this.SCSProperties });
                // Once a worker fails, the result stays false, but the remaining workers still
                // run: results true, false, true give false.
                result = result ? workerResult : false;
            }
            return result;
        }

        /// <summary>
        /// get SCCM detections
        /// </summary>
        public void Detect() {
            SCCMProber prober = new SCCMProber();

            // A second failure is not caught and propagates to the caller.
            try {
                _sccmProperties = prober.Detect();
            }
            catch {
                // first time it fails, so try second time
                Thread.Sleep(2000);
                _sccmProperties = prober.Detect();
            }

            // Checked only after detection succeeds; a non-2012 installation throws with its
            // version in the message.
            if (!IsSCCMVersionSupported())
                throw new Exception("SCCM Version " +_sccmProperties.Version + " is not supported");
        }

        public bool IsSCCMVersionSupported()
        {
            return _sccmProperties.Is2012;
        }
        
        public bool IsACIinstalled()
        {
            var dal = new WMI_SCCM_Server_DAL();
            return dal.IsACIinstalled();
        }

        /// <summary>
        /// AMTMofVersion is overwritten on every call with the version the data layer returns
        /// through the out parameter, whether or not the MOF is imported.
        /// </summary>
        public bool Are2012AMTMOFimportedFromUI()
        {
            Version amtMofVersion;
            var dal = new WMI_SCCM_Server_DAL();
            var isAMTMOFimported = dal.Are2012AMTMOFimportedFromUI(out amtMofVersion);
            AMTMofVersion = amtMofVersion;
            return isAMTMOFimported;
        }

        public bool Are2012SCSDiscoveryMOFimportedFromUI()
        {
            var dal = new WMI_SCCM_Server_DAL();
            return dal.Are2012SCSDiscoveryMOFimportedFromUI();
        }
    }
}
