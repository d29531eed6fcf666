/*
 * Code-behind for the main window: it starts the event, license and drive services and gives the
 * XAML a view model to bind to. Button and menu clicks become MahApps dialogs or launched
 * processes, and most product commands are sent by starting a custom-scheme command URI. Update
 * checks and safe removal run on thread-pool threads, and their results come back through the
 * window's Dispatcher before any dialog is touched. Command lines are handled at load for this
 * process and again whenever the singleton manager forwards one. Closing disposes the view model,
 * then the services in reverse start order.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Shell;
using System.Windows.Threading;
using MahApps.Metro.Controls.Dialogs;
using Sollaza.MacDrive.MainApp.Properties;
using Sollaza.MacDrive.MainApp.Services;
using Sollaza.MacDrive.MainApp.ViewModels;
using Microsoft.Win32;

namespace Sollaza.MacDrive.MainApp.UI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Created in the constructor and disposed in MainWindow_Closed through the ref overload,
        /// which receives the field itself.
        /// </summary>
        private DriveManager _driveManager;
        /// <summary>
        /// The toggle button whose context menu is open, so the menu's Closed handler knows which
        /// button to uncheck.
        /// </summary>
        private ToggleButton _lastContextMenuToggleButton;
        /// <summary>
        /// Re-entrancy guard that lets only one update dialog show at a time. It is read and
        /// written only on the UI thread, because every caller reaches ShowUpdateAsync through the
        /// Dispatcher.
        /// </summary>
        private bool _isShowingUpdate;

        public MainWindow()
        {
            InitializeComponent();

            // When the Pro flavor is installed, resource entries with the Pro suffix replace their
            // base entries before anything else reads them.
            if (Product.MacDrivePro.IsInstalled)
                MigrateResourcesFromPro();
            
            diskAwareInfoHyperlink.NavigateUri = new Uri(Properties.Resources.DiskAwareInfoUrl);

            // Started in this order and disposed in the opposite order in MainWindow_Closed.
            EventCallbacks.Start();
            LicenseCallbacks.Start();
            _driveManager = DriveManager.Start();

            // ProcessCommandLine uses ViewModel and _driveManager, so both are set before
            // subscribing; a command line forwarded from a second instance then finds them ready.
            DataContext = new MainWindowViewModel(_driveManager);
            SingletonManager.CommandLineChanged += SingletonManager_CommandLineChanged;
        }

        #region XAML Event Handlers

        private void MoreVolumeToolsButton_Clicked(object sender, RoutedEventArgs e)
        {
            // Both the view model and the context menu come from the clicked button, so each drive
            // tile opens its own menu.
            var toggleButton = (FrameworkElement) sender;
            var volumeViewModel = (DriveViewModel) toggleButton.DataContext;
            var contextMenu = ((ButtonBase) sender).ContextMenu;

            // Shows the menu directly below the button instead of at the mouse position.
            contextMenu.Placement = PlacementMode.Bottom;
            contextMenu.PlacementTarget = toggleButton;
            contextMenu.IsOpen = true;

            // Removing the handler before adding it keeps exactly one subscription, however often
            // the menu is reopened.
            contextMenu.Closed -= ToggleButton_ContextMenuClosed;
            contextMenu.Closed += ToggleButton_ContextMenuClosed;
            _lastContextMenuToggleButton = sender as ToggleButton;
        }

        /// <summary>
        /// Unchecks the button that opened the menu so the toggle does not stay pressed after the
        /// menu goes away. Clearing the field afterwards makes a second Closed event do nothing.
        /// </summary>
        private void ToggleButton_ContextMenuClosed(object sender, RoutedEventArgs e)
        {
            if (_lastContextMenuToggleButton != null)
            {
                _lastContextMenuToggleButton.IsChecked = false;
                _lastContextMenuToggleButton = null;
            }
        }

        private void MoreVolumeToolsButton_ContextMenuClosing(object sender, ContextMenuEventArgs e)
        {
            ((ToggleButton) sender).IsChecked = false;
        }

        #endregion // XAML Event Handlers

        internal void BringToForeground()
        {
            // A minimized or hidden window is shown and restored first, because Activate alone
            // does not bring it back on screen.
            if (WindowState == WindowState.Minimized || Visibility == Visibility.Hidden)
            {
                Show();
                WindowState = WindowState.Normal;
            }

            Activate();
            // Setting Topmost on and then off lifts the window above other windows without leaving
            // it pinned on top.
            Topmost = true;
            Topmost = false;
            Focus();
        }

        /// <summary>
        /// A cast of DataContext. It becomes null after MainWindow_Closed clears the DataContext.
        /// </summary>
        internal MainWindowViewModel ViewModel
        {
            get { return (MainWindowViewModel) DataContext; }
        }

        /// <summary>
        /// Checking the toggle opens its menu beneath it. The menu's Closed handler then unchecks
        /// the toggle, which keeps the button state and the menu state together.
        /// </summary>
        private void ToggleButton_Checked(object sender, RoutedEventArgs e)
        {
            var toggleButton = (ToggleButton) sender;
            var contextMenu = toggleButton.ContextMenu;

            if (contextMenu != null)
            {
                contextMenu.Placement = PlacementMode.Bottom;
                contextMenu.PlacementTarget = toggleButton;
                toggleButton.ContextMenu.IsOpen = true;

                contextMenu.Closed -= ToggleButton_ContextMenuClosed;
                contextMenu.Closed += ToggleButton_ContextMenuClosed;
                _lastContextMenuToggleButton = sender as ToggleButton;
            }
        }

        private void ProLicenseErrorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Starting a command URI hands the request to whatever program handles that scheme.
            // The query string picks the license flavor.
            Process.Start("Sollaza.MacDrive.10://commands/ShowActivateLicense?flavor=pro");
        }

        private void StandardLicenseErrorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("Sollaza.MacDrive.10://commands/ShowActivateLicense?flavor=standard");
        }

        private async void DisabledErrorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The format pads the button label with three spaces on each side to widen the
            // affirmative button.
            var settings = new MetroDialogSettings {AffirmativeButtonText = String.Format("   {0}   ", Properties.Resources.EnableMacDriveButton)};
            var result = await this.ShowMessageAsync(Properties.Resources.MacDriveDisabledHeadline, Properties.Resources.MacDriveDisabledBody, MessageDialogStyle.AffirmativeAndNegative, settings);

            if (result == MessageDialogResult.Affirmative)
            {
                try
                {
                    // A Win32Exception here, for example when no handler is registered for the
                    // scheme, is swallowed and the dialog simply closes.
                    Process.Start("Sollaza.MacDrive.10://commands/ShowOptions");
                }
                catch (Win32Exception)
                {
                }
            }
        }

        private async void BootCampErrorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            var settings = new MetroDialogSettings {AffirmativeButtonText = String.Format("   {0}   ", Properties.Resources.RepairMacDriveButton)};
            var result = await this.ShowMessageAsync(Properties.Resources.BootCampActiveHeadline, Properties.Resources.BootCampActiveBody, MessageDialogStyle.AffirmativeAndNegative, settings);

            if (result == MessageDialogResult.Affirmative)
            {
                try
                {
                    Process.Start("Sollaza.MacDrive.10://commands/RepairInstall");
                }
                catch (Win32Exception)
                {
                }
            }
        }

        private async void DriverStartErrorMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Builds one bullet line for each driver that failed to start. Example: with only the
            // file system and RAID flags set, the body's placeholder gets two lines.
            var faultyDrivers = new StringBuilder();

            if (ErrorsViewModel.HasFileSystemDriverStartError)
                faultyDrivers.AppendLine(String.Format("  • {0}", Properties.Resources.DriversDidNotStartItemFileSystemDriver));

            if (ErrorsViewModel.HasDiskFilterDriverStartError)
                faultyDrivers.AppendLine(String.Format("  • {0}", Properties.Resources.DriversDidNotStartItemDiskFilterDriver));

            if (ErrorsViewModel.HasMountFilterDriverStartError)
                faultyDrivers.AppendLine(String.Format("  • {0}", Properties.Resources.DriversDidNotStartItemMountFilterDriver));

            if (ErrorsViewModel.HasRaidDriverStartError)
                faultyDrivers.AppendLine(String.Format("  • {0}", Properties.Resources.DriversDidNotStartItemRaidDriver));

            // The list fills the {0} placeholder of the body resource.
            var body = String.Format(Properties.Resources.DriversDidNotStartBody, faultyDrivers.ToString());
            var settings = new MetroDialogSettings { AffirmativeButtonText = String.Format("   {0}   ", Properties.Resources.RepairMacDriveButton) };
            var result = await this.ShowMessageAsync(Properties.Resources.DriversDidNotStartHeadline, body, MessageDialogStyle.AffirmativeAndNegative, settings);

            if (result == MessageDialogResult.Affirmative)
            {
                try
                {
                    Process.Start("Sollaza.MacDrive.10://commands/RepairInstall");
                }
                catch (Win32Exception)
                {
                }
            }
        }

        private async void CheckForUpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            var progressController = await this.ShowProgressAsync(Properties.Resources.CheckingForUpdatesHeadline, null);
            
            // The user can cancel, but the worker only notices at its checkpoints: before each
            // product check and after the loop. A check that is already running is not
            // interrupted.
            progressController.SetCancelable(true);

            // The network check runs off the UI thread. Each touch of the progress controller or
            // of a dialog is posted back with Dispatcher.BeginInvoke.
            ThreadPool.QueueUserWorkItem(
                obj =>
                {
                    try
                    {
                        // Pro is checked before Standard, and the loop stops at the first product
                        // that reports an update. A null entry is skipped.
                        var productsToCheck = new InstalledProductInfo[]
                            {
                                InstalledProductInfo.MacDriveProProductInfo,
                                InstalledProductInfo.MacDriveStandardProductInfo,
                            };

                        IM4ProductUpdate update = null;

                        foreach (var productInfo in productsToCheck)
                        {
                            if (productInfo == null)
                                continue;

                            if (progressController.IsCanceled)
                            {
                                // The progress dialog is closed on the UI thread and the worker
                                // returns without showing any result.
                                Dispatcher.BeginInvoke(new Action(async () => await progressController.CloseAsync()));
                                return;
                            }

                            Dispatcher.BeginInvoke(new Action(() => progressController.SetMessage(String.Format(Properties.Resources.CheckingForUpdatesBody, productInfo.ProductName))));

                            using (var updateManager = new ProductUpdateManager())
                            {
                                // A fresh manager is created and disposed for each product, and
                                // CheckSync blocks this worker thread until it has an answer.
                                update = updateManager.CheckSync(productInfo.UpgradeCode);
                                if (update != null)
                                    break;
                            }
                        }

                        if (progressController.IsCanceled)
                        {
                            Dispatcher.BeginInvoke(new Action(async () => await progressController.CloseAsync()));
                            return;
                        }

                        if (update != null)
                        {
                            // The update's fields are copied into locals on the worker thread, so
                            // the queued UI action only captures plain values.
                            var updateDisplayName = update.UpdateProductDisplayName;
                            var updateUrl = update.UpdateUrl;
                            var isUpdateFree = update.IsFree;

                            Dispatcher.BeginInvoke(
                                new Action(
                                    async () =>
                                        {
                                            // The progress dialog must be closed before the next
                                            // dialog opens, so each continuation awaits CloseAsync
                                            // first.
                                            await progressController.CloseAsync();
                                            await ShowUpdateAsync(updateDisplayName, updateUrl, isUpdateFree);
                                        }));
                        }
                        else
                        {
                            Dispatcher.BeginInvoke(
                                new Action(
                                    async () =>
                                        {
                                            await progressController.CloseAsync();
                                            await ShowNoUpdatesAvailableAsync();
                                        }));
                        }
                    }
                    catch (Exception exception)
                    {
                        // Any failure in the check closes the progress dialog and shows the
                        // exception's message.
                        Dispatcher.BeginInvoke(new Action(async () =>
                                                                {
                                                                    await progressController.CloseAsync();
                                                                    await ShowUpdateErrorAsync(exception);
                                                                }));
                    }
                }
                );
        }

        private async Task ShowNoUpdatesAvailableAsync()
        {
            await this.ShowMessageAsync(Properties.Resources.NoMacDriveUpdatesHeadline, Properties.Resources.NoMacDriveUpdatesBody);
        }
        
        private async Task ShowUpdateErrorAsync(Exception exception)
        {
            await this.ShowMessageAsync(Properties.Resources.CheckingForUpdatesErrorHeadline, exception.Message);
        }

        private async Task ShowUpdateAsync(string updateDisplayName, string updateUrl, bool isUpdateFree)
        {
            // If an update dialog is already open, a second request from the manual check or from
            // ShowUpdate returns without showing anything.
            if (_isShowingUpdate)
                return;

            _isShowingUpdate = true;

            // The free and paid variants each have their own headline and body resources, and the
            // product display name fills {0} in both.
            var headline = string.Format(isUpdateFree ? Properties.Resources.FreeUpdateHeadline : Properties.Resources.PaidUpdateHeadline, updateDisplayName);
            var body = string.Format(isUpdateFree ? Properties.Resources.FreeUpdateBody : Properties.Resources.PaidUpdateBody, updateDisplayName);
            var settings = new MetroDialogSettings {AffirmativeButtonText = String.Format("   {0}   ", Properties.Resources.VisitUpdateButton)};
            var result = await this.ShowMessageAsync(headline, body, MessageDialogStyle.AffirmativeAndNegative, settings);

            if (result == MessageDialogResult.Affirmative)
            {
                try
                {
                    // The update URL is opened with the default handler for its scheme.
                    Process.Start(updateUrl);
                }
                catch (Win32Exception)
                {
                }
            }

            // The guard is cleared only after the user has answered the dialog.
            _isShowingUpdate = false;
        }

        /// <summary>
        /// Entry point for callers outside the UI thread. The dialog is queued on the window's
        /// Dispatcher, and the update's fields are read when the queued action runs.
        /// </summary>
        internal void ShowUpdate(IM4ProductUpdate update)
        {
            Dispatcher.BeginInvoke(new Action(async () => await ShowUpdateAsync(update.UpdateProductDisplayName, update.UpdateUrl, update.IsFree)));
        }

        private void CheckVolumeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // The drive comes from the DataContext of the menu item that raised the click.
            var volumeViewModel = (DriveViewModel)((MenuItem)e.Source).DataContext;

            if (volumeViewModel.Drive.RootPath != null)
            {
                // Builds the repair tool's path under Program Files and passes the drive root as a
                // verify argument. Example: root "E:\" gives "/verify:E:\".
                var filePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"Sollaza\MacDrive 10\MDDiskRepair.exe");
                var arguments = string.Format("/verify:{0}", volumeViewModel.Drive.RootPath);

                try
                {
                    Process.Start(filePath, arguments);
                }
                catch (Win32Exception)
                {
                }
            }
        }

        /// <summary>
        /// Double-clicking a tile opens the drive's root folder with the shell's default handler.
        /// Drives without a root path are ignored.
        /// </summary>
        private void DriveTile_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var volumeViewModel = (DriveViewModel)((RadioButton) e.Source).DataContext;
            var rootPath = volumeViewModel.Drive.RootPath;

            if (rootPath != null)
            {
                try
                {
                    Process.Start(rootPath);
                }
                catch (Win32Exception)
                {
                }
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            // The view model is disposed and detached before the drive manager it was built on.
            Disposer.Dispose(DataContext);
            DataContext = null;
            Disposer.Dispose(ref _driveManager);
            LicenseCallbacks.Dispose();
            EventCallbacks.Dispose();
        }

        /// <summary>
        /// True when there is no current Application, or when the calling thread's dispatcher is
        /// not the application's dispatcher.
        /// </summary>
        private bool NeedsInvoke
        {
            get { return Application.Current == null || Application.Current.Dispatcher != Dispatcher.CurrentDispatcher; }
        }

        private void SingletonManager_CommandLineChanged(object sender, CommandLineEventArgs e)
        {
            if (NeedsInvoke)
            {
                // Events raised on another thread are re-posted to the window's Dispatcher, which
                // runs this same handler again on the UI thread.
                Dispatcher.BeginInvoke(new Action(() => SingletonManager_CommandLineChanged(sender, e)));
                return;
            }

            // A forwarded command line always brings the window forward, even when it contains no
            // argument this window acts on.
            BringToForeground();
            ProcessCommandLine(e.CommandLineArgs);
        }

        private void ProcessCommandLine(string[] commandLineArgs)
        {
            try
            {
                // Any exception ends processing of the remaining arguments without a message.
                foreach (var arg in commandLineArgs)
                {
                    // Only "/volume:" arguments are acted on, matched without regard to case.
                    // Every other argument is ignored.
                    if (arg.StartsWith("/volume:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The volume list is refreshed before each lookup so that a drive mounted
                        // just now can be found.
                        _driveManager.RefreshVolumes();

                        var volumePath = arg.Substring("/volume:".Length);
                        // The text after the prefix must equal a volume's RootPath, ignoring case.
                        // Example: "/volume:e:\" selects the volume whose root is "E:\".
                        var volume = _driveManager.MacDriveVolumes.FirstOrDefault(v => string.Equals(v.RootPath, volumePath, StringComparison.InvariantCultureIgnoreCase));

                        if (volume != null)
                            ViewModel.SelectVolume(volume);
                    }
                }
            }
            catch
            {
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // The command line of this process is handled once the window has loaded.
            ProcessCommandLine(Environment.GetCommandLineArgs().Skip(1 /* args[0] is always our own file name */).ToArray());
        }

        private void TrialInfoButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens activation for the flavor whose trial has the least time left. Any result
            // other than Pro falls back to standard.
            if (ViewModel.GetProductWithShortestRemainingTrial() == Product.MacDrivePro)
                Process.Start("Sollaza.MacDrive.10://commands/ShowActivateLicense?flavor=pro");
            else
                Process.Start("Sollaza.MacDrive.10://commands/ShowActivateLicense?flavor=standard");
        }

        private void ActivateSingleLicense_Click(object sender, RoutedEventArgs e)
        {
            // Pro is preferred. If neither flavor can be activated, nothing is started.
            if (HelpViewModel.CanActivatePro)
                Process.Start("Sollaza.MacDrive.10://commands/ShowActivateLicense?flavor=pro");
            else if (HelpViewModel.CanActivateStandard)
                Process.Start("Sollaza.MacDrive.10://commands/ShowActivateLicense?flavor=standard");
        }

        private async void SafelyRemoveButton_Click(object sender, RoutedEventArgs e)
        {
            var volumeViewModel = (DriveViewModel) ((FrameworkElement) sender).DataContext;
            await SafelyRemoveAsync(volumeViewModel);
        }

        private async Task SafelyRemoveAsync(DriveViewModel volumeViewModel)
        {
            // The progress dialog cannot be cancelled, because the removal call cannot be
            // interrupted once it has started.
            var controller = await this.ShowProgressAsync(string.Format(Properties.Resources.SafelyRemoveProgressHeadline, volumeViewModel.DisplayName), null);

            controller.SetCancelable(false);

            // The display name is read on the UI thread before the work is queued, and the success
            // dialog uses this captured copy.
            var displayName = volumeViewModel.DisplayName;

            // The method returns as soon as the work is queued, so an awaiting caller continues
            // before the removal has finished.
            ThreadPool.QueueUserWorkItem(
                (obj) =>
                    {
                        var didRemove = false;

                        try
                        {
                            // A thrown exception counts the same as a false result: the removal
                            // failed.
                            didRemove = volumeViewModel.Drive.SafelyRemove();
                        }
                        catch (Exception)
                        {
                            didRemove = false;
                        }

                        Dispatcher.BeginInvoke(new Action(async () =>
                            {
                                await controller.CloseAsync();

                                if (didRemove)
                                    await ShowDidSafelyRemoveVolumeAsync(displayName);
                                else
                                    await ShowDidNotSafelyRemoveVolumeAsync(volumeViewModel);
                            }));
                    });
        }

        private async Task ShowDidSafelyRemoveVolumeAsync(string displayName)
        {
            await this.ShowMessageAsync(string.Format(Properties.Resources.SafelyRemoveSuccessHeadline, displayName), null);
        }

        private async Task ShowDidNotSafelyRemoveVolumeAsync(DriveViewModel volume)
        {
            var settings = new MetroDialogSettings
            {
                AffirmativeButtonText = Properties.Resources.RetryButton,
                NegativeButtonText = Properties.Resources.CancelButton,
            };

            var result = await this.ShowMessageAsync(string.Format(Properties.Resources.SafelyRemoveErrorHeadline, volume.DisplayName), string.Format(Properties.Resources.SafelyRemoveErrorBody, volume.DisplayName), MessageDialogStyle.AffirmativeAndNegative, settings);
            if (result == MessageDialogResult.Affirmative)
                await SafelyRemoveAsync(volume);
        }

        private void MigrateResourcesFromPro()
        {
            foreach (var dictionary in Application.Current.Resources.MergedDictionaries)
            {
                // For each key that ends with the Pro suffix, the value is copied to the key with
                // that suffix removed. Example: "Banner" plus the suffix overwrites "Banner".
                foreach (var key in dictionary.Keys.OfType<string>().Where(key => key.EndsWith(".MacDrivePro")))
                {
                    var newKey = key.Substring(0, key.Length - ".MacDrivePro".Length);
                    dictionary[newKey] = dictionary[key];
                }
            }
        }

        private void RepairMacDriveButton_Click(object sender, RoutedEventArgs e)
        {
            var productsToCheck = new InstalledProductInfo[]
                {
                    InstalledProductInfo.MacDriveProProductInfo,
                    InstalledProductInfo.MacDriveStandardProductInfo,
                };

            foreach (var productInfo in productsToCheck)
            {
                if (productInfo == null)
                    continue;

                try
                {
                    // Runs a Windows Installer repair of the product code: /f with a, m, u and s
                    // forces all files to be reinstalled, rewrites the machine and user registry
                    // entries and overwrites shortcuts. /qb+ shows basic UI with a final dialog,
                    // and /norestart suppresses a reboot.
                    Process.Start("msiexec.exe", string.Format("/famus {0} /qb+ /norestart", productInfo.ProductCode));
                }
                catch (Win32Exception)
                {
                }
                // Only the first product that is not null is repaired, whether or not msiexec
                // started.
                break;
            }
        }

        private void DiskAwareMoreInfoHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            }
            catch (Win32Exception)
            {
            }
            // Marking the event handled stops the hyperlink from trying to navigate inside the
            // window.
            e.Handled = true;
        }
    }
}
