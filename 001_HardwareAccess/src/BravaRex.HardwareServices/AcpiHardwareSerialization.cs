/*
 * Converts between the byte buffers of the ACPI tuning interface and the control, discrete value
 * and XMP records, with one From and one To method per buffer kind. Each method leaves the record
 * count and the loop to RecordBuffer and supplies only a per-record callback. The field order in a
 * From callback and in its matching To callback must therefore stay identical. Reordering either
 * side shifts every later field of every record.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The buffers of <see cref="IAcpiHardwareService"/>. Each is little-endian: a 32-bit record count,
    /// then the records, every field 32 bits wide.
    /// </summary>
    public static class AcpiHardwareSerialization
    {
        /// <summary>
        /// Record: Id, Flags, Precision, ValueCount, DefaultValue, MinimumBiosValue, MaximumBiosValue,
        /// MinimumDisplayValue, MaximumDisplayValue.
        /// </summary>
        public static IEnumerable<AcpiControlInfo> FromGetAvailableControls(byte[] data)
        {
            // Nine 32-bit reads per record make each record 36 bytes, so a buffer holding two
            // controls is 4 + 72 = 76 bytes.
            return RecordBuffer.Read(data, reader => new AcpiControlInfo
            {
                Id = reader.ReadUInt32(),
                Flags = reader.ReadUInt32(),
                Precision = reader.ReadUInt32(),
                ValueCount = reader.ReadUInt32(),
                DefaultValue = reader.ReadUInt32(),
                MinimumBiosValue = reader.ReadUInt32(),
                MaximumBiosValue = reader.ReadUInt32(),
                MinimumDisplayValue = reader.ReadUInt32(),
                MaximumDisplayValue = reader.ReadUInt32(),
            });
        }

        /// <summary>
        /// Writes the same nine fields in the same order as FromGetAvailableControls reads them, so
        /// a round trip gives back equal field values.
        /// </summary>
        public static byte[] ToGetAvailableControls(IEnumerable<AcpiControlInfo> controls)
        {
            return RecordBuffer.Write(controls, (writer, control) =>
            {
                writer.Write(control.Id);
                writer.Write(control.Flags);
                writer.Write(control.Precision);
                writer.Write(control.ValueCount);
                writer.Write(control.DefaultValue);
                writer.Write(control.MinimumBiosValue);
                writer.Write(control.MaximumBiosValue);
                writer.Write(control.MinimumDisplayValue);
                writer.Write(control.MaximumDisplayValue);
            });
        }

        /// <summary>
        /// Record: DisplayValue (signed), BiosValue.
        /// </summary>
        public static IEnumerable<AcpiDiscreteValue> FromGetSupportedDiscreteValues(byte[] data)
        {
            // DisplayValue is read signed, so negative display values come back as negative ints
            // rather than large unsigned numbers; each record is 8 bytes.
            return RecordBuffer.Read(data, reader => new AcpiDiscreteValue
            {
                DisplayValue = reader.ReadInt32(),
                BiosValue = reader.ReadUInt32(),
            });
        }

        public static byte[] ToGetSupportedDiscreteValues(IEnumerable<AcpiDiscreteValue> values)
        {
            return RecordBuffer.Write(values, (writer, value) =>
            {
                // DisplayValue is an int, so its two's complement bits are written, and the signed
                // read restores them.
                writer.Write(value.DisplayValue);
                writer.Write(value.BiosValue);
            });
        }

        /// <summary>
        /// Record: ControlId, Precision, DisplayValue.
        /// </summary>
        public static IEnumerable<XmpDisplayValue> FromGetXmpData(byte[] data)
        {
            // Unlike discrete values, DisplayValue is read unsigned here; each record is 12 bytes.
            return RecordBuffer.Read(data, reader => new XmpDisplayValue
            {
                ControlId = reader.ReadUInt32(),
                Precision = reader.ReadUInt32(),
                DisplayValue = reader.ReadUInt32(),
            });
        }

        /// <summary>
        /// Field order matches FromGetXmpData: ControlId, Precision, DisplayValue.
        /// </summary>
        public static byte[] ToGetXmpData(IEnumerable<XmpDisplayValue> values)
        {
            return RecordBuffer.Write(values, (writer, value) =>
            {
                writer.Write(value.ControlId);
                writer.Write(value.Precision);
                writer.Write(value.DisplayValue);
            });
        }
    }
}
