/*
 * Shows application messages as a modal WPF dialog, a tray balloon tip or, when that fails, a
 * stock WPF message box, and reports the user's choice to an optional callback as true, false or
 * null. The message helpers all reach ShowMsg, which runs ShowMsgInThread on the application's
 * dispatcher and falls back to the stock box if anything throws. While the main window is
 * minimized, a request may be parked in the static currentData; a balloon click reopens it as the
 * dialog and a close replies false. ShowMsgWindow builds the dialog, whose reply is set by class
 * command handlers bound in the static constructor.
 */
namespace Intel.SCSUICommons.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Data;
    using System.Windows.Media.Imaging;
    using System.Runtime.InteropServices;
    using System.Windows.Interop;
    using System.Collections.ObjectModel;
    using Intel.SCSUICommons.Properties;
    using SysIcons = System.Drawing.SystemIcons;
    using System.Windows.Forms;
    using System.Reflection;
    using System.Windows.Media;
    /// <summary>
    /// Interaction logic for MessageBoxView.xaml
    /// </summary>
    public partial class MessageBoxView : Window
    {
        /// <summary>
        /// The type picks the icon in each display path, and the mappings differ: the dialog shows
        /// the Information icon for Confirmation and AbortRetryIgnore, the balloon gets no icon for
        /// FatalError or AbortRetryIgnore, and the fallback box gives Confirmation and
        /// AbortRetryIgnore Yes/No/Cancel buttons.
        /// </summary>
        public enum MessageBoxType { Information, Confirmation, Warning, Error, FatalError, AbortRetryIgnore }

        /// <summary>
        /// Passed as the timeout argument of NotifyIcon.ShowBalloonTip; 30000 ms is 30 seconds.
        /// </summary>
        private const int DefaultBalloonTipTimeout = 30000; // in millisec

        #region Fields

        /// <summary>
        /// Backing store for ButtonDefinitions, created on first read.
        /// </summary>
        private ObservableCollection<MessageBoxButtonDefinition> _buttonDefinitions;

        /// <summary>
        /// The single pending balloon request, shared by all instances; set in ShowMsgInThread and
        /// read and cleared by OnBalloonClicked and OnBalloonClosed, so only one balloon reply can
        /// be outstanding at a time.
        /// </summary>
        private static MessageData currentData = null;

        // work around (for .Net 3.5), access the NotifyIcon for balloon tooltip
        static NotifyIcon appNotifyIcon = null;
        /// <summary>
        /// True from ShowBalloonTip until either balloon handler runs; only SimulateBalloonClicke
        /// reads it, while the handlers themselves test currentData instead.
        /// </summary>
        static bool _isBalloonShowing = false;
        #endregion

        #region Dependency properties

        /// <summary>
        /// Defaults to an empty string, unlike Message, which has no metadata and so starts as
        /// null.
        /// </summary>
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(string), typeof(MessageBoxView), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(MessageBoxView));

        public static readonly DependencyProperty MessageIconProperty =
            DependencyProperty.Register("MessageIcon", typeof(ImageSource), typeof(MessageBoxView));

        /// <summary>
        /// Holds a BindingBase object itself rather than a bound value; ShowMsgWindow assigns it
        /// only when canStopShowing is true.
        /// </summary>
        public static readonly DependencyProperty StopShowingBindingProperty =
            DependencyProperty.Register("StopShowingBinding", typeof(BindingBase), typeof(MessageBoxView),
            new PropertyMetadata(OnStopShowingBindingChanged));

        /// <summary>
        /// No metadata is given, so the default is false.
        /// </summary>
        public static readonly DependencyProperty CanStopShowingProperty =
            DependencyProperty.Register("CanStopShowing", typeof(bool), typeof(MessageBoxView));

        #endregion

        #region Commands

        /// <summary>
        /// Confirm and Retry produce true, Cancel and Ignore false, and Abort null; the handlers
        /// that set these replies are at the end of the class.
        /// </summary>
        public static RoutedCommand CloseConfirmCommand = new RoutedCommand("CloseConfirm", typeof(MessageBoxView));

        public static RoutedCommand CancelCommand = new RoutedCommand("Cancel", typeof(MessageBoxView));

        public static RoutedCommand AbortCommand = new RoutedCommand("Abort", typeof(MessageBoxView));

        public static RoutedCommand RetryCommand = new RoutedCommand("Retry", typeof(MessageBoxView));

        public static RoutedCommand IgnoreCommand = new RoutedCommand("Ignore", typeof(MessageBoxView));

        #endregion

        /// <summary>
        /// Title used by the overloads that take only a message; it stays null until some caller
        /// assigns it, and those overloads then pass a null title.
        /// </summary>
        public static string ProductName = null;

        public MessageBoxView()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Gets/sets URI of window icon.
        /// </summary>
        public Uri WindowIcon { set; get; }

        #region Static constructor

        /// <summary>
        /// Initializes static properties and command bindings.
        /// </summary>
        static MessageBoxView()
        {
            // Class command bindings apply to every MessageBoxView instance, so any element inside
            // the window that raises these commands reaches the static handlers with the window as
            // sender, without per-instance bindings.
            CommandManager.RegisterClassCommandBinding(
                typeof(MessageBoxView), new CommandBinding(CloseConfirmCommand, OnConfirmExecuted));
            CommandManager.RegisterClassCommandBinding(
                typeof(MessageBoxView), new CommandBinding(CancelCommand, OnCancelExecuted));
            CommandManager.RegisterClassCommandBinding(
                typeof(MessageBoxView), new CommandBinding(AbortCommand, OnAbortExecuted));
            CommandManager.RegisterClassCommandBinding(
                typeof(MessageBoxView), new CommandBinding(RetryCommand, OnRetryExecuted));
            CommandManager.RegisterClassCommandBinding(
                typeof(MessageBoxView), new CommandBinding(IgnoreCommand, OnIgnoreExecuted));
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets/sets header.
        /// </summary>
        public string Header
        {
            get { return (string)GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        /// <summary>
        /// Gets/sets message.
        /// </summary>
        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        /// <summary>
        /// Gets/sets icon
        /// </summary>
        public ImageSource MessageIcon
        {
            get { return (ImageSource)GetValue(MessageIconProperty); }
            set { SetValue(MessageIconProperty, value); }
        }

        /// <summary>
        /// Gets/sets StopShowingBinding.
        /// </summary>
        public BindingBase StopShowingBinding
        {
            get { return (BindingBase)GetValue(StopShowingBindingProperty); }
            set { SetValue(StopShowingBindingProperty, value); }
        }

        /// <summary>
        /// Binding source changed handler.
        /// </summary>
        private static void OnStopShowingBindingChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            MessageBoxView messageBox =
                sender as MessageBoxView;
            BindingBase newBinding = e.NewValue as BindingBase;
            if (messageBox != null)
            {
            }
        }

        /// <summary>
        /// Gets/sets whether or not the checkbox should show asking the user to not display the message box again.
        /// </summary>
        public bool CanStopShowing
        {
            get { return (bool)GetValue(CanStopShowingProperty); }
            set { SetValue(CanStopShowingProperty, value); }
        }

        /// <summary>
        /// The result of dialog: if buttons are Yes/No, then Yes returns true;
        /// if buttons are Ok/Cancel, then Ok returns true
        /// </summary>
        public bool? Result { get; private set; }

        /// <summary>
        /// Button definition.
        /// </summary>
        public ObservableCollection<MessageBoxButtonDefinition> ButtonDefinitions
        {
            get
            {
                // Lazily creates the collection; ShowMsgWindow adds the caller's definitions here
                // before the dialog opens.
                return this._buttonDefinitions ??
                    (this._buttonDefinitions = new ObservableCollection<MessageBoxButtonDefinition>());
            }
        }

        #endregion

        #region Hanlders

        /// <summary>
        /// Frees the GDI bitmap handle that Bitmap.GetHbitmap creates; the managed Bitmap does not
        /// own that handle.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Converts a GDI+ bitmap to a WPF BitmapSource by way of an HBITMAP; the caller keeps
        /// ownership of the Bitmap and disposes it.
        /// </summary>
        private static BitmapSource BitmapToBitmapImage(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap allocates a new GDI object on every call, so each call must be matched by
            // DeleteObject.
            IntPtr hbitmap = bitmap.GetHbitmap();
            BitmapSource wpfBitmap = null;
            try
            {
                // Int32Rect.Empty takes the whole bitmap, and IntPtr.Zero passes no palette.
                wpfBitmap = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }
            finally
            {
                // Placed in finally so the handle is released even if the conversion throws; the
                // returned BitmapSource no longer needs the handle.
                DeleteObject(hbitmap);
            }

            return wpfBitmap;
        }

        /// <summary>
        /// Entry point for every helper below. Dispatcher.Invoke is synchronous, so when called
        /// from another thread this method returns only after the message has been shown and, on
        /// the dialog path, after the dialog has closed and the callback has run.
        /// </summary>
        public static void ShowMsg(string title, string message, MessageBoxType msgType,
            bool canStopShowing, BindingBase stopShowBinding, object dataContext,
            Action<bool?> replyCallback, bool canShowAsBalloon, params MessageBoxButtonDefinition[] definitions)
        {
            try
            {
                // Dispatcher.CurrentDispatcher returns, or creates, the dispatcher of the calling
                // thread, so a mismatch means the caller is not on the thread that owns the
                // application.
                if (System.Windows.Threading.Dispatcher.CurrentDispatcher != System.Windows.Application.Current.Dispatcher)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(new Action(()=> {
                    ShowMsgInThread(title, message, msgType, canStopShowing, stopShowBinding, dataContext,
                replyCallback, canShowAsBalloon, definitions); }));
                }
                else
                {
                    ShowMsgInThread(title, message, msgType, canStopShowing, stopShowBinding, dataContext,
                replyCallback, canShowAsBalloon, definitions);
                }

            }
            catch
            {
                //Show simple messagebox to inform "for inital messages"
                var image = MessageBoxImage.None;
                // Reached when anything above throws, for example when Application.Current is null
                // because no application object exists yet, or when the NotifyIcon lookup in
                // ShowMsgInThread fails. The message then goes to the stock box, defaulting to OK
                // with no image.
                var button = MessageBoxButton.OK;
                // Example: a Confirmation request that ends up here becomes a Question box with
                // Yes, No and Cancel; AbortRetryIgnore gets the same, and the caller's button
                // definitions and stop-showing options are not used.
                switch (msgType)
                {
                    case MessageBoxType.Confirmation:
                        image = MessageBoxImage.Question;
                        button = MessageBoxButton.YesNoCancel;
                        break;
                    case MessageBoxType.AbortRetryIgnore:
                        image = MessageBoxImage.Question;
                        button = MessageBoxButton.YesNoCancel;
                        break;
                    case MessageBoxType.Information:
                        image = MessageBoxImage.Asterisk;
                        break;
                    case MessageBoxType.Warning:
                        image = MessageBoxImage.Exclamation;
                        break;
                    case MessageBoxType.Error:
                        image = MessageBoxImage.Hand;
                        break;
                    case MessageBoxType.FatalError:
                        image = MessageBoxImage.Hand;
                        break;
                }

                MessageBoxResult result = System.Windows.MessageBox.Show(message, title, button, image);
                if (replyCallback != null)
                {
                    // Maps the stock result onto the callback's three values: OK or Yes gives
                    // true, No gives false, and Cancel or closing the box gives null.
                    if ((result == MessageBoxResult.OK) || (result == MessageBoxResult.Yes))
                    {
                        replyCallback(true);
                    }
                    else if (result == MessageBoxResult.No)
                    {
                        replyCallback(false);
                    }
                    else
                    {
                        replyCallback(null);
                    }
                }
            }
        }

        /// <summary>
        /// Must run on the application's thread, which ShowMsg arranges. It takes the balloon path
        /// only when the main window exists, is minimized and canShowAsBalloon is true; in every
        /// other case it shows the modal dialog at once.
        /// </summary>
        public static void ShowMsgInThread(string title, string message, MessageBoxType msgType,
            bool canStopShowing, BindingBase stopShowBinding, object dataContext,
            Action<bool?> replyCallback, bool canShowAsBalloon, params MessageBoxButtonDefinition[] definitions)
        {
            if (System.Windows.Application.Current.MainWindow != null &&
                System.Windows.Application.Current.MainWindow.WindowState == System.Windows.WindowState.Minimized)
            {
                if (canShowAsBalloon)
                {
                    // The NotifyIcon is looked up once and then cached in appNotifyIcon for later
                    // balloons.
                    if (appNotifyIcon == null)
                    {
                        // Reflection reads a public property named NotifyIcon on the main window,
                        // then a property of the same name on that value; if a property is missing
                        // or the first value is null, the chain throws, which ShowMsg turns into
                        // the stock box.
                        var ntfIconWCP = System.Windows.Application.Current.MainWindow.GetType().GetProperty("NotifyIcon").GetValue(System.Windows.Application.Current.MainWindow, null);
                        appNotifyIcon = ntfIconWCP.GetType().GetProperty("NotifyIcon").GetValue(ntfIconWCP, null) as NotifyIcon;
                        // If the inner value is not a NotifyIcon, nothing is shown and the
                        // callback is not called; appNotifyIcon stays null, so the lookup is
                        // repeated next time.
                        if (appNotifyIcon == null) return;
                    }

                    // FatalError and AbortRetryIgnore keep ToolTipIcon.None because no case below
                    // sets them.
                    ToolTipIcon icon = ToolTipIcon.None;
                    switch (msgType)
                    {
                        case MessageBoxType.Information:
                            icon = ToolTipIcon.Info;
                            break;
                        case MessageBoxType.Confirmation:
                            icon = ToolTipIcon.Info;
                            break;
                        case MessageBoxType.Warning:
                            icon = ToolTipIcon.Warning;
                            break;
                        case MessageBoxType.Error:
                            icon = ToolTipIcon.Error;
                            break;
                    }

                    // A balloon still pending is closed first, so its callback runs and its
                    // handlers are removed before this one's are added.
                    if (currentData != null)
                        OnBalloonClosed(null, null);

                    // Keeps every argument so that a later click can rebuild the same dialog.
                    currentData = new MessageData
                    {
                        Title = title,
                        Message = message,
                        MessageType = msgType,
                        CanStopShowing = canStopShowing,
                        DataContext = dataContext,
                        StopShowingBinding = stopShowBinding,
                        ButtonDefinitions = definitions,
                        Callback = replyCallback
                    };

                    // Both handlers stay subscribed until one of them runs and removes both.
                    appNotifyIcon.BalloonTipClicked += OnBalloonClicked;
                    appNotifyIcon.BalloonTipClosed += OnBalloonClosed;

                    _isBalloonShowing = true;
                    // ShowBalloonTip returns at once, so the reply arrives later through
                    // OnBalloonClicked or OnBalloonClosed, after ShowMsg has already returned.
                    appNotifyIcon.ShowBalloonTip(DefaultBalloonTipTimeout, title, message, icon);
                    return; // NOTE: don't disply window if evverything work properly
                }
            }

            // The dialog path is modal: ShowMsgWindow blocks in ShowDialog, and the callback
            // receives its result only after the dialog closes.
            if (replyCallback != null)
                replyCallback(ShowMsgWindow(title, message, msgType, canStopShowing, stopShowBinding,
                    dataContext, definitions));
            else
                ShowMsgWindow(title, message, msgType, canStopShowing, stopShowBinding,
                    dataContext, definitions);
        }

        /// <summary>
        /// Lets other code act as if the user clicked the balloon; it does nothing unless a balloon
        /// was shown and neither handler has run since.
        /// </summary>
        public static void SimulateBalloonClicke()
        {
            if (_isBalloonShowing) OnBalloonClicked(null, null);
        }

        /// <summary>
        /// Click handler, also reached through SimulateBalloonClicke with null arguments, which it
        /// never reads; it turns the pending balloon into the full modal dialog.
        /// </summary>
        static void OnBalloonClicked(object sender, EventArgs e)
        {
            _isBalloonShowing = false;

            if (currentData == null) return;

            var appWindow = System.Windows.Application.Current.MainWindow;

            // Unsubscribing before the dialog matters because currentData stays set until the
            // dialog returns; a BalloonTipClosed raised in the meantime would otherwise run
            // OnBalloonClosed and send the callback false before the real reply.
            if (appNotifyIcon != null)
            {
                appNotifyIcon.BalloonTipClicked -= OnBalloonClicked;
                appNotifyIcon.BalloonTipClosed -= OnBalloonClosed;
            }

            if (appWindow != null)
            {
                // Calls a public parameterless method named RestoreFromSysTray on the main
                // window's runtime type if one exists, before the dialog appears with that window
                // as owner; if there is no such method, nothing is invoked.
                var restoreM = appWindow.GetType().GetMethod("RestoreFromSysTray");
                if(restoreM != null)
                    restoreM.Invoke(appWindow, null);
            }

            if (currentData.Callback != null)
                currentData.Callback(ShowMsgWindow(currentData.Title, currentData.Message,
                    currentData.MessageType, currentData.CanStopShowing, currentData.StopShowingBinding,
                    currentData.DataContext, currentData.ButtonDefinitions));
            else
                ShowMsgWindow(currentData.Title, currentData.Message,
                    currentData.MessageType, currentData.CanStopShowing, currentData.StopShowingBinding,
                    currentData.DataContext, currentData.ButtonDefinitions);

            currentData = null;
        }


        /// <summary>
        /// Raised when the balloon times out or is dismissed, and called directly by
        /// ShowMsgInThread to retire a pending balloon; either way the request counts as declined
        /// and the callback gets false, never null.
        /// </summary>
        static void OnBalloonClosed(object sender, EventArgs e)
        {
            _isBalloonShowing = false;

            if (currentData == null) return;

            if (currentData.Callback != null)
                currentData.Callback(false);

            currentData = null;

            // Removes both handlers, so the next balloon's subscription starts from none.
            if (appNotifyIcon != null)
            {
                appNotifyIcon.BalloonTipClicked -= OnBalloonClicked;
                appNotifyIcon.BalloonTipClosed -= OnBalloonClosed;
            }
        }



        /// <summary>
        /// Builds, shows and waits for the modal dialog, returning Result, which stays null if the
        /// window closes without any of the command handlers running.
        /// </summary>
        private static bool? ShowMsgWindow(string title, string message, MessageBoxType msgType,
            bool canStopShowing, BindingBase stopShowBinding, object dataContext, params MessageBoxButtonDefinition[] definitions)
        {
            //since we will set the app shutdown to explicit, restore it after showing the msgbox
            var view = new MessageBoxView();
            view.DataContext = dataContext;
            // WPF makes the first window created in an application its MainWindow, so if none
            // existed the new view may itself be MainWindow; the second test keeps it from being
            // made its own owner, which WPF rejects.
            if (System.Windows.Application.Current.MainWindow != null &&
                System.Windows.Application.Current.MainWindow != view)
                view.Owner = System.Windows.Application.Current.MainWindow;
            view.Header = title;
            view.Message = message;
            System.Drawing.Icon si = null;
            // Example: Confirmation and AbortRetryIgnore both show the Information icon, and
            // FatalError shows the same Error icon as Error; the default branch is reached only
            // for values outside the enum.
            switch (msgType)
            {
                case MessageBoxType.Error:
                    si = SysIcons.Error;
                    break;
                case MessageBoxType.Information:
                case MessageBoxType.Confirmation:
                case MessageBoxType.AbortRetryIgnore:
                    si = SysIcons.Information;
                    break;
                case MessageBoxType.Warning:
                    si = SysIcons.Warning;
                    break;
                case MessageBoxType.FatalError:
                    si = SysIcons.Error;
                    break;
                default:
                    si = System.Drawing.SystemIcons.Information;
                    break;
            }
            
            // The Bitmap from Icon.ToBitmap is disposed right after conversion, once
            // BitmapToBitmapImage has returned its WPF copy.
            using (var bitmap = si.ToBitmap())
                view.MessageIcon = BitmapToBitmapImage(bitmap);
            
            // Definitions are added in the order given, which is the order the helpers below list
            // them; if none are passed, the collection stays empty.
            foreach (var d in definitions)
                view.ButtonDefinitions.Add(d);
            view.CanStopShowing = canStopShowing;
            // The binding is applied only together with the checkbox, so a binding passed with
            // canStopShowing false is dropped.
            if (canStopShowing && stopShowBinding != null)
                view.StopShowingBinding = stopShowBinding;
            var shutdownMode = System.Windows.Application.Current.ShutdownMode;
            // Under OnLastWindowClose, or under OnMainWindowClose when the view has become
            // MainWindow, closing the dialog could end the application; explicit shutdown rules
            // that out while the dialog is open.
            System.Windows.Application.Current.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            try
            {
                view.ShowDialog();
            }
            finally
            {
                // Restored in finally so an exception from ShowDialog does not leave the
                // application in explicit-shutdown mode, where closing its last window would no
                // longer end it.
                System.Windows.Application.Current.ShutdownMode = shutdownMode;
            }
            // Returning Result rather than ShowDialog's value lets AbortCommand's null, and a
            // close without any command, reach the caller as null.
            return view.Result;
        }

        /// <summary>
        /// Shows MessageBox.
        /// </summary>
        /// <param name="canStopShowing">Indicates whether or not the checkbox should show asking the user to not display the message box again.</param>
        /// <param name="stopShowBinding">We need to be able to two-way databind the check box, and pass in a binding from the properties manager of the calling class</param>
        /// <param name="relpyCallback">
        ///      Called with the result of the button pressed once the result is available.
        /// </param>
        public static void ShowMsg(
            string title, string message, MessageBoxType msgType,
            bool canStopShowing, BindingBase stopShowBinding,
            Action<bool?> relpyCallback, bool canShowAsBalloon, params MessageBoxButtonDefinition[] definitions)
        {
            // Same as the main overload, but the dialog gets no DataContext.
            ShowMsg(title, message, msgType, canStopShowing, stopShowBinding, null, relpyCallback, canShowAsBalloon, definitions);
        }

        /// <summary>
        /// Shows MessageBox without binding.
        /// </summary>
        /// <param name="title">Title.</param>
        /// <param name="message">Message.</param>
        /// <param name="msgType">Type of the message: info, error, warning, question.</param>
        /// <param name="buttonText">The text that will be shown on button.</param>
        public static void ShowMsgNoReply(
            string title, string message, MessageBoxType msgType, string buttonText,
            bool canStopShowing, BindingBase stopShowBinding, bool canShowAsBalloon)
        {
            // A single button bound to CloseConfirmCommand and a null callback, so whatever the
            // user does, no reply is delivered.
            ShowMsg(
                title, message, msgType, canStopShowing, stopShowBinding, null, canShowAsBalloon,
                new MessageBoxButtonDefinition(buttonText, CloseConfirmCommand, true));
        }
        /// <summary>
        /// Same single-button message without the stop-showing checkbox.
        /// </summary>
        public static void ShowMsgNoReply(string title, string message, MessageBoxType msgType, string buttonText, bool canShowAsBalloon)
        {
            ShowMsg(title, message, msgType, false, null, null, canShowAsBalloon,
                new MessageBoxButtonDefinition(buttonText, CloseConfirmCommand, true));

        }

        /// <summary>
        /// ShowMsgNoReply: Warning.
        /// </summary>
        public static void Warn(string title, string message, bool canStopShowing, BindingBase stopShowBinding, bool canShowAsBalloon)
        {
            // The Warn overloads use the OK resource as the button text and the Warning type.
            ShowMsgNoReply(title, message, MessageBoxType.Warning, Properties.Resources.OK,
                canStopShowing, stopShowBinding, canShowAsBalloon);
        }
        // by default show balloon
        public static void Warn(string title, string message, bool canShowAsBalloon)
        {
            Warn(title, message, false, null, canShowAsBalloon);
        }
        public static void Warn(string msg, bool canShowAsBalloon)
        {
            Warn(ProductName, msg, canShowAsBalloon);
        }
        public static void Warn(string msg)
        {
            // Uses ProductName as the title and allows a balloon, so a minimized main window gets
            // a balloon instead of the dialog.
            Warn(ProductName, msg, true);
        }

        /// <summary>
        /// ShowMsgNoReply: Information.
        /// </summary>

        public static void Inform(string title, string message, bool canStopShowing, BindingBase stopShowBinding, bool canShowAsBalloon)
        {
            // Mirrors Warn with the Information type.
            ShowMsgNoReply(title, message, MessageBoxType.Information, Properties.Resources.OK,
                canStopShowing, stopShowBinding, canShowAsBalloon);
        }
        // by default show balloon
        public static void Inform(string title, string message, bool canShowAsBalloon)
        {
            Inform(title, message, false, null, canShowAsBalloon);
        }
        public static void Inform(string msg, bool canShowAsBalloon)
        {
            Inform(ProductName, msg, canShowAsBalloon);
        }
        public static void Inform(string msg)
        {
            // Uses ProductName as the title and allows a balloon.
            Inform(ProductName, msg, true);
        }
        /// <summary>
        /// ShowMsgNoReply: Error.
        /// </summary>
        public static void Error(string title, string message, bool canShowAsBalloon)
        {
            // The Error overloads offer no stop-showing option.
            ShowMsgNoReply(title, message, MessageBoxType.Error, Properties.Resources.OK, canShowAsBalloon);
        }
        public static void Error(string msg, bool canShowAsBalloon)
        {
            Error(ProductName, msg, canShowAsBalloon);
        }
        public static void Error(string msg)
        {
            Error(ProductName, msg, true);
        }

        /// <summary>
        /// FatalError differs from Error only in type: it gets the same icon as Error in the dialog
        /// and in the stock box, but no icon on a balloon.
        /// </summary>
        public static void FatalError(string msg)
        {
            FatalError(ProductName, msg, true);
        }

        public static void FatalError(string title, string message, bool canShowAsBalloon)
        {
            ShowMsgNoReply(title, message, MessageBoxType.FatalError, Properties.Resources.OK, canShowAsBalloon);
        }

        /// <summary>
        /// ShowMsg: WarnConfirm.
        /// </summary>
        public static void WarnConfirm(
            string title, string message, bool canStopShowing, BindingBase stopShowBinding, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            // Cancel is listed first and carries the true flag, OK second; OK replies true, Cancel
            // false, and a balloon that closes without a click also replies false.
            ShowMsg(
                title, message, MessageBoxType.Warning,
                canStopShowing, stopShowBinding, replyCallback, canShowAsBalloon,
                new MessageBoxButtonDefinition(Properties.Resources.ButtonCancel, CancelCommand, true),
                new MessageBoxButtonDefinition(Properties.Resources.OK, CloseConfirmCommand));
        }
        public static void WarnConfirm(string title, string message, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            WarnConfirm(title, message, false, null, replyCallback, canShowAsBalloon);
        }
        public static void WarnConfirm(string msg, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            WarnConfirm(ProductName, msg, replyCallback, canShowAsBalloon);
        }
        /// <summary>
        /// Forces canShowAsBalloon to false, so the reply comes from the modal dialog, or from the
        /// stock box, even when the main window is minimized.
        /// </summary>
        public static void WizardWarnConfirm(string msg, Action<bool?> replyCallback)
        {
            WarnConfirm(ProductName, msg, replyCallback, false);
        }

        public static void Confirm(string title, string message,
            bool canStopShowing, BindingBase stopShowBinding, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            // Gives the same replies as WarnConfirm, but OK comes first and carries the true flag,
            // and the Confirmation type changes the icon.
            ShowMsg(title, message, MessageBoxType.Confirmation,
                canStopShowing, stopShowBinding, replyCallback, canShowAsBalloon,
                new MessageBoxButtonDefinition(Properties.Resources.OK, CloseConfirmCommand, true),
                new MessageBoxButtonDefinition(Properties.Resources.ButtonCancel, CancelCommand));
        }
        public static void Confirm(string title, string message, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            Confirm(title, message, false, null, replyCallback, canShowAsBalloon);
        }
        public static void Confirm(string msg, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            Confirm(ProductName, msg, replyCallback, canShowAsBalloon);
        }
        /// <summary>
        /// ShowMsg: Ask.
        /// </summary>
        public static void Ask(string title, string message,
            bool canStopShowing, BindingBase stopShowBinding, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            // The Yes and No texts are fixed strings, not resources; Yes replies true and No
            // false.
            ShowMsg(title, message, MessageBoxType.Confirmation,
                canStopShowing, stopShowBinding, replyCallback, canShowAsBalloon,
                new MessageBoxButtonDefinition("Yes", CloseConfirmCommand), //always set yes or no as default button regardless of msg type
                new MessageBoxButtonDefinition("No", CancelCommand, true));
        }
        public static void Ask(string title, string message, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            Ask(title, message, false, null, replyCallback, canShowAsBalloon);
        }
        public static void Ask(string msg, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            Ask(ProductName, msg, replyCallback, canShowAsBalloon);
        }

        public static void AskOrCancel(string title, string message, bool canStopShowing, BindingBase stopShowBinding,
            Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            // Cancel runs AbortCommand, so it replies null, which keeps it apart from No, which
            // replies false.
            ShowMsg(title, message, MessageBoxType.Confirmation, canStopShowing, stopShowBinding, replyCallback, canShowAsBalloon,
                new MessageBoxButtonDefinition("Yes", CloseConfirmCommand, true),
                new MessageBoxButtonDefinition("No", CancelCommand),
                new MessageBoxButtonDefinition("Cancel", AbortCommand));// yes/no/cancel
        }
        public static void AskOrCancel(string title, string message, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            AskOrCancel(title, message, false, null, replyCallback, canShowAsBalloon);
        }
        public static void AskOrCancel(string msg, Action<bool?> replyCallback, bool canShowAsBalloon)
        {
            AskOrCancel(ProductName, msg, replyCallback, canShowAsBalloon);
        }


        #region Executed command handlers

        /// <summary>
        /// Each handler ignores senders that are not a MessageBoxView, records the reply in Result
        /// and sets DialogResult before closing.
        /// </summary>
        private static void OnAbortExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBoxView messageBox = sender as MessageBoxView;
            if (messageBox == null)
                return;
            // Abort is the only command that yields null.
            messageBox.Result = null;
            messageBox.DialogResult = null;
            messageBox.Close();
        }

        /// <summary>
        /// Retry gives the same reply as Confirm: true.
        /// </summary>
        private static void OnRetryExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBoxView messageBox = sender as MessageBoxView;
            if (messageBox == null)
                return;
            messageBox.Result = true;
            messageBox.DialogResult = true;
            messageBox.Close();
        }

        /// <summary>
        /// Ignore gives the same reply as Cancel: false.
        /// </summary>
        private static void OnIgnoreExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBoxView messageBox = sender as MessageBoxView;
            if (messageBox == null)
                return;
            messageBox.Result = false;
            messageBox.DialogResult = false;
            messageBox.Close();
        }

        private static void OnConfirmExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBoxView messageBox = sender as MessageBoxView;
            if (messageBox == null)
                return;

            messageBox.Result = true;
            messageBox.DialogResult = true;
            messageBox.Close();
        }

        private static void OnCancelExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            MessageBoxView messageBox = sender as MessageBoxView;
            if (messageBox == null)
                return;

            messageBox.Result = false;
            messageBox.DialogResult = false;
            messageBox.Close();
        }

        #endregion

        #endregion

        /// <summary>
        /// Holds one balloon request's arguments until OnBalloonClicked or OnBalloonClosed consumes
        /// them.
        /// </summary>
        private class MessageData
        {
            public string Title { get; set; }
            public string Message { get; set; }
            public MessageBoxType MessageType { get; set; }
            public bool CanStopShowing { get; set; }
            public BindingBase StopShowingBinding { get; set; }
            public object DataContext { get; set; }
            /// <summary>
            /// Callback and ButtonDefinitions are plain fields, unlike the properties above;
            /// Callback is null for the no-reply helpers.
            /// </summary>
            public Action<bool?> Callback;
            public MessageBoxButtonDefinition[] ButtonDefinitions;
        }
    }
}
