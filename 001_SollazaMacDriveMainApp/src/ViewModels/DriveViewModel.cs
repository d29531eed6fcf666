using Sollaza.MacDrive.MainApp.Services;

namespace Sollaza.MacDrive.MainApp.ViewModels
{
    /// <summary>
    /// A volume view model for a drive, which the window's drive handlers reach through Drive.
    /// </summary>
    internal class DriveViewModel : VolumeViewModel
    {
        public DriveViewModel(Drive drive)
            : base(drive)
        {
            Drive = drive;
        }

        public Drive Drive { get; private set; }
    }
}
