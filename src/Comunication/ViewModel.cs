/*
 * Gives derived view-models one helper that raises PropertyChanged for a named property so that
 * bindings refresh.
 */
using System.ComponentModel;

namespace ObdaRia.Comunication
{
    /// <summary>
    /// Base class for view-models. It already provides PropertyChanged support.
    /// </summary>
    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            // The null-conditional call skips raising when no handler is subscribed.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
