using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Docker.WPF
{
    /// <summary>
    /// Implements the INotifyPropertyChanged interface and exposes an OnPropertyChanged method for derived classes to raise the PropertyChanged event.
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
        /// <param name="propertyName">The property that has a new value.</param>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // With no argument, CallerMemberName supplies the calling member's name. The ?. call
            // does nothing when no handler is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
