/*
 * Holds one message box button as read-only data set once by the constructor: its text, the
 * RoutedCommand it carries, and an IsDefault flag that is false unless given.
 */
using System.Windows.Input;

namespace Intel.SCSUICommons.Controls
{
    public class MessageBoxButtonDefinition
    {
        public MessageBoxButtonDefinition(string text, RoutedCommand command, bool isDefault = false)
        {
            Text = text;
            Command = command;
            IsDefault = isDefault;
        }

        public string Text { get; private set; }
        public RoutedCommand Command { get; private set; }
        public bool IsDefault { get; private set; }
    }
}
