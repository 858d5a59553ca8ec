using System.Collections.Generic;
using System.IO;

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
            var controls = new List<AcpiControlInfo>();
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    controls.Add(new AcpiControlInfo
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
            }

            return controls;
        }

        public static byte[] ToGetAvailableControls(IEnumerable<AcpiControlInfo> controls)
        {
            var list = new List<AcpiControlInfo>(controls);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((uint)list.Count);
                foreach (AcpiControlInfo control in list)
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
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Record: DisplayValue (signed), BiosValue.
        /// </summary>
        public static IEnumerable<AcpiDiscreteValue> FromGetSupportedDiscreteValues(byte[] data)
        {
            var values = new List<AcpiDiscreteValue>();
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    values.Add(new AcpiDiscreteValue
                    {
                        DisplayValue = reader.ReadInt32(),
                        BiosValue = reader.ReadUInt32(),
                    });
                }
            }

            return values;
        }

        public static byte[] ToGetSupportedDiscreteValues(IEnumerable<AcpiDiscreteValue> values)
        {
            var list = new List<AcpiDiscreteValue>(values);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((uint)list.Count);
                foreach (AcpiDiscreteValue value in list)
                {
                    writer.Write(value.DisplayValue);
                    writer.Write(value.BiosValue);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Record: ControlId, Precision, DisplayValue.
        /// </summary>
        public static IEnumerable<XmpDisplayValue> FromGetXmpData(byte[] data)
        {
            var values = new List<XmpDisplayValue>();
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                uint count = reader.ReadUInt32();
                for (uint i = 0; i < count; i++)
                {
                    values.Add(new XmpDisplayValue
                    {
                        ControlId = reader.ReadUInt32(),
                        Precision = reader.ReadUInt32(),
                        DisplayValue = reader.ReadUInt32(),
                    });
                }
            }

            return values;
        }

        public static byte[] ToGetXmpData(IEnumerable<XmpDisplayValue> values)
        {
            var list = new List<XmpDisplayValue>(values);
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((uint)list.Count);
                foreach (XmpDisplayValue value in list)
                {
                    writer.Write(value.ControlId);
                    writer.Write(value.Precision);
                    writer.Write(value.DisplayValue);
                }

                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
