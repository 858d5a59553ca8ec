using System.Collections.Generic;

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
            return RecordBuffer.Read(data, reader => new SmiSettingEntry
            {
                ControlId = reader.ReadUInt32(),
                SettingValue = reader.ReadUInt32(),
            });
        }

        public static byte[] ToReadValues(IEnumerable<SmiSettingEntry> entries)
        {
            return RecordBuffer.Write(entries, (writer, entry) =>
            {
                writer.Write(entry.ControlId);
                writer.Write(entry.SettingValue);
            });
        }
    }
}
