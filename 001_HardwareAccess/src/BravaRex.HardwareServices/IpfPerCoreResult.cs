using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The result of a per-core IPF read or write.
    /// </summary>
    public class IpfPerCoreResult
    {
        public bool IsSuccessful { get; set; }

        public IEnumerable<ulong> Data { get; set; }
    }
}
