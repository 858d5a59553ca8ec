using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// One aggregated OC mailbox write for one core: the whole data word of a command
    /// with every field that was merged into it.
    /// </summary>
    public class IpfWriteParams
    {
        public byte WriteCommand { get; set; }

        public byte Param1 { get; set; }

        public byte Param2 { get; set; }

        public uint WriteValue { get; set; }

        public int Core { get; set; }

        public IEnumerable<uint> FieldIds { get; set; }
    }
}
