/*
 * Base for view models that tell bindings a property changed; raising with no subscriber does
 * nothing because of the null check.
 */
using System.ComponentModel;

namespace Sollaza.MacDrive.MainApp.ViewModels
{
    internal abstract class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
