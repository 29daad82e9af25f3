using System;
using Intel.SCS.WizardUX.ViewModel;
using System.Windows;
using System.Windows.Interop;
using System.IO;
using System.Reflection;

namespace Intel.SCS.WizardUX.View
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        static MainWindow()
        {
            UseEmbeddedAssemblies();
        }

        private static void UseEmbeddedAssemblies()
        {
            AppDomain.CurrentDomain.AssemblyResolve +=
            delegate(object sender, ResolveEventArgs pArgs)
            {
                String assemblyFileName = pArgs.Name.Split(',')[0] + ".dll";
                using System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(String.Format("Intel.SCS.WizardUX.Resources.{0}", assemblyFileName));
                if (stream == null)
                {
                    return null;
                }
                byte[] data = new byte[stream.Length];
                stream.Read(data, 0, (int)stream.Length);
                return System.Reflection.Assembly.Load(data);
            };
        }

        public MainWindow(StepsGeneratorBase pGenerator)
        {
            EnsureApplicationResources();
            DataContext = new MainViewModel();
            var mMainVMD = (MainViewModel)DataContext;
            mMainVMD.RequestClose += (x, y) => Close();
            mMainVMD.SetStepsGenerator(pGenerator);
            InitializeComponent();
            
        }

        public void Start()
        {
            ((MainViewModel)this.DataContext).Start();
        }

        public MainWindow(StepsGeneratorBase pGenerator, MainWindowSettings pSettings) : this(pGenerator)
        {
            Height = pSettings.Height;
            Width = pSettings.Width;
        }

        public void EnsureApplicationResources()
        {
            //NOTE: This is required if we want our application to have Resource entries which are distributed
            //      within our MainWindow.xaml file! This will automatically detect our standard style, when we
            //      construct a new application from our Resource entries inside our window.
            //      In case its required to exchange the Style at runtime we would not need this line! But its a nice
            //      convenience which costs basically nothing

            if (Application.Current == null)
            {
                new App();
                Application.Current.MainWindow = this;
            }
        }

        static void CreateApp()
        {
            App lApp = new App();
            lApp.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            lApp.Run();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            ucIntelHeader.MetroChromeButtonVisibility = Visibility.Hidden;
            WindowInteropHelper lWindowInteropHelper = new WindowInteropHelper(this);
            App.hWnd = lWindowInteropHelper.Handle;
            App.Window = this;


            this.Topmost = true;
            this.Topmost = false;
            
        }

        private void Window_Closed(object sender, EventArgs e)
        {

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            var mMainVMD = (MainViewModel)DataContext;
            var closing = mMainVMD.ClosingCommand;
            if (closing.CanExecute(null))
            {
                closing.Execute(null);
            }
            else
            {
                e.Cancel = true;
                mMainVMD.CancelClosingCommand.Execute(null);
            }
        }

        #region Properties
        public class MainWindowSettings
        {
            public int Height { get; set; }
            public int Width { get; set; }
        }
        #endregion
    }
}
