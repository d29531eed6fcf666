/*
 * Adds the MBR fields to the common partition data, copied as they stand from the IOCTL's MBR
 * structure.
 */
using System;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal class PartitionMBR : Partition
    {
        internal PartitionMBR(PARTITION_INFORMATION_MBR mbr) : base(mbr.Header)
        {
            // One-byte MBR partition type code, stored as the raw number.
            Type = mbr.PartitionType;
            Bootable = mbr.BootIndicator;
            Recognized = mbr.RecognizedPartition;
            HiddenSectors = mbr.HiddenSectors;
        }

        public byte Type { get; private set; }
        public bool Bootable { get; private set; }
        public bool Recognized { get; private set; }
        public UInt32 HiddenSectors { get; private set; }
    }
}
