/*
 * Base for view models: raises PropertyChanged once for each name in a call, in the given order,
 * and forwards modal show or hide requests with their text to any RaiseShowModal subscriber.
 */
using System;
using System.ComponentModel;

namespace Intel.SCS.WizardUX.ViewModel
{
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public event Action<bool, string> RaiseShowModal;

        protected void OnPropertyChanged(params string[] propertyNames)
        {
            // The local copy keeps an unsubscribe made between the null check and the calls from
            // leaving a null handler.
            var handler = PropertyChanged;
            if (handler == null)
                return;
            foreach (var name in propertyNames)
                handler(this, new PropertyChangedEventArgs(name));
        }

        protected void ShowModal(bool toShow, string text)
        {
            if (RaiseShowModal != null)
                RaiseShowModal(toShow, text);
        }
    }
}
