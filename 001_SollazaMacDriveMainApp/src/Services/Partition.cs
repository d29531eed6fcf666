/*
 * Asks Windows for the layout of one partition with IOCTL_DISK_GET_PARTITION_INFO_EX and builds a
 * PartitionMBR or PartitionGPT from the answer. FromDeviceName opens the device with no read or
 * write access, fills a buffer big enough for either partition style, reads the leading style
 * field and then maps the whole buffer onto the matching structure. The base class keeps the
 * fields the two styles share, which come from the common PARTITION_INFORMATION_EX header.
 */
using System;
using System.Runtime.InteropServices;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal abstract class Partition
    {
        private const uint IOCTL_DISK_GET_PARTITION_INFO_EX = 0x00070048;

        #region Structures

        /// <summary>
        /// Marshalled as a 4-byte int with MBR = 0, GPT = 1 and RAW = 2, matching the first field
        /// of the IOCTL's output.
        /// </summary>
        protected internal enum PARTITION_STYLE
        {
            MBR,
            GPT,
            RAW,
        }

        /// <summary>
        /// Shared header. Both style-specific structs embed it as their first field, so its
        /// marshalled size, padded to 8-byte alignment, sets where the style-specific fields start.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected internal struct PARTITION_INFORMATION_EX
        {
            public PARTITION_STYLE PartitionStyle;
            public Int64 StartingOffset;
            public Int64 PartitionLength;
            public UInt32 PartitionNumber;
            [MarshalAs(UnmanagedType.U1)]
            public bool RewritePartition;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        protected internal struct PARTITION_INFORMATION_GPT
        {
            public PARTITION_INFORMATION_EX Header;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] PartitionType;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public byte[] PartitionId;
            public UInt64 Attributes;
            /// <summary>
            /// ByValTStr with a Unicode CharSet reads 36 UTF-16 characters, which is 72 bytes, as
            /// the partition name.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 36)]
            public String Name;
        }

        protected internal struct PARTITION_INFORMATION_MBR {
            public PARTITION_INFORMATION_EX Header;
            public byte PartitionType;
            [MarshalAs(UnmanagedType.U1)]
            public bool BootIndicator;
            [MarshalAs(UnmanagedType.U1)]
            public bool RecognizedPartition;
            public UInt32 HiddenSectors;
        }

        #endregion

        protected Partition(PARTITION_INFORMATION_EX partitionInformation)
        {
            Number = partitionInformation.PartitionNumber;
            StartingOffset = partitionInformation.StartingOffset;
            Length = partitionInformation.PartitionLength;
            Style = partitionInformation.PartitionStyle;
        }

        public Int64 StartingOffset { get; private set; }
        public Int64 Length { get; private set; }
        public UInt32 Number { get; private set; }
        public PARTITION_STYLE Style { get; private set; }

        /// <summary>
        /// A RAW disk, or any style value other than MBR or GPT, throws InvalidOperationException.
        /// The device handle and the buffer are both released before the method returns or throws.
        /// </summary>
        internal static Partition FromDeviceName(String deviceName)
        {
            using (var device = NativeFile.Create(deviceName, 0, NativeFile.EFileShare.Read | NativeFile.EFileShare.Write | NativeFile.EFileShare.Delete, NativeFile.ECreationDisposition.OpenExisting, NativeFile.EFileAttributes.Normal))
            {
                // Sized to the larger of the two structs, so whichever style comes back fits in
                // the buffer.
                using (var buf = HGlobal.Alloc(Math.Max(Marshal.SizeOf(typeof(PARTITION_INFORMATION_MBR)), Marshal.SizeOf(typeof(PARTITION_INFORMATION_GPT)))))
                {
                    device.DeviceIoControl(IOCTL_DISK_GET_PARTITION_INFO_EX, null, buf);
                    // PartitionStyle is the first 4 bytes of the output, so it can be read before
                    // the full struct type is chosen; a value of 1, for example, selects the GPT
                    // branch.
                    var style = (PARTITION_STYLE) Marshal.ReadInt32(buf.Handle);
                    if (style == PARTITION_STYLE.MBR)
                    {
                        return new PartitionMBR((PARTITION_INFORMATION_MBR)Marshal.PtrToStructure(buf.Handle, typeof(PARTITION_INFORMATION_MBR)));
                    }
                    else if (style == PARTITION_STYLE.GPT)
                    {
                        return new PartitionGPT((PARTITION_INFORMATION_GPT)Marshal.PtrToStructure(buf.Handle, typeof(PARTITION_INFORMATION_GPT)));
                    }
                    else
                    {
                        throw new InvalidOperationException(String.Format("Unknown partition type {0}", style));
                    }
                }
            }
        }
    }
}
