/*
 * Holds one selectable mode with a fixed name, a boolean value and a flag saying whether it may be
 * chosen. Setting Value or CanChooseThisMode raises PropertyChanged with that property's name, so
 * bound views refresh.
 */
using System.ComponentModel;

namespace Intel.SCS.WizardUX.Model
{
    public class FeatureMode : INotifyPropertyChanged
    {
        private bool _value;
        private bool _canChooseThisMode = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public FeatureMode(string name, bool value)
        {
            Name = name;
            // Writes the field directly, so constructing the object raises no change event.
            _value = value;
        }

        public string Name { get; private set; }
        public string Description { get; set; }

        public bool Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged("Value"); }
        }

        public bool CanChooseThisMode
        {
            get { return _canChooseThisMode; }
            set { _canChooseThisMode = value; OnPropertyChanged("CanChooseThisMode"); }
        }

        private void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null, so raising is skipped.
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
