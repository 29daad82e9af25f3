/*
 * Loads referenced assemblies from resources embedded in the executable. The resolver is
 * registered in the static constructor, so it is in place before the first App instance is
 * created.
 */
using Intel.SCS.WizardUX.Model;
using System;
using System.Windows;

namespace Intel.SCS.WizardUX
{
    public partial class App : Application
    {
        static App()
        {
            UseEmbeddedAssemblies();
        }
        public static IntPtr hWnd { get; set; }

        public static Window Window { get; set; }

        public App()
        {
            InitializeComponent();         
        }

        /// <summary>
        /// This part allows to embed assemblies as resources in the executable!
        /// </summary>
        private static void UseEmbeddedAssemblies()
        {
            AppDomain.CurrentDomain.AssemblyResolve += delegate(object sender, ResolveEventArgs args)
            {
                var name = args.Name.Split(',')[0] + ".dll";

                var resourceName = string.Format("Intel.SCS.WizardUX.Resources.{0}", name);

                using var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);

                // Returning null tells the runtime this handler cannot supply the assembly, so
                // normal resolution failure follows.
                if (stream == null)
                {
                    return null;
                }

                byte[] assemblyData = new byte[stream.Length];
                stream.Read(assemblyData, 0, assemblyData.Length);
                return System.Reflection.Assembly.Load(assemblyData);
            };
        }

    }
}
