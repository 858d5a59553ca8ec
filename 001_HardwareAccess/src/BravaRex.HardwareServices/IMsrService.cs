using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Raw model-specific register and CPUID access. Single-core operations run on core 0.
    /// </summary>
    public interface IMsrService
    {
        /// <summary>
        /// Executes CPUID with a leaf (sub-leaf 0); returns EAX, EBX, ECX, EDX.
        /// </summary>
        List<uint> ReadCpuInfo(uint leaf);

        /// <summary>
        /// Executes CPUID with a leaf and sub-leaf; returns EAX, EBX, ECX, EDX.
        /// </summary>
        List<uint> ReadCpuInfoRetrieve(uint leaf, uint subLeaf);

        /// <summary>
        /// Executes CPUID on each listed logical core that exists, keyed by core.
        /// </summary>
        Dictionary<int, CpuPerCoreInfo> ReadPerCoreCpuInfo(IEnumerable<int> cores, int leaf, int subLeaf);

        bool IsMsrAddressValid(ulong address);

        ulong ReadRawMsr(ulong address, out bool success);

        /// <summary>
        /// Writes a whole register; returns 0 on success.
        /// </summary>
        uint WriteRawMsr(ulong address, ulong value);

        MsrCoreReadOutput ReadRawMultiCoreMsr(uint address, IEnumerable<int> cores);

        /// <summary>
        /// On each listed core sets the register to (value AND andMask) OR orMask; returns 0 on success.
        /// </summary>
        uint WriteRawMultiCoreMsr(uint address, IEnumerable<int> cores, ulong andMask, ulong orMask);
    }
}
