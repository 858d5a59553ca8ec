/*
 * Plain holder for a group of control ids with their mailbox ids, value range and bit-field width.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    internal class TvbControlSet
    {
        public IReadOnlyList<uint> ControlIds;
        public IReadOnlyList<uint> MailboxIds;
        public uint MinValue;
        public uint MaxValue;
        public ushort FieldWidth;
    }
}
