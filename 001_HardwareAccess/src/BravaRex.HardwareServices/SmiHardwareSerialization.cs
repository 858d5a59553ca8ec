using System.Collections.Generic;
using System.IO;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The buffer of <see cref="ISmiHardwareService"/>: little-endian, a 32-bit entry count,
    /// then per entry the 32-bit control id and the 32-bit setting value.
    /// </summary>
    public static class SmiHardwareSerialization
    {
        public static IEnumerable<SmiSettingEntry> FromReadValues(byte[] data)
        {
            var entries = new List<SmiSettingEntry>();
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    entries.Add(new SmiSettingEntry
                    {
                        ControlId = reader.ReadUInt32(),
                        SettingValue = reader.ReadUInt32(),
                    });
                }
            }

            return entries;
        }

        public static byte[] ToReadValues(IEnumerable<SmiSettingEntry> entries)
        {
            var list = new List<SmiSettingEntry>(entries);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((uint)list.Count);
                foreach (SmiSettingEntry entry in list)
                {
                    writer.Write(entry.ControlId);
                    writer.Write(entry.SettingValue);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
