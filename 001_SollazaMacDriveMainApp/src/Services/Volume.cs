/*
 * Wraps one Windows volume, identified by the volume name it is built with, and answers questions
 * about it through Win32, SetupAPI and configuration manager calls. Most members first resolve the
 * volume's first mount path through PathNames. They then either read a DriveInfo built on that
 * path or open the volume as a device path; the DriveInfo-backed values are read fresh on each
 * access. Partition, Storage, the marker file check and the file system flags are cached in fields
 * until ClearCachedProperties drops them. The safe removal region matches the volume's storage
 * device number to a device interface, walks up the device tree to a removable ancestor and asks
 * for it to be ejected.
 */
using Sollaza.MacDrive.MainApp.Services.MacDriveAPI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Sollaza.MacDrive.MainApp.Services
{
	public class Volume
	{
		// This class does lots of nasty P/Invoke stuff.

		readonly string _name;

		/// <summary>
		/// Lazily filled caches, where null or no value means not yet read; ClearCachedProperties
		/// resets all four, and being protected it can only be called from this class or a
		/// subclass.
		/// </summary>
		Partition _partition;
		Storage _storage;
		bool? _isMacDriveVolume;
		FileSystemFeature? _fsFeatures;

		/// <summary>
		/// The name is kept exactly as given and serves both as identity for Equals and GetHashCode
		/// and as the input to GetVolumePathNamesForVolumeName.
		/// </summary>
		internal Volume(string name)
		{
			_name = name;
		}

		public string Name
		{
			get { return _name; }
		}

		/// <summary>
		/// Drops the cached partition, storage, marker check and file system flags, so each is read
		/// again on its next access.
		/// </summary>
		protected void ClearCachedProperties()
		{
			_partition = null;
			_storage = null;
			_isMacDriveVolume = null;
			_fsFeatures = null;
		}

		public override bool Equals(object obj)
		{
			// Comparing runtime types means a subclass instance never equals a plain Volume with
			// the same name.
			if (obj == null || GetType() != obj.GetType())
				return false;

			var volume = (Volume)obj;
			return _name.Equals(volume._name, StringComparison.InvariantCultureIgnoreCase);
		}

		public override int GetHashCode()
		{
			// Case-insensitive like Equals, so equal volumes share a hash code.
			return StringComparer.InvariantCultureIgnoreCase.GetHashCode(_name);
		}

		public override string ToString()
		{
			return _name;
		}

		// File system / DriveInfo

		public IEnumerable<string> PathNames
		{
			// The first call passes no buffer and only reports the needed length in characters;
			// the second fills a buffer of that size. The API returns null-separated paths, but
			// StringBuilder marshalling stops at the first null, so at most one path is yielded.
			// As an iterator it calls the API again on every enumeration, and yields nothing if
			// the volume has no mount path or a call fails.
			get
			{
				uint count;
				GetVolumePathNamesForVolumeName(_name, null, 0, out count);

				if (count > 0)
				{
					var buffer = new StringBuilder((int)count);
					if (GetVolumePathNamesForVolumeName(_name, buffer, (uint)buffer.Capacity, out count) && buffer.Length > 0)
						yield return buffer.ToString();
				}
			}
		}

		/// <summary>
		/// Builds a new DriveInfo from the first mount path on every call, or returns null when
		/// there is none; the properties below check for null, and most also check IsReady, before
		/// reading values.
		/// </summary>
		internal DriveInfo GetDriveInfo()
		{
			var rootPath = PathNames.FirstOrDefault();
			if (string.IsNullOrEmpty(rootPath))
				return null;

			return new DriveInfo(rootPath);
		}

		public long AvailableFreeSpace
		{
			get
			{
				var driveInfo = GetDriveInfo();
				// -1 stands for "unknown" when the volume has no mount path or is not ready.
				// TotalFreeSpace and TotalSize follow the same rule.
				return (driveInfo != null && driveInfo.IsReady ? driveInfo.AvailableFreeSpace : -1);
			}
		}

		public string FileSystem
		{
			get
			{
				var driveInfo = GetDriveInfo();
				// null means the format could not be read, either because there is no mount path
				// or the drive is not ready; Label follows the same rule.
				return (driveInfo != null && driveInfo.IsReady ? driveInfo.DriveFormat : null);
			}
		}

		public DriveType DriveType
		{
			get
			{
				// A volume with no mount path has no root directory.
				var driveInfo = GetDriveInfo();
				return (driveInfo != null ? driveInfo.DriveType : DriveType.NoRootDirectory);
			}
		}

		public bool IsReady
		{
			get
			{
				var driveInfo = GetDriveInfo();
				return driveInfo != null && driveInfo.IsReady;
			}
		}

		public long TotalFreeSpace
		{
			get
			{
				var driveInfo = GetDriveInfo();
				return (driveInfo != null && driveInfo.IsReady ? driveInfo.TotalFreeSpace : -1);
			}
		}

		public long TotalSize
		{
			get
			{
				var driveInfo = GetDriveInfo();
				return (driveInfo != null && driveInfo.IsReady ? driveInfo.TotalSize : -1);
			}
		}

		public string Label
		{
			get
			{
				var driveInfo = GetDriveInfo();
				return (driveInfo != null && driveInfo.IsReady ? driveInfo.VolumeLabel : null);
			}
		}

		/// <summary>
		/// Turns the first mount path into a device path by trimming trailing backslashes and
		/// prefixing \\.\, so E:\ becomes \\.\E: ; null when the volume has no mount path.
		/// Partition and Storage are opened through this name.
		/// </summary>
		string FileHandleName
		{
			get
			{
				var path = PathNames.FirstOrDefault();
				return (path != null ? string.Format(@"\\.\{0}", path.TrimEnd(new[] { '\\' })) : null);
			}
		}

		internal Partition Partition
		{
			// Built once on first access. A null result is built again on the next access.
			get { return _partition ?? (_partition = GetPartition()); }
		}

		Partition GetPartition()
		{
			var name = FileHandleName;
			return (name != null ? Partition.FromDeviceName(name) : null);
		}

        internal Storage Storage
        {
            // Cached like Partition, so a null result is not stored and is looked up again next
            // time.
            get { return _storage ?? (_storage = GetStorage()); }
        }

        Storage GetStorage()
        {
            var name = FileHandleName;
            return (name != null ? Storage.FromDeviceName(name) : null);
        }

        internal bool IsMacDriveVolume
        {
            // Unlike Partition and Storage, the nullable field stores false as well as true, so
            // the marker file is probed only once until ClearCachedProperties resets it.
            get { return (_isMacDriveVolume ?? (_isMacDriveVolume = GetIsMacDriveVolume())).Value; }
        }

        bool GetIsMacDriveVolume()
        {
            // A volume that is not ready or has no mount path yields false without opening
            // anything.
            if (!IsReady)
                return false;

            var path = PathNames.FirstOrDefault();
            if (path == null)
                return false;

            // The test is only whether the file named by
            // StreamNames.HFS_INFORMATION_STREAM_FILENAME under the root opens for reading with
            // OpenExisting; its contents are not read and the using block closes the handle at
            // once. A null from TryCreate, which using accepts, gives false.
            var filePath = Path.Combine(path, StreamNames.HFS_INFORMATION_STREAM_FILENAME);
            using (var streamFile = NativeFile.TryCreate(filePath, NativeFile.EFileAccess.GenericRead, NativeFile.EFileShare.Read, NativeFile.ECreationDisposition.OpenExisting, NativeFile.EFileAttributes.Normal))
            {
                if (streamFile != null)
                {
                    return true;
                }
            }
            return false;
        }

		/// <summary>
		/// Opens the same file as GetIsMacDriveVolume, but with OpenAlways, and decodes it with
		/// ReadStruct into a MacDriveInformationStream. When TryCreate returns null the default
		/// struct is returned, so callers cannot tell a failed open from an all-default record.
		/// Nothing is cached.
		/// </summary>
		internal MacDriveInformationStream GetVolumeInformation()
		{
			var path = PathNames.FirstOrDefault();
            string filePath = Path.Combine(path, StreamNames.HFS_INFORMATION_STREAM_FILENAME);
			using (var streamFile = NativeFile.TryCreate(filePath, NativeFile.EFileAccess.GenericRead, NativeFile.EFileShare.Read, NativeFile.ECreationDisposition.OpenAlways, NativeFile.EFileAttributes.Normal))
			{
				if (streamFile != null)
				{
					return streamFile.ReadStruct<MacDriveInformationStream>();
				}
				else
				{
					return default(MacDriveInformationStream);
				}
			}
		}

        FileSystemFeature FSFeatures
        {
            get
            {
                // Flags are stored only after GetVolumeInformation succeeds on a ready volume; a
                // volume that is not ready or a failed call leaves the field empty, so the query
                // is retried on each access.
                if (!_fsFeatures.HasValue && IsReady)
                {
                    var path = PathNames.FirstOrDefault();
                    uint serialNumber, maxComponentLength;
                    FileSystemFeature features;
                    if (path != null && GetVolumeInformation(path, null, 0, out serialNumber, out maxComponentLength, out features, null, 0))
                        _fsFeatures = features;
                }

                // Until flags are stored no flag is set, so IsReadOnly reads false for a volume
                // whose flags could not be read.
                return _fsFeatures ?? default(FileSystemFeature);
            }
        }

        public bool IsReadOnly
        {
            get { return FSFeatures.HasFlag(FileSystemFeature.ReadOnlyVolume); }
        }

		// WIN32 API

		[DllImport("kernel32.dll", SetLastError = true)]
		static extern bool GetVolumePathNamesForVolumeName(
            string lpszVolumeName,
            [Out]
            StringBuilder lpszVolumePathNames,
			uint cchBufferLength,
			out uint lpcchReturnLength);

		[DllImport("kernel32.dll")]
		static extern IntPtr FindFirstVolumeMountPoint(
            string lpszRootPathName,
            [Out]
            StringBuilder lpszVolumeMountPoint,
			uint cchBufferLength);

		[DllImport("kernel32.dll")]
		static extern bool FindNextVolumeMountPoint(
			IntPtr hFindVolumeMountPoint,
            [Out]
            StringBuilder lpszVolumeMountPoint,
            uint cchBufferLength);

		[DllImport("kernel32.dll")]
		static extern bool FindVolumeMountPointClose(
			IntPtr hFindVolumeMountPoint);

        [DllImport("kernel32.dll")]
        public static extern DriveType GetDriveType(
            [MarshalAs(UnmanagedType.LPStr)] string lpRootPathName
        );

        /// <summary>
        /// Maps a drive name such as E: to the device path it links to and returns the number of
        /// characters stored, 0 on failure; IsFloppy relies on it.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint QueryDosDevice(
            string lpDeviceName,
            StringBuilder lpTargetPath,
            int ucchMax
        );

        /// <summary>
        /// Interface class GUIDs passed to SetupDiGetClassDevs; GetRemovableDeviceInstances chooses
        /// one from the drive type.
        /// </summary>
        static readonly Guid GUID_DEVINTERFACE_FLOPPY = Guid.Parse("53F56311-B6BF-11D0-94F2-00A0C91EFB8B");
        static readonly Guid GUID_DEVINTERFACE_DISK = Guid.Parse("53F56307-B6BF-11D0-94F2-00A0C91EFB8B");
        static readonly Guid GUID_DEVINTERFACE_CDROM = Guid.Parse("53F56308-B6BF-11D0-94F2-00A0C91EFB8B");
        /// <summary>
        /// The value SetupDiGetClassDevs returns on failure.
        /// </summary>
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// FSFeatures passes null buffers with zero sizes because it needs only the flags; the
        /// serial number and maximum component length are discarded.
        /// </summary>
        [DllImport("Kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool GetVolumeInformation(
            string RootPathName,
            StringBuilder VolumeNameBuffer,
            int VolumeNameSize,
            out uint VolumeSerialNumber,
            out uint MaximumComponentLength,
            out FileSystemFeature FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            int nFileSystemNameSize);

        [Flags]
        public enum FileSystemFeature : uint
        {
            /// <summary>
            /// The file system supports case-sensitive file names.
            /// </summary>
            CaseSensitiveSearch = 1,
            /// <summary>
            /// The file system preserves the case of file names when it places a name on disk.
            /// </summary>
            CasePreservedNames = 2,
            /// <summary>
            /// The file system supports Unicode in file names as they appear on disk.
            /// </summary>
            UnicodeOnDisk = 4,
            /// <summary>
            /// The file system preserves and enforces access control lists (ACL).
            /// </summary>
            PersistentACLS = 8,
            /// <summary>
            /// The file system supports file-based compression.
            /// </summary>
            FileCompression = 16,
            /// <summary>
            /// The file system supports disk quotas.
            /// </summary>
            VolumeQuotas = 32,
            /// <summary>
            /// The file system supports sparse files.
            /// </summary>
            SupportsSparseFiles = 64,
            /// <summary>
            /// The file system supports re-parse points.
            /// </summary>
            SupportsReparsePoints = 128,
            /// <summary>
            /// The specified volume is a compressed volume.
            /// </summary>
            VolumeIsCompressed = 0x8000,
            /// <summary>
            /// The file system supports object identifiers.
            /// </summary>
            SupportsObjectIDs = 0x10000,
            /// <summary>
            /// The file system supports the Encrypted File System (EFS).
            /// </summary>
            SupportsEncryption = 0x20000,
            /// <summary>
            /// The file system supports named streams.
            /// </summary>
            NamedStreams = 0x40000,
            /// <summary>
            /// The specified volume is read-only.
            /// </summary>
            ReadOnlyVolume = 0x80000,
            /// <summary>
            /// The specified volume supports a single sequential write.
            /// </summary>
            SequentialWriteOnce = 0x100000,
            /// <summary>
            /// The specified volume supports transactions.
            /// </summary>
            SupportsTransactions = 0x200000,
        }

        /// <summary>
        /// Sequential layout matches the three DWORDs the device number IOCTL writes; only
        /// DeviceNumber is read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct STORAGE_DEVICE_NUMBER
        {
            public uint DeviceType;
            public uint DeviceNumber;
            public uint PartitionNumber;
        }

        /// <summary>
        /// PRESENT limits the list to devices attached now; DEVICEINTERFACE makes the GUID an
        /// interface class.
        /// </summary>
        [Flags]
        enum DIGCF : int
        {
            PRESENT = 2,
            DEVICEINTERFACE = 16,
        }

        // SetupDiEnumDeviceInterfaces

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr hDevInfo,
            ref SP_DEVINFO_DATA devInfo,
            ref Guid interfaceClassGuid,
            uint memberIndex,
            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        /// <summary>
        /// IntPtr overload so IntPtr.Zero can be passed when no device filter is wanted, as the
        /// enumeration loop does.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetupDiEnumDeviceInterfaces(
            IntPtr hDevInfo,
            IntPtr devInfo,
            ref Guid interfaceClassGuid,
            uint memberIndex,
            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData);

        /// <summary>
        /// The caller sets cbSize to the marshalled size before each enumeration call; the API
        /// fills the other fields.
        /// </summary>
        struct SP_DEVICE_INTERFACE_DATA
        {
            public int cbSize;
            public Guid interfaceClassGuid;
            public int flags;
            private UIntPtr reserved;
        }

        // SetupDiGetDeviceInterfaceDetail

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr hDevInfo,
            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData,
            int deviceInterfaceDetailDataSize,
            out int requiredSize,
            ref SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// Overload for the size probe, where no SP_DEVINFO_DATA is wanted.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern bool SetupDiGetDeviceInterfaceDetail(
            IntPtr hDevInfo,
            ref SP_DEVICE_INTERFACE_DATA deviceInterfaceData,
            IntPtr deviceInterfaceDetailData,
            int deviceInterfaceDetailDataSize,
            out int requiredSize,
            IntPtr deviceInfoData);

        /// <summary>
        /// devInst, filled by the second detail call, is the device tree node that
        /// GetRemovableDeviceInstance starts its walk from.
        /// </summary>
        struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        // SetupDiGetClassDevs

        [DllImport("setupapi.dll", CharSet = CharSet.Auto)]
        static extern IntPtr SetupDiGetClassDevs(
            ref Guid ClassGuid,
            [MarshalAs(UnmanagedType.LPTStr)] string Enumerator,
            IntPtr hwndParent,
            DIGCF Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        static extern Boolean SetupDiDestroyDeviceInfoList(
            IntPtr DeviceInfoSet);

        /// <summary>
        /// Capability bits read from a device node; GetRemovableDeviceInstance tests REMOVABLE.
        /// </summary>
        [Flags]
        enum CM_DEVCAP : int
        {
            LOCKSUPPORTED = 0x00000001,
            EJECTSUPPORTED = 0x00000002,
            REMOVABLE = 0x00000004,
            DOCKDEVICE = 0x00000008,
            UNIQUEID = 0x00000010,
            SILENTINSTALL = 0x00000020,
            RAWDEVICEOK = 0x00000040,
            SURPRISEREMOVALOK = 0x00000080,
            HARDWAREDISABLED = 0x00000100,
            NONDYNAMIC = 0x00000200,
        }

        /// <summary>
        /// Configuration manager result; every value other than SUCCESS is treated as failure.
        /// </summary>
        enum CR : int
        {
            SUCCESS = 0x00000000
        }

        enum CM_DRP : int
        {
            CAPABILITIES = 0x00000010,  // CAPABILITIES  (R/W)
        }

        /// <summary>
        /// Succeeds when the eject request goes through; otherwise the veto type and name tell what
        /// blocked it.
        /// </summary>
        [DllImport("setupapi.dll")]
        static extern CR CM_Request_Device_Eject(UInt32 dnDevInst, out Int32 pVetoType, StringBuilder pszVetoName, Int32 ulNameLength, Int32 ulFlags);

        [DllImport("setupapi.dll")]
        static extern CR CM_Get_Parent(out uint pdnDevInst, uint dnDevInst, int ulFlags);

        [DllImport("setupapi.dll")]
        static extern CR CM_Get_DevNode_Registry_Property(uint deviceInstance, CM_DRP property, out RegistryValueKind pulRegDataType, out CM_DEVCAP buffer, ref int length, int flags);

        #region Safe remove

        public bool RequiresSafeRemoval
        {
            get
            {
                // Any exception while finding device instances becomes false, so the property does
                // not throw; true means at least one removable ancestor was found.
                try
                {
                    return GetRemovableDeviceInstances().Count() > 0;
                }
                catch
                {
                    return false;
                }
            }
        }

        public bool SafelyRemove()
        {
            var succeeded = true;

            var devinsts = GetRemovableDeviceInstances();
            foreach (var devinst in devinsts)
            {
                // The && short-circuits, so after the first instance that fails to eject the rest
                // are not tried; an empty list gives true.
                succeeded = succeeded && SafelyRemoveDeviceInstance(devinst);
            }

            return succeeded;
        }

        /// <summary>
        /// Walks up the device tree from deviceInstance until a node reports REMOVABLE and returns
        /// that node; if the disk node lacks the flag and its parent has it, the parent is
        /// returned. Returns null when a capability read fails or CM_Get_Parent fails at the top of
        /// the tree.
        /// </summary>
        uint? GetRemovableDeviceInstance(uint deviceInstance)
        {
            CR cr;
            do
            {
                // buflen is reset on each pass because the call overwrites it; the capability
                // value is one 4-byte DWORD.
                int buflen = sizeof(int);
                cr = CM_Get_DevNode_Registry_Property(deviceInstance, CM_DRP.CAPABILITIES, out RegistryValueKind regtype, out CM_DEVCAP capability, ref buflen, 0);
                
                if (cr != CR.SUCCESS)
                    break;

                if (capability.HasFlag(CM_DEVCAP.REMOVABLE))
                    return deviceInstance;

                cr = CM_Get_Parent(out deviceInstance, deviceInstance, 0);
            } while (cr == CR.SUCCESS);

            return null;
        }

        bool SafelyRemoveDeviceInstance(uint devinst)
        {
            // Up to 10 attempts with a half-second sleep after each failure, so a vetoed device
            // blocks the caller about 5 seconds before false is returned. The veto name is filled
            // but never read.
            for (int i = 1; i <= 10; i++)
            {
                var vetoName = new StringBuilder(256);
                Int32 vetoType;

                var cr = CM_Request_Device_Eject(devinst, out vetoType, vetoName, vetoName.Capacity, 0);
                if (cr == CR.SUCCESS)
                {
                    return true;
                }

                Thread.Sleep(TimeSpan.FromSeconds(0.5));
            }

            return false;
        }

        bool IsFloppy
        {
            get
            {
                var path = PathNames.FirstOrDefault();
                if (path == null)
                    return false;

                // QueryDosDevice takes the drive name without the trailing backslash, so E:\ is
                // trimmed to E: before the lookup.
                path = path.TrimEnd(new[] { '\\' });

                var builder = new StringBuilder(256);
                if (QueryDosDevice(path, builder, builder.Capacity) == 0)
                {
                    return false;
                }

                // A device path containing \Floppy marks a floppy; no mount path or a failed
                // lookup gives false.
                return builder.ToString().Contains(@"\Floppy");
            }
        }

        /// <summary>
        /// Opens the volume as a device, such as \\.\E:, with no access rights and read and write
        /// sharing, then asks for its storage device number. Returns -1 when there is no mount
        /// path; GetRemovableDeviceInstances compares the result with each device interface's
        /// number.
        /// </summary>
        int GetStorageDeviceNumber()
        {
            if( !PathNames.Any() )
            {
                return -1;
            }           

            var deviceName = @"\\.\" + PathNames.First().TrimEnd(new[] { '\\' });
            using (var volume = NativeFile.Create(deviceName, NativeFile.EFileAccess.None, NativeFile.EFileShare.Read | NativeFile.EFileShare.Write, NativeFile.ECreationDisposition.OpenExisting, NativeFile.EFileAttributes.Normal))
            {
                using (var outBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER))))
                {
                    volume.DeviceIoControl((uint)IOCTL_STORAGE.GET_DEVICE_NUMBER, null, outBuffer);
                    var deviceNumber = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(outBuffer.Handle, typeof(STORAGE_DEVICE_NUMBER));
                    return (int)deviceNumber.DeviceNumber; // Intentional: use int not uint.
                }
            }
        }


        /// <summary>
        /// Picks an interface class from the drive type, lists present interfaces of that class,
        /// opens each, keeps those whose storage device number equals the volume's and maps each to
        /// its nearest removable ancestor. Returns an empty list when there is no mount path, the
        /// device number is -1, the drive type is not removable, fixed or CD-ROM, or the device
        /// list cannot be built.
        /// </summary>
        List<uint> GetRemovableDeviceInstances()
        {
            var result = new List<uint>();

            var rootPath = PathNames.FirstOrDefault();
            if (rootPath == null)
                return result;

            var deviceNumber = GetStorageDeviceNumber();
            if (deviceNumber == -1)
                return result;

            var floppy = IsFloppy;

            var driveType = GetDriveType(rootPath);
            var guid = default(Guid);

            switch (driveType)
            {
                case DriveType.Removable:
                    // A removable drive whose device path names a floppy is searched under the
                    // floppy class, any other removable drive under the disk class.
                    if (floppy)
                        guid = GUID_DEVINTERFACE_FLOPPY;
                    else
                        guid = GUID_DEVINTERFACE_DISK;
                    break;

                case DriveType.Fixed:
                    guid = GUID_DEVINTERFACE_DISK;
                    break;

                case DriveType.CDRom:
                    guid = GUID_DEVINTERFACE_CDROM;
                    break;

                default:
                    return result;
            }

            // The device information list is freed in the finally block below once enumeration
            // ends, even if an exception escapes.
            var devInfo = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, DIGCF.PRESENT | DIGCF.DEVICEINTERFACE);
            if (devInfo == INVALID_HANDLE_VALUE)
            {
                return result;
            }

            // Enumerate devices.

            try
            {
                // Ends when SetupDiEnumDeviceInterfaces reports no interface at the current index.
                for (uint device = 0; ; device++)
                {
                    var deviceInterfaceData = new SP_DEVICE_INTERFACE_DATA();
                    deviceInterfaceData.cbSize = Marshal.SizeOf(deviceInterfaceData);

                    if (!SetupDiEnumDeviceInterfaces(devInfo, IntPtr.Zero, ref guid, device, ref deviceInterfaceData))
                        break;

                    // Find required size

                    int requiredSize = 0;
                    // Probe call with no buffer: its return value is ignored and only
                    // requiredSize, the byte size of the detail structure including the path, is
                    // used.
                    SetupDiGetDeviceInterfaceDetail(devInfo, ref deviceInterfaceData, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);

                    // A device that reports no size is skipped rather than ending the loop.
                    if (requiredSize <= 0)
                        continue; // Skip over this device.

                    using (var requiredSizeBuffer = HGlobal.Alloc(requiredSize))
                    {
                        // Ugly trick to get around a constant limitation.
                        var x64 = (IntPtr.Size == 8);
                        // The first DWORD of the detail buffer is its cbSize field, which the API
                        // checks against the fixed part of the detail structure; that size differs
                        // with pointer size and packing, hence 8 for 64-bit processes and 6 for
                        // 32-bit.
                        Marshal.WriteInt32(requiredSizeBuffer.Handle, x64 ? 8 : 6);

                        var devinfo = new SP_DEVINFO_DATA();
                        devinfo.cbSize = Marshal.SizeOf(devinfo);

                        if (SetupDiGetDeviceInterfaceDetail(devInfo, ref deviceInterfaceData, requiredSizeBuffer.Handle, requiredSize, out requiredSize, ref devinfo))
                        {
                            // The device path string starts right after the 4-byte cbSize field.
                            var devicePath = Marshal.PtrToStringUni(requiredSizeBuffer.Handle + sizeof(int));
                            using (var handle = NativeFile.Create(devicePath, NativeFile.EFileAccess.None, NativeFile.EFileShare.Read | NativeFile.EFileShare.Write, NativeFile.ECreationDisposition.OpenExisting, NativeFile.EFileAttributes.Normal))
                            {
                                using (var outBuffer = HGlobal.Alloc(Marshal.SizeOf(typeof(STORAGE_DEVICE_NUMBER))))
                                {
                                    handle.DeviceIoControl((uint)IOCTL_STORAGE.GET_DEVICE_NUMBER, null, outBuffer);
                                    var devnum = (STORAGE_DEVICE_NUMBER)Marshal.PtrToStructure(outBuffer.Handle, typeof(STORAGE_DEVICE_NUMBER));

                                    // DeviceNumber is uint and deviceNumber is int; both widen to
                                    // long, so they compare by numeric value.
                                    if (devnum.DeviceNumber == deviceNumber)
                                    {
                                        var removableDeviceInstance = GetRemovableDeviceInstance(devinfo.devInst);

                                        if (removableDeviceInstance != null)
                                        {
                                            result.Add(removableDeviceInstance.Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(devInfo);
            }

            return result;
        }

        #endregion
	}
}
