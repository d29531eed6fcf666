namespace Sollaza.MacDrive.MainApp.Properties {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal Resources() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Sollaza.MacDrive.MainApp.Properties.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static string BootCampActiveBody {
            get {
                return ResourceManager.GetString("BootCampActiveBody", resourceCulture);
            }
        }
        
        internal static string BootCampActiveHeadline {
            get {
                return ResourceManager.GetString("BootCampActiveHeadline", resourceCulture);
            }
        }
        
        internal static string CancelButton {
            get {
                return ResourceManager.GetString("CancelButton", resourceCulture);
            }
        }
        
        internal static string Capacity {
            get {
                return ResourceManager.GetString("Capacity", resourceCulture);
            }
        }
        
        internal static string CheckingForUpdatesBody {
            get {
                return ResourceManager.GetString("CheckingForUpdatesBody", resourceCulture);
            }
        }
        
        internal static string CheckingForUpdatesErrorHeadline {
            get {
                return ResourceManager.GetString("CheckingForUpdatesErrorHeadline", resourceCulture);
            }
        }
        
        internal static string CheckingForUpdatesHeadline {
            get {
                return ResourceManager.GetString("CheckingForUpdatesHeadline", resourceCulture);
            }
        }
        
        internal static string DiskAwareInfoUrl {
            get {
                return ResourceManager.GetString("DiskAwareInfoUrl", resourceCulture);
            }
        }
        
        internal static string DriversDidNotStartBody {
            get {
                return ResourceManager.GetString("DriversDidNotStartBody", resourceCulture);
            }
        }
        
        internal static string DriversDidNotStartHeadline {
            get {
                return ResourceManager.GetString("DriversDidNotStartHeadline", resourceCulture);
            }
        }
        
        internal static string DriversDidNotStartItemDiskFilterDriver {
            get {
                return ResourceManager.GetString("DriversDidNotStartItemDiskFilterDriver", resourceCulture);
            }
        }
        
        internal static string DriversDidNotStartItemFileSystemDriver {
            get {
                return ResourceManager.GetString("DriversDidNotStartItemFileSystemDriver", resourceCulture);
            }
        }
        
        internal static string DriversDidNotStartItemMountFilterDriver {
            get {
                return ResourceManager.GetString("DriversDidNotStartItemMountFilterDriver", resourceCulture);
            }
        }
        
        internal static string DriversDidNotStartItemRaidDriver {
            get {
                return ResourceManager.GetString("DriversDidNotStartItemRaidDriver", resourceCulture);
            }
        }
        
        internal static string EnableMacDriveButton {
            get {
                return ResourceManager.GetString("EnableMacDriveButton", resourceCulture);
            }
        }
        
        internal static string FileAndFolderSummary {
            get {
                return ResourceManager.GetString("FileAndFolderSummary", resourceCulture);
            }
        }
        
        internal static string FileSummaryPlural {
            get {
                return ResourceManager.GetString("FileSummaryPlural", resourceCulture);
            }
        }
        
        internal static string FileSummarySingular {
            get {
                return ResourceManager.GetString("FileSummarySingular", resourceCulture);
            }
        }
        
        internal static string FolderSummaryPlural {
            get {
                return ResourceManager.GetString("FolderSummaryPlural", resourceCulture);
            }
        }
        
        internal static string FolderSummarySingular {
            get {
                return ResourceManager.GetString("FolderSummarySingular", resourceCulture);
            }
        }
        
        internal static string FreeUpdateBody {
            get {
                return ResourceManager.GetString("FreeUpdateBody", resourceCulture);
            }
        }
        
        internal static string FreeUpdateHeadline {
            get {
                return ResourceManager.GetString("FreeUpdateHeadline", resourceCulture);
            }
        }
        
        internal static string MacDriveDisabledBody {
            get {
                return ResourceManager.GetString("MacDriveDisabledBody", resourceCulture);
            }
        }
        
        internal static string MacDriveDisabledHeadline {
            get {
                return ResourceManager.GetString("MacDriveDisabledHeadline", resourceCulture);
            }
        }
        
        internal static string NoMacDriveUpdatesBody {
            get {
                return ResourceManager.GetString("NoMacDriveUpdatesBody", resourceCulture);
            }
        }
        
        internal static string NoMacDriveUpdatesHeadline {
            get {
                return ResourceManager.GetString("NoMacDriveUpdatesHeadline", resourceCulture);
            }
        }
        
        internal static string OpenInFileExplorer {
            get {
                return ResourceManager.GetString("OpenInFileExplorer", resourceCulture);
            }
        }
        
        internal static string OpenInWindowsExplorer {
            get {
                return ResourceManager.GetString("OpenInWindowsExplorer", resourceCulture);
            }
        }
        
        internal static string PaidUpdateBody {
            get {
                return ResourceManager.GetString("PaidUpdateBody", resourceCulture);
            }
        }
        
        internal static string PaidUpdateHeadline {
            get {
                return ResourceManager.GetString("PaidUpdateHeadline", resourceCulture);
            }
        }
        
        internal static string ReadOnlyVolume {
            get {
                return ResourceManager.GetString("ReadOnlyVolume", resourceCulture);
            }
        }
        
        internal static string RepairMacDriveButton {
            get {
                return ResourceManager.GetString("RepairMacDriveButton", resourceCulture);
            }
        }
        
        internal static string RetryButton {
            get {
                return ResourceManager.GetString("RetryButton", resourceCulture);
            }
        }
        
        internal static string SafelyRemoveErrorBody {
            get {
                return ResourceManager.GetString("SafelyRemoveErrorBody", resourceCulture);
            }
        }
        
        internal static string SafelyRemoveErrorHeadline {
            get {
                return ResourceManager.GetString("SafelyRemoveErrorHeadline", resourceCulture);
            }
        }
        
        internal static string SafelyRemoveProgressHeadline {
            get {
                return ResourceManager.GetString("SafelyRemoveProgressHeadline", resourceCulture);
            }
        }
        
        internal static string SafelyRemoveSuccessHeadline {
            get {
                return ResourceManager.GetString("SafelyRemoveSuccessHeadline", resourceCulture);
            }
        }
        
        internal static string UnknownVolumeLabel {
            get {
                return ResourceManager.GetString("UnknownVolumeLabel", resourceCulture);
            }
        }
        
        internal static string VisitUpdateButton {
            get {
                return ResourceManager.GetString("VisitUpdateButton", resourceCulture);
            }
        }
    }
}
