/*
 * Defines the order of wizard steps. A dictionary maps each step to a function giving the step
 * after it, with null marking the last, and a stack records the path taken so Back can retrace it.
 * Subclasses pass the map to Init, which also forwards every step's modal requests through
 * ShowModal.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Intel.SCS.WizardUX.ViewModel
{
    public abstract class StepsGeneratorBase
    {
        protected Dictionary<StepViewModel, Func<StepViewModel>> _StepsDic;
        protected Stack<StepViewModel> _Steps = new Stack<StepViewModel>();
        protected StepViewModel _CurrentStep;

        public abstract string Title { get; }
        public event Action<bool, string> ShowModal;
        #region Close
        public Action OnIllegalClose
        {
            get
            {
                if (_CurrentStep == null)
                    return () => { };
                return _CurrentStep.OnIllegalClose ?? (() => { });
            }
        }
        public virtual Action OnClosing { get { return () => { }; } }
        public virtual bool CanClose { get { return true; } }
        #endregion


        public virtual StepViewModel GetNextStep()
        {

            // The first call takes the first key of the dictionary; later calls run the current
            // step's function. Either way the result becomes current and is pushed.
            var res = _CurrentStep == null ? _StepsDic.Keys.First() : _StepsDic[_CurrentStep]();
            _CurrentStep = res;
            _Steps.Push(res);
            return res;
        }

        protected void Init(Dictionary<StepViewModel, Func<StepViewModel>> pSteps )
        {
            _StepsDic = pSteps;

            _StepsDic.Keys.ToList().ForEach(x =>
                                             {
                                                 x.RaiseShowModal += new Action<bool, string>(x_RaiseShowModal);

                                             });
        }


        protected virtual void x_RaiseShowModal(bool toShow, string text)
        {
            if (ShowModal != null)
                ShowModal(toShow, text);
        }

        public virtual StepViewModel GetPrevStep()
        {
            // With steps [A, B] and B on top, Pop removes B and Peek makes A current; if the stack
            // ends up empty, the popped step stays current.
            _Steps.Pop();
            _CurrentStep = _Steps.Count > 0 ? _Steps.Peek() : _CurrentStep;
            return _CurrentStep;
        }

        public virtual bool CurrentIsLast()
        {
            // Decides by calling the current step's function and checking its result for null.
            return _CurrentStep != null && _StepsDic.ContainsKey(_CurrentStep) && _StepsDic[_CurrentStep]() == null;
        }

        public virtual bool HasPreviousStep()
        {
            return _Steps != null && _Steps.Count > 1;
        }

        public virtual bool CurrentIsFirst()
        {
            return _Steps.Count <= 1;
        }    
    }
}
