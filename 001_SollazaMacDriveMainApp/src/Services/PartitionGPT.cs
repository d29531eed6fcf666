/*
 * Adds the GPT fields to the common partition data and turns the raw 16-byte type and ID arrays
 * into Guid values.
 */
using System;

namespace Sollaza.MacDrive.MainApp.Services
{
    internal class PartitionGPT : Partition
    {
        internal PartitionGPT(PARTITION_INFORMATION_GPT gpt) : base(gpt.Header)
        {
            Type = new Guid(gpt.PartitionType);
            UniqueID = new Guid(gpt.PartitionId);
            Attributes = gpt.Attributes;
            Name = gpt.Name;
        }

        public Guid Type { get; private set; }
        public Guid UniqueID { get; private set; }
        public UInt64 Attributes { get; private set; }
        public String Name { get; private set; }

        /// <summary>
        /// A partition-type GUID value that callers can compare against Type.
        /// </summary>
        public static readonly Guid GUID_APPLE_RAID = Guid.Parse("{52414944-0000-11AA-AA11-00306543ECAC}");
    }
}
