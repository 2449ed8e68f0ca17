/*
 * Base for objects watched by data binding: OnPropertyChanged raises PropertyChanged with the
 * given name, copying the handler first so an unsubscribe between the check and the call cannot
 * null it.
 */
using System.ComponentModel;

namespace Obvilix.Setup.Utilities
{
    public abstract class PropertyChangedNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
