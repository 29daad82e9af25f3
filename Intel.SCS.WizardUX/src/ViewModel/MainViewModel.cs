/*
 * Drives the wizard: asks a StepsGeneratorBase for steps, shows the current one, and routes the
 * Next, Back, Cancel and closing commands. Next calls the step's ValidateInfo, which answers
 * through postActionDone into UCPostActionDone. On success it either raises RequestClose when the
 * generator reports the step as last, or moves on to the next step. SetStepsGenerator must run
 * before Start. Modal requests from both the generator and this object feed the same ToShowModal
 * and ModalText properties.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Input;
using System.Reflection;
using Intel.SCS.WizardUX.Properties;
using Intel.SCSUICommons.Controls;
using Intel.SCSUICommons.Commands;

namespace Intel.SCS.WizardUX.ViewModel
{
    public class MainViewModel : BaseViewModel
    {
        #region members
        StepsGeneratorBase _stepsGenerator;
        public event EventHandler RequestClose;
        private delegate void ShowNextStepDel(out string error);

        #endregion

        #region Properties
        StepViewModel _currentStep;

        public StepViewModel CurrentStep
        {
            get
            {
                return _currentStep;
            }
            set
            {
                _currentStep = value; OnPropertyChanged("CurrentStep");
            }
        }
        public string Title { get { return _stepsGenerator.Title; } }
        public bool ShowBack
        {
            get
            {
                // Back is offered only when the generator's stack holds more than one step and the
                // step itself allows it.
                return _stepsGenerator != null && _stepsGenerator.HasPreviousStep() && CurrentStep.ShowBack;
            }
        }
        public bool ShowNext
        {
            get
            {
                return CurrentStep != null && CurrentStep.ShowNext;
            }
        }

        #endregion

        #region Modal Window

    
        public string ModalText { get; private set; }


        public string InstallerVersion { get { return Resources.Version__ + Assembly.GetEntryAssembly().GetName().Version.ToString(3); } }
        protected bool _ShowModal;
        public bool ToShowModal
        {
            get
            {
                return _ShowModal;
            }
            private set
            {
                _ShowModal = value;
                OnPropertyChanged("ToShowModal");
            }
        }



        #endregion

        #region Public methods
        public MainViewModel()
        {
            // The generator is not set yet here, so only this object's own modal requests are
            // hooked; Start hooks the generator's.
            RaiseShowModal += new Action<bool, string>(_stepsGenerator_ShowModal);
        }

        internal void Start()
        {
            _stepsGenerator.ShowModal += new Action<bool, string>(_stepsGenerator_ShowModal);
            string err;

            ShowNextStep(out err);
        }

        void _stepsGenerator_ShowModal(bool toShow, string Text)
        {
            ToShowModal = toShow;

            ModalText = Text;
            OnPropertyChanged("ToShowModal", "ModalText");
        }

        #endregion

        #region Buttons  - Commands

        public ICommand Next
        {
            get
            {
                return new RelayCommand(o =>
                {

                    if (o is FrameworkElement)
                        (o as FrameworkElement).Focus();

                    CurrentStep.ValidateInfo(o);

                });
            }
        }

        private void UCPostActionDone(bool res, string error)
        {
            // Uses the current thread's dispatcher when Application.Current is null.
            Dispatcher uiDispatcher = (Application.Current == null) ? Dispatcher.CurrentDispatcher : Application.Current.Dispatcher;
            if (res == true)
            {
                bool isLast = false;

                // Invoke is synchronous, so isLast holds the generator's answer before the check
                // below.
                uiDispatcher.Invoke(new Action(() => isLast = _stepsGenerator.CurrentIsLast()));

                if (isLast)
                {
                    Close();
                }
                else
                {
                    ShowNextStepDel dlgt = new ShowNextStepDel(ShowNextStep);
                    uiDispatcher.Invoke(dlgt, error);
                }
            }
            else if (error != "")
            {
                // A failure with an empty message does nothing and leaves the user on the current
                // step; a non-empty one is shown as an error box at Send priority.
                uiDispatcher.Invoke(DispatcherPriority.Send,
                   new Action(() => MessageBoxView.Error(error)));

            }
        }

        private void ShowNextStep(out string error)
        {
            CurrentStep = _stepsGenerator.GetNextStep();
            // Removing before adding keeps a single subscription even when a step object is shown
            // again after Back and Next.
            CurrentStep.postActionDone -= UCPostActionDone;
            CurrentStep.postActionDone += UCPostActionDone;
            OnPropertyChanged("CurrentStep",
                              "CurrentIsLast",
                              "ShowCancel",
                              "ShowNext",
                              "ShowBack",
                              "PageTitle",
                              "NextTooltipText",
                              "ShowNextTooltip",
                              "CloseCommand",
                              "CloseFailCommand",
                              "CurrentStep.ExecutionDone");

            // Initialization runs each time a step becomes current, including when it is reached
            // again.
            CurrentStep.InitilizeInfo(out error);
        }

        private void Close()
        {
            if (RequestClose != null)
                RequestClose.Invoke(this, new System.EventArgs());
        }


        public ICommand Back
        {
            get
            {
                return new RelayCommand(o =>
                {
                    // GetPrevStep pops the current step and returns the one below it. The handler
                    // attached in ShowNextStep is still in place, so it is not attached again
                    // here.
                    CurrentStep = _stepsGenerator.GetPrevStep();
                    if (CurrentStep == null) return;
                    OnPropertyChanged("CurrentStep",
                        "CurrentIsLast",
                        "ShowCancel",
                        "ShowBack",
                        "PageTitle",
                        "NextTooltipText",
                        "ShowNextTooltip");
                    string err;
                    CurrentStep.InitilizeInfo(out err);
                });
            }
        }

        public ICommand Cancel
        {
            get
            {
                return new RelayCommand(o =>
                {
                    Close();
                });
            }
        }


        public ICommand ClosingCommand
        {
            get
            {
                return new RelayCommand(x =>
                {
                    // CanExecute below also requires both the step's and the generator's CanClose;
                    // the step check is repeated when executing.
                    if (CurrentStep.CanClose)
                        _stepsGenerator.OnClosing();
                }, y => CurrentStep.CanClose && _stepsGenerator.CanClose);
            }
        }

        public ICommand CancelClosingCommand
        {
            get
            {
                // The action is chosen when the getter runs: a no-op if no generator is set yet,
                // otherwise one that invokes the generator's OnIllegalClose action for the current
                // step.
                return new RelayCommand(_stepsGenerator == null ? new Action<object>(o => { }) : o => _stepsGenerator.OnIllegalClose(), o => true);
            }
        }
        #endregion

        #region set stepsfactory  pattern
        public void SetStepsGenerator(StepsGeneratorBase generator)
        {
            // Must be called before Start, Title or the command getters that use the generator.
            _stepsGenerator = generator;
        }
        #endregion
    }
}
