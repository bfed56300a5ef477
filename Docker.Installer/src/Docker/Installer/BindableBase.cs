using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Docker.Installer
{
    /// <summary>
    /// Implements the INotifyPropertyChanged interface for derived classes.
    /// </summary>
    public class BindableBase : INotifyPropertyChanged
    {
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">Name of the property used to notify listeners.  This
        /// value is optional and can be provided automatically when invoked from compilers
        /// that support CallerMemberName.</param>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
                // With CallerMemberName, a setter gets its own name filled in. The ?. reads the
                // delegate once, so an unsubscribe between the check and the call cannot cause a
                // null call.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
