using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.Common.Structs;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// CPUID data and the processor identity.
    /// </summary>
    public interface ICpuidInfoAccess
    {
        CpuidInfo GetCpuidInfo(int coreIndex, CpuIdLeaf leaf, int subleaf);

        /// <summary>
        /// Reads a leaf on every logical core, keyed by core.
        /// </summary>
        Dictionary<int, CpuidInfo> ReadAllPerCoreCpuInfo(CpuIdLeaf leaf, int subleaf);

        /// <summary>
        /// Gets the architecture of every logical core, indexed by core.
        /// </summary>
        CoreArchitecture[] ReadAllPerCoreArchitecture();

        ProcessorFamily GetProcessorFamily();

        ProcessorModel GetProcessorModel();
    }
}
