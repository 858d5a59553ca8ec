/*
 * Reads and writes count-prefixed record buffers. The caller supplies how to read or write one
 * record, and these methods add the leading unsigned 32-bit count and handle the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The framing of the BIOS buffers: little-endian, a 32-bit record count, then the records.
    /// </summary>
    internal static class RecordBuffer
    {
        public static IEnumerable<T> Read<T>(byte[] data, Func<BinaryReader, T> readRecord)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                uint count = reader.ReadUInt32();
                // ToList runs every readRecord call before the reader is disposed. A count of 2^31
                // or more turns negative in the int cast, and Enumerable.Range then throws.
                return Enumerable.Range(0, (int)count).Select(i => readRecord(reader)).ToList();
            }
        }

        public static byte[] Write<T>(IEnumerable<T> records, Action<BinaryWriter, T> writeRecord)
        {
            // The records are enumerated only once, so the count written always matches the
            // records that follow it.
            List<T> list = records.ToList();
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write((uint)list.Count);
                list.ForEach(record => writeRecord(writer, record));
                // Flushing before ToArray ensures every written byte is in the stream.
                writer.Flush();
                return stream.ToArray();
            }
        }
    }
}
