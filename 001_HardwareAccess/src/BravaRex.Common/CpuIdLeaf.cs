namespace BravaRex.Common
{
    /// <summary>
    /// CPUID leaves the service reads.
    /// </summary>
    public enum CpuIdLeaf : uint
    {
        /// <summary>Thermal and power management; EDX[31:16] is the core's hardware feedback (HGS) row.</summary>
        ThermalPowerManagement = 0x06,

        /// <summary>Structured extended features (sub-leaf 0); EDX bit 15 is set on hybrid parts.</summary>
        HybridAndIntelCoreV2 = 0x07,

        /// <summary>V2 extended topology: EDX is the x2APIC id, EAX[4:0] the shift to the next level's id.</summary>
        HybridInformation = 0x1F,

        /// <summary>Highest extended leaf.</summary>
        CpuExtFunctionInfo = 0x80000000,
        CpuBrandString1 = 0x80000002,
        CpuBrandString2 = 0x80000003,
        CpuBrandString3 = 0x80000004,
    }
}
