using System;
using System.Collections.ObjectModel;
using System.Linq;
using Sollaza.MacDrive.MainApp.Services;

namespace Sollaza.MacDrive.MainApp.ViewModels
{
    /// <summary>
    /// Holds one checkable item for each MacDrive volume of the drive manager, kept current from
    /// the manager's events until Dispose.
    /// </summary>
    internal class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private readonly DriveManager _driveManager;

        public MainWindowViewModel(DriveManager driveManager)
        {
            _driveManager = driveManager;
            Drives = new ObservableCollection<CheckableDriveViewModel>(driveManager.MacDriveVolumes.Select(drive => new CheckableDriveViewModel(drive)));

            _driveManager.DriveAdded += DriveManager_DriveEvent;
            _driveManager.DriveRemoved += DriveManager_DriveEvent;
            _driveManager.DriveChanged += DriveManager_DriveEvent;
        }

        public ObservableCollection<CheckableDriveViewModel> Drives { get; private set; }

        /// <summary>
        /// Brings the drive's item in line with the manager: a new item for a drive that is a
        /// MacDrive volume (keeping its check state), none for one that isn't or is gone.
        /// </summary>
        private void DriveManager_DriveEvent(object sender, DriveEventArgs e)
        {
            var index = Drives.ToList().FindIndex(item => item.Drive.Equals(e.Drive));
            var isListed = _driveManager.MacDriveVolumes.Contains(e.Drive);

            if (isListed && index >= 0)
                Drives[index] = new CheckableDriveViewModel(e.Drive) { IsChecked = Drives[index].IsChecked };
            else if (isListed)
                Drives.Add(new CheckableDriveViewModel(e.Drive));
            else if (index >= 0)
                Drives.RemoveAt(index);
        }

        /// <summary>
        /// Checks the drive's item and unchecks every other one.
        /// </summary>
        public void SelectVolume(Drive drive)
        {
            foreach (var item in Drives)
                item.IsChecked = item.Drive.Equals(drive);
        }

        /// <summary>
        /// The installed product whose licence is an active timed one expiring first, or null when
        /// none is.
        /// </summary>
        public Product GetProductWithShortestRemainingTrial()
        {
            return new[] { Product.MacDrivePro, Product.MacDriveStandard }
                .Where(product => product.IsInstalled)
                .Select(product => new { Product = product, License = product.License })
                .Where(p => p.License.State == QueryMacDriveLicense.LICENSE_STATE.Active && p.License.ExpirationType == QueryMacDriveLicense.LICENSE_EXPIRATION.Timed)
                .OrderBy(p => p.License.ExpirationDate)
                .Select(p => p.Product)
                .FirstOrDefault();
        }

        public void Dispose()
        {
            _driveManager.DriveAdded -= DriveManager_DriveEvent;
            _driveManager.DriveRemoved -= DriveManager_DriveEvent;
            _driveManager.DriveChanged -= DriveManager_DriveEvent;
        }
    }
}
