/*
 * Base class for the storage descriptors, with a two-step IOCTL_STORAGE_QUERY_PROPERTY query.
 * QueryProperty first asks for only the 8-byte descriptor header to learn the full Size, then
 * allocates that many bytes and repeats the query into them. It hands the filled HGlobal to the
 * derived class, which owns it and must dispose it. ReadStringAnsi resolves the offset-based
 * strings that some descriptors carry after their fixed fields.
 */
using System;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal abstract class StorageDescriptor
    {
        private const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;

        #region IO Control

        /// <summary>
        /// Overload for the sizing call: the output is a header struct passed by reference, so no
        /// native buffer is needed.
        /// </summary>
        [DllImport("kernel32.dll",
            SetLastError = true,
            CharSet = CharSet.Auto,
            ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(
            Microsoft.Win32.SafeHandles.SafeFileHandle hDevice,
            uint dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer,
            int nInBufferSize,
            ref STORAGE_DESCRIPTOR_HEADER lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        /// <summary>
        /// Overload for the second call, which writes into an unmanaged buffer of the size the
        /// first call reported.
        /// </summary>
        [DllImport("kernel32.dll",
            SetLastError = true,
            CharSet = CharSet.Auto,
            ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(
            Microsoft.Win32.SafeHandles.SafeFileHandle hDevice,
            uint dwIoControlCode,
            ref STORAGE_PROPERTY_QUERY lpInBuffer,
            int nInBufferSize,
            IntPtr lpOutBuffer,
            int nOutBufferSize,
            out int lpBytesReturned,
            IntPtr lpOverlapped);

        #endregion

        #region Structures

        /// <summary>
        /// StorageDeviceProperty is 0 and StorageAdapterProperty is 1 by implicit numbering.
        /// </summary>
        protected enum STORAGE_PROPERTY_ID
        {
            StorageDeviceProperty = 0,
            StorageAdapterProperty,
        }

        private enum STORAGE_QUERY_TYPE
        {
            PropertyStandardQuery = 0,
            PropertyExistsQuery,
        }

        /// <summary>
        /// Marshal.SizeOf gives 12 bytes: two 4-byte fields plus one byte, padded to 4-byte
        /// alignment.
        /// </summary>
        private struct STORAGE_PROPERTY_QUERY
        {
            [MarshalAs(UnmanagedType.U4)]
            public STORAGE_PROPERTY_ID PropertyId;
            [MarshalAs(UnmanagedType.U4)]
            public STORAGE_QUERY_TYPE QueryType;
            [MarshalAs(UnmanagedType.U1)]
            public byte AdditionalParameters;
        }

        public enum StorageBusType : byte
        {
            Unknown             = 0x00,
            Scsi                = 0x01,
            Atapi               = 0x02,
            Ata                 = 0x03,
            Firewire            = 0x04,
            Ssa                 = 0x05,
            Fibre               = 0x06,
            Usb                 = 0x07,
            RAID                = 0x08,
            iScsi               = 0x09,
            Sas                 = 0x0A,
            Sata                = 0x0B,
            Sd                  = 0x0C,
            Mmc                 = 0x0D,
            Virtual             = 0x0E,
            FileBackedVirtual   = 0x0F,
        }

        private struct STORAGE_DESCRIPTOR_HEADER
        {
            public UInt32 Version;
            public UInt32 Size;
        }

        #endregion

        private readonly String _deviceName;

        protected StorageDescriptor(String deviceName)
        {
            _deviceName = deviceName;
        }

        /// <summary>
        /// Offsets count from the start of the descriptor buffer, and 0 means the string is absent.
        /// TrimEnd with an empty array removes trailing whitespace, so a value of only spaces also
        /// comes back as null.
        /// </summary>
        protected String ReadStringAnsi(IntPtr basePtr, Int32 offset)
        {
            if (offset == 0)
            {
                return null;
            }
            var ret = Marshal.PtrToStringAnsi(IntPtr.Add(basePtr, offset));
            ret = ret.TrimEnd(new char[0]);
            return ret.Length == 0 ? null : ret;
        }

        protected HGlobal QueryProperty(STORAGE_PROPERTY_ID storagePropertyID)
        {
            // Desired access 0 requests no read or write rights; the handle is used only for these
            // query IOCTLs.
            using (var file = NativeFile.Create(_deviceName, 0, NativeFile.EFileShare.Read | NativeFile.EFileShare.Write | NativeFile.EFileShare.Delete, NativeFile.ECreationDisposition.OpenExisting, NativeFile.EFileAttributes.Normal))
            {
                var query = new STORAGE_PROPERTY_QUERY { PropertyId = storagePropertyID, QueryType = STORAGE_QUERY_TYPE.PropertyStandardQuery };
                STORAGE_DESCRIPTOR_HEADER header = default(STORAGE_DESCRIPTOR_HEADER);
                Int32 cbBytesReturned;
                if (!DeviceIoControl(file.Handle, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf(query), ref header, Marshal.SizeOf(header), out cbBytesReturned, IntPtr.Zero))
                {
                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                }
                // header.Size is the full length the driver needs for this property, including any
                // variable data after the fixed fields.
                var ret = HGlobal.Alloc((int)header.Size);
                try
                {
                    if (!DeviceIoControl(file.Handle, IOCTL_STORAGE_QUERY_PROPERTY, ref query, Marshal.SizeOf(query), ret.Handle, ret.Size, out cbBytesReturned, IntPtr.Zero))
                    {
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }
                    return ret;
                }
                catch
                {
                    ret.Dispose();
                    throw;
                }
            }
        }
    }
}
