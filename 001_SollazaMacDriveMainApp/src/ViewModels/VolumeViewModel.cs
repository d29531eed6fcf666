using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;

namespace Sollaza.MacDrive.MainApp.ViewModels {
	class VolumeViewModel : ViewModelBase {

		readonly Services.Volume _volume;

		#region Native Interop

		[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Auto)]
		private struct SHFILEINFO {
			public IntPtr hIcon;
			public int iIcon;
			public uint dwAttributes;
			[MarshalAs (UnmanagedType.ByValTStr, SizeConst = 260)]
			public string szDisplayName;
			[MarshalAs (UnmanagedType.ByValTStr, SizeConst = 80)]
			public string szTypeName;
		};

		[Flags]
		enum SHGFI : int {
			ICON = 0x000000100,     // get icon
			DISPLAYNAME = 0x000000200,     // get display name
			TYPENAME = 0x000000400,     // get type name
			ATTRIBUTES = 0x000000800,     // get attributes
			ICONLOCATION = 0x000001000,     // get icon location
			EXETYPE = 0x000002000,     // return exe type
			SYSICONINDEX = 0x000004000,     // get system icon index
			LINKOVERLAY = 0x000008000,     // put a link overlay on icon
			SELECTED = 0x000010000,     // show icon in selected state
			ATTR_SPECIFIED = 0x000020000,     // get only specified attributes
			LARGEICON = 0x000000000,     // get large icon
			SMALLICON = 0x000000001,     // get small icon
			OPENICON = 0x000000002,     // get open icon
			SHELLICONSIZE = 0x000000004,     // get shell size icon
			PIDL = 0x000000008,     // pszPath is a pidl
			USEFILEATTRIBUTES = 0x000000010,     // use passed dwFileAttribute
			ADDOVERLAYS = 0x000000020,     // apply the appropriate overlays
			OVERLAYINDEX = 0x000000040,     // Get the index of the overlay
		}

		/// <summary>
		/// Writes a size such as "1.5 GB" into the buffer, with units chosen by the system.
		/// </summary>
		[DllImport ("Shlwapi.dll", CharSet = CharSet.Auto)]
		static extern long StrFormatByteSize (long fileSize, [MarshalAs (UnmanagedType.LPTStr)] StringBuilder buffer, int bufferSize);

		[DllImport ("shell32.dll", CharSet = CharSet.Auto)]
		static extern IntPtr SHGetFileInfo (string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, int cbFileInfo, SHGFI uFlags);

		#endregion

		public VolumeViewModel (Services.Volume volume) {
			_volume = volume;
		}

		internal Services.Volume Volume => _volume;

		/// <summary>
		/// Sorts volumes by their alphabetically first path. A volume with no paths sorts as an
		/// empty string, which puts it first.
		/// </summary>
		public string SortValue => _volume.PathNames
			.OrderBy (p => p)
			.FirstOrDefault () ?? "";

		/// <summary>
		/// Gets a nicely formatted string describing the amount of free space in this volume
		/// </summary>
		/// <returns>A string describing the amount of free space in this volume, or null if this information is not available</returns>
		public string TotalFreeSpaceDisplay {
			get {
				// A negative value is treated as "unknown", and the property then returns null.
				long length = _volume.AvailableFreeSpace;
				if (length < 0)
					return null;
				var buffer = new StringBuilder (256);
				StrFormatByteSize (length, buffer, buffer.Capacity);
				return buffer.ToString ();
			}
		}

		/// <summary>
		/// Gets a nicely formatted string describing the total space on this volume
		/// </summary>
		/// <returns>A string describing the total space on this volume, or null if this information is not available</returns>
		public string TotalSizeDisplay {
			get {
				long length = _volume.TotalSize;
				if (length < 0)
					return null;
				var buffer = new StringBuilder (256);
				StrFormatByteSize (length, buffer, buffer.Capacity);
				return buffer.ToString ();
			}
		}

		public string ImagePath {
			get {
				// Stays as the fixed-disk image when reading the drive details throws, because the
				// catch below swallows the error.
				string resourceName = "diskFixed.png";
				try {
					if (_volume.DriveType == DriveType.CDRom)
						resourceName = "diskCD.png";
					else {
						// just get the generic name for the lion icon and change the 
						// suffix based on if it's a fixed or removable drive
						resourceName = string.Format ("disk{0}.png", _volume.DriveType == DriveType.Removable ? "Removable" : "Fixed");
						// try to collect more information about what type of drive this is by asking win32
						string busType = "";
						// The bus type is left empty when storage details are missing or the bus
						// is not one listed below. That gives names like "diskFixed.png"; a USB
						// removable drive gives "diskRemovableUsb.png".
						if (_volume.Storage != null && _volume.Storage.Device != null) {
							switch (_volume.Storage.Device.BusType) {
								case Services.StorageDescriptor.StorageBusType.Firewire:
									busType = "Firewire";
									break;
								case Services.StorageDescriptor.StorageBusType.Usb:
									busType = "Usb";
									break;
								case Services.StorageDescriptor.StorageBusType.Virtual:
								case Services.StorageDescriptor.StorageBusType.FileBackedVirtual:
									busType = "Virtual";
									break;
							}
						}

						resourceName = string.Format ("disk{0}{1}.png",
						   _volume.DriveType == DriveType.Removable ? "Removable" : "Fixed", busType);
					}
				} catch {
				}

				// A WPF pack-style component path into the MacDrive assembly's resources. Each
				// name built above must exist as an image there.
				return string.Format ("/MacDrive;component/Resources/Images/Disks/{0}", resourceName);
			}
		}

		/// <summary>
		/// Gets the name to show for this volume in a user interface
		/// </summary>
		public string DisplayName {
			get {
				string friendlyName = null;

				// Always true, since friendlyName starts as null, so the shell lookup is always
				// tried first.
				if (string.IsNullOrEmpty (friendlyName)) {
					// Look through the Windows API to get hold of a friendly name
					var pathName = _volume.PathNames.FirstOrDefault ();
					if (pathName != null) {
						var fileInfo = new SHFILEINFO ();
						// The size argument has to be the marshalled struct size, because the
						// shell fills in fixed-length string fields. A zero return means failure,
						// and the fallbacks below then take over.
						if (SHGetFileInfo (
							pathName,
							0,
							ref fileInfo,
							Marshal.SizeOf (fileInfo),
							SHGFI.DISPLAYNAME) != IntPtr.Zero) {
							friendlyName = fileInfo.szDisplayName;
						}
					}
				}
				// The fallback order is shell display name, then volume label, then first path,
				// then a localized "unknown" text. An empty string counts as missing at each step.
				if (string.IsNullOrEmpty (friendlyName))
					friendlyName = _volume.Label;
				if (string.IsNullOrEmpty (friendlyName))
					friendlyName = _volume.PathNames.FirstOrDefault ();
				if (string.IsNullOrEmpty (friendlyName))
					friendlyName = Properties.Resources.UnknownVolumeLabel;

				return friendlyName;
			}
		}

		/// <summary>
		/// Gets a string showing disk size and disk free space in a nicely formatted form.
		/// </summary>
		/// <returns>A string showing disk size and free space in a nicely formatted form</returns>
		public string SizeSummary {
			get {
				long length = _volume.TotalSize;
				// Returns null in the same case as TotalSizeDisplay, so a volume of unknown size
				// gets no capacity line at all.
				if (length < 0)
					return null;
				return string.Format (Properties.Resources.Capacity, TotalSizeDisplay, TotalFreeSpaceDisplay);
			}
		}

		public string FileSystem => _volume.FileSystem;

		public string FileSummary {
			get {
				// File and folder counts are read only for MacDrive volumes. A count of exactly 1
				// picks the singular resource string.
				if (!_volume.IsMacDriveVolume)
					return null;
				var info = _volume.GetVolumeInformation ();
				var files = string.Format (
					info.FilesOnDisk == 1 ? Properties.Resources.FileSummarySingular : Properties.Resources.FileSummaryPlural,
					info.FilesOnDisk);
				var folders = string.Format (
					info.FoldersOnDisk == 1 ? Properties.Resources.FolderSummarySingular : Properties.Resources.FolderSummaryPlural,
					info.FoldersOnDisk);
				return string.Format (Properties.Resources.FileAndFolderSummary, files, folders);
			}
		}

		/// <summary>
		/// Gets a string detailing what information is available about the volume
		/// </summary>
		/// <returns>A string detailing what space and file system information is available about this volume</returns>
		public string VolumeSummary {
			get {
				// A volume with no path gets no summary. The lines that are null are then dropped,
				// and the rest are joined with newlines.
				if (Volume.PathNames.FirstOrDefault () == null)
					return null;
				var fileSystemInfo = new[] { FileSystem, Volume.IsReadOnly ? Properties.Resources.ReadOnlyVolume : null };
				var rawResult = new[] { SizeSummary, FileSummary, string.Join (", ", fileSystemInfo.Where (p => p != null)) };
				var filteredResult = rawResult.Where (p => p != null);
				return string.Join ("\n", filteredResult);
			}
		}

		/// <summary>
		/// Gets a user-friendly name for this volume's storage device
		/// </summary>
		public string StorageSummary {
			get {
				// Null when the storage details or the device are missing, as in ImagePath.
				var device = _volume.Storage != null ? _volume.Storage.Device : null;
				if (device == null)
					return null;
				if (device.BusType == Services.StorageDescriptor.StorageBusType.Usb || device.BusType == Services.StorageDescriptor.StorageBusType.Firewire)
					return device.Product;
				return null;
			}
		}

		/// <summary>
		/// Gets the label to show for the "Open in Windows" button
		/// </summary>
		public string OpenInWindowsDisplayName {
			get {
				var windows7version = new Version (6, 1);
				// Windows versions newer than 6.1 use the "File Explorer" wording; 6.1 and older
				// keep "Windows Explorer".
				if (Environment.OSVersion.Version > windows7version)
					return Properties.Resources.OpenInFileExplorer;
				else
					return Properties.Resources.OpenInWindowsExplorer;
			}
		}

		public bool IsDiskAwareInstalled => Services.InstalledProductInfo.IsDiskAwareInstalled;

		/// <summary>
		/// Gets whether this mounted volume requires safe removal due to pending file system writes
		/// </summary>
		public bool RequiresSafeRemoval => Volume.RequiresSafeRemoval;

		/// <summary>
		/// Gets whether this mounted volume is a read-only volume
		/// </summary>
		public bool IsReadOnly => Volume.IsReadOnly;
	}

	class CheckableVolumeViewModel : VolumeViewModel {

		bool _isChecked;

		public CheckableVolumeViewModel (Services.Volume volume)
			: base (volume) {
		}

		/// <summary>
		/// Raises the change notification on every set, even when the value has not changed.
		/// </summary>
		public bool IsChecked {
			get { return _isChecked; }
			set {
				_isChecked = value;
				this.OnPropertyChanged ("IsChecked");
			}
		}
	}
}
