/*
 * Base for every wizard step: holds the button visibility, tooltip and close settings read by
 * MainViewModel, and reports the outcome of validation through postActionDone. Subclasses override
 * ValidateInfo and InitilizeInfo; the defaults report success at once and initialize with no
 * error. The constructor shows Back, Next and Cancel and allows closing.
 */
using System;
using Intel.SCS.WizardUX.View;
using Intel.SCS.WizardUX.Properties;
using System.Windows;

namespace Intel.SCS.WizardUX.ViewModel
{
    public abstract class StepViewModel : BaseViewModel
    {
        #region event
        public delegate void PostActionDone(bool res, string error);
        public event PostActionDone postActionDone; 
        #endregion

        #region Fields
        string _name;
        string _nextTooltipText;
        /// <summary>
        /// Defaults to true, so a step counts as done unless a subclass clears it, as the license
        /// step does.
        /// </summary>
        private bool _executionDone = true; 
        #endregion

        #region Propertyies
        public abstract string NextButtonText { get; }
        public BaseStepView StepUserControl { get; set; }
        public bool ExecutionDone
        {
            get { return this._executionDone; }
            set { _executionDone = value; OnPropertyChanged("ExecutionDone"); }
        }
        public string Name { get { return _name; } set { _name = value; OnPropertyChanged("Name"); } }

        #region Close

        public virtual Action OnIllegalClose { get; protected set; }
        public bool CanClose { get; protected set; }
        #endregion
      
        public bool ShowBack { get; protected set; }
        public bool ShowNext { get; protected set; }      
        /// <summary>
        /// Raises ShowNextTooltip along with NextTooltipText, because the visibility is derived
        /// from the text.
        /// </summary>
        public string NextTooltipText { get { return _nextTooltipText; } set { _nextTooltipText = value; ; OnPropertyChanged("NextTooltipText", "ShowNextTooltip"); } }
        public Visibility ShowNextTooltip
        {
            get
            {
                if (!String.IsNullOrEmpty(NextTooltipText))
                {
                    return Visibility.Visible;
                }
                // Hidden rather than Collapsed keeps the tooltip's layout space when the text is
                // empty or null.
                return Visibility.Hidden;
            }
        }
        public virtual string CancelButtonText { get { return Resources.ButtonCancel; } }
        public bool ShowCancel { get; protected set; }
        #endregion

        protected void OnPostActionDone(bool res, string error)
        {
            // With no subscriber the result is dropped; MainViewModel subscribes when it shows the
            // step.
            if (postActionDone != null)
            {
                postActionDone(res, error);
            }
        }

        public StepViewModel(string pName)
        {
            ShowBack = true;
            CanClose = true;
            Name = pName;
            ExecutionDone = true;
            ShowCancel = true;
            ShowNext = true;

        }

        /// <summary>
        /// validates info and reports the result through postActionDone.
        /// </summary>
        /// <param name="param"></param>
        public virtual void ValidateInfo(object param)
        {
            // Subclasses that check input override this and call OnPostActionDone(false, message)
            // to stay on the step.
            OnPostActionDone(true, string.Empty);
        }

        public virtual bool InitilizeInfo(out string err)
        {
            err = string.Empty;
            return true;
        }


    }
}
