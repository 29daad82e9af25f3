/*
 * Starts the wizard. Main first hooks assembly resolution so dependencies can load from embedded
 * resources. Continue then writes out a fresh logging config, sets up log4net, refuses to run a
 * second instance and shows the main window modally. The resolve handler and the single-instance
 * check both run before any window is created.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Intel.SCS.ACIWizard.Properties;
using Intel.SCS.ACIWizard.ViewModel;
using Intel.SCS.WizardUX.View;
using Intel.SCSUICommons.Controls;
using log4net;


namespace Intel.SCS.ACIWizard
{
    class Program
    {
        static string _configFileName = "SCCMAddonLog.config";
        [STAThread]
        public static void Main(string[] args)
        {
            UseEmbeddedAssemblies();

            // Continue is a separate method so that the assemblies it uses are requested only
            // after the resolve handler is in place.
            Continue();
        }

        static void Continue()
        {

            string path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            string configFile = Path.Combine(path, _configFileName);
            
            // The config file is deleted and extracted again from the embedded resources on every
            // start. Edits to the file on disk therefore last only until the next launch.
            if (File.Exists(configFile))
                File.Delete(configFile);

            SCCMConfig.DAL.ResourceExtractor.ExtractFile(_configFileName, path, "Intel.SCS.ACIWizard", System.Reflection.Assembly.GetExecutingAssembly());
            
            // ConfigureAndWatch also reloads the logging settings if the file changes while the
            // wizard runs.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(configFile));

            var _Log = LogManager.GetLogger(typeof(Program));

            _Log.Debug("Starting");
            _Log.Info("Starting Log");
            _Log.Info("Version: " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            // Unhandled exceptions are logged here and nothing else is done with them.
            AppDomain.CurrentDomain.UnhandledException += (x, y) => { _Log.Error(y.ExceptionObject); };

            if (IsRunning())
            {
                ShowIsRunningDialog(null);
                return;
            }

            MainWindow window = new MainWindow(new ACIStepsGenerator());
            window.Start();
            try
            {
                window.ShowDialog();
            }
            catch (Exception error)
            {
                SCSUICommons.Controls.MessageBoxView.Error(Intel.SCS.ACIWizard.Properties.Resources.FatalErrorOccured);
                _Log.Error(error);
                System.Environment.Exit(0);
            }

        }

        /// <summary>
        /// Caches assemblies loaded from resources, keyed by file name. It is guarded by toLock
        /// because resolve events may arrive on several threads.
        /// </summary>
        static Dictionary<string, System.Reflection.Assembly> Assemblies = new Dictionary<string ,System.Reflection.Assembly>();
        static object toLock = new object();
        static void UseEmbeddedAssemblies()
        {
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.AssemblyResolve += (x, y) =>
            {
                // For example, "log4net, Version=..., Culture=neutral" becomes "log4net.dll",
                // which is the resource name suffix looked up below.
                string dllname = y.Name.Split(new char[] { ',' })[0] + ".dll";

                lock (toLock)
                    if (Assemblies.ContainsKey(dllname))
                        return Assemblies[dllname];



                using Stream stm = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(
                    string.Format("Intel.SCS.ACIWizard.Resources.{0}", dllname));

                // Returning null leaves the assembly unresolved when there is no embedded copy.
                if (stm == null)
                    return null;

                byte[] data = new byte[stm.Length];
                stm.Read(data, 0, (int)stm.Length);

                // Checked again under the lock because another thread may have loaded the same
                // name while this one read the stream. The first assembly stored is the one every
                // caller gets.
                lock (toLock)
                {
                    if (!Assemblies.ContainsKey(dllname))
                        Assemblies.Add(dllname, Assembly.Load(data));

                    return Assemblies[dllname];
                }
            };
        }

        /// <summary>
        /// Returns true only if another process with the same name, compared case-insensitively, is
        /// found on all six checks 500 ms apart. An instance that exits within about three seconds
        /// therefore does not block startup. With a debugger attached the method always returns
        /// false.
        /// </summary>
        internal static bool IsRunning()
        {
            for (int retries = 0; retries < 6; retries++)
            {
                //duplicate version
                List<Process> duplicateProcesses = Process.GetProcesses().Where((x) => { return x.ProcessName.ToLowerInvariant().Equals(Process.GetCurrentProcess().ProcessName.ToLowerInvariant()); }).ToList();
                if ((duplicateProcesses.Count() <= 1) || (Debugger.IsAttached))
                {
                    return false;
                }

                System.Threading.Thread.Sleep(500);
            }
            return true;
        }
        internal static void ShowIsRunningDialog(string extend)
        {
            // Appends the optional detail in parentheses when it is given, then ends the process
            // with exit code 0.
            Intel.SCSUICommons.Controls.MessageBoxView.Error(Intel.SCS.ACIWizard.Properties.Resources.Program_ShowIsRunningDialog_The_wizard_is_already_running_ + (string.IsNullOrEmpty(extend) ? string.Empty : " (" + extend + ")"));
            System.Environment.Exit(0);
        }

    }
}
