/*
 * Checks that raw bytes laid out like the driver's partition record marshal into
 * Partition.PARTITION_INFORMATION_MBR, and that PartitionMBR reports each field from it.
 */
using System;
using System.Runtime.InteropServices;
using Sollaza.MacDrive.MainApp.Services;
using Xunit;

namespace Sollaza.MacDrive.MainApp.Tests
{
    public class PartitionTests
    {
        [Fact]
        public void AnMbrPartitionIsReadAtTheDriversOffsets()
        {
            // PARTITION_INFORMATION_EX as the driver writes it: one-byte BOOLEAN flags, the MBR
            // part from offset 32.
            var buffer = new byte[144];
            // Bytes 0 to 3, the partition style, stay zero, which Windows numbers as MBR.
            BitConverter.GetBytes(1048576L).CopyTo(buffer, 8);
            BitConverter.GetBytes(5368709120L).CopyTo(buffer, 16);
            BitConverter.GetBytes(1u).CopyTo(buffer, 24);
            // Byte 28, RewritePartition, stays zero; if the struct marshalled its flags as
            // four-byte bools, bytes 28 to 31 would read as one nonzero value and the
            // RewritePartition assert would fail.
            buffer[29] = 1; // IsServicePartition, after RewritePartition
            buffer[32] = 0x07;
            buffer[33] = 1;
            buffer[34] = 1;
            BitConverter.GetBytes(2048u).CopyTo(buffer, 36);

            // Pinned so the array cannot move while PtrToStructure reads from its address; the
            // finally frees the handle even when an assert throws.
            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                var mbr = (Partition.PARTITION_INFORMATION_MBR)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(Partition.PARTITION_INFORMATION_MBR));
                var partition = new PartitionMBR(mbr);

                Assert.Equal(Partition.PARTITION_STYLE.MBR, partition.Style);
                Assert.Equal(1048576L, partition.StartingOffset);
                Assert.Equal(5368709120L, partition.Length);
                Assert.Equal(1u, partition.Number);
                Assert.False(mbr.Header.RewritePartition);
                Assert.Equal(0x07, partition.Type);
                Assert.True(partition.Bootable);
                Assert.True(partition.Recognized);
                Assert.Equal(2048u, partition.HiddenSectors);
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
