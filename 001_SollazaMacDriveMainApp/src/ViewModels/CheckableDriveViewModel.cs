/*
 * Adds a checked state to a drive view model and raises a change notification named IsChecked on
 * every set, even when the value is unchanged.
 */
using System.Windows;
using Sollaza.MacDrive.MainApp.Services;

namespace Sollaza.MacDrive.MainApp.ViewModels
{
    internal class CheckableDriveViewModel : DriveViewModel
    {
        private bool _isChecked;

        public CheckableDriveViewModel(Drive volume)
            : base(volume)
        {
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; OnPropertyChanged("IsChecked"); }
        }
    }
}
