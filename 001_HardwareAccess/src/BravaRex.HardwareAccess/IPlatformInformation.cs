using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// What the service knows about the processor it runs on.
    /// </summary>
    public interface IPlatformInformation
    {
        ProcessorFamily ProcessorFamily { get; }

        ProcessorModel ProcessorModel { get; }

        /// <summary>
        /// Gets the capabilities of this processor family and model.
        /// </summary>
        ProcessorInfo.ProcessorInfoEntry ProcessorConstants { get; }

        IPlatformCores Cores { get; }

        uint NumPhysicalCores { get; }

        uint NumPhysicalPCores { get; }

        uint NumPhysicalECores { get; }

        bool IsHybridArchitecture { get; }

        /// <summary>
        /// Gets a value indicating whether the part is unlocked (programmable ratio limits and overclocking bins).
        /// </summary>
        bool IsUnlockedPart { get; }

        /// <summary>
        /// Gets a value indicating whether the overclocking lock is clear.
        /// </summary>
        bool OverclockingIsEnabled { get; }

        bool TurboIsEnabled { get; }

        bool EistIsEnabled { get; }

        bool HwpEnabled { get; }

        bool HwpInterruptEnabled { get; }

        bool FavoredCoreSupported { get; }

        bool IsUnderVoltProtectionEnabled { get; }

        bool IsRealTimeMemoryEnabled { get; set; }

        bool IsRealTimeMemoryMMIOEnabled { get; }
    }
}
