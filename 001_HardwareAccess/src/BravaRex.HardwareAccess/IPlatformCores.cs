using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The logical cores of the platform; enumerating it yields every logical core.
    /// </summary>
    public interface IPlatformCores : IEnumerable<CoreInformation>
    {
        /// <summary>
        /// Gets one core per physical core: the one with the lowest logical index.
        /// </summary>
        IEnumerable<CoreInformation> PhysicalCores { get; }

        /// <summary>
        /// Gets the mask of cores disabled by the BIOS (bit n: core n).
        /// </summary>
        ulong CoreDisableMask { get; }

        /// <summary>
        /// Gets a value indicating whether disabled cores lie between enabled ones.
        /// </summary>
        bool AreInterstitialCoresDisabled { get; }

        /// <summary>
        /// Gets the logical index of every physical core.
        /// </summary>
        IEnumerable<int> AllCoreAffinity { get; }

        /// <summary>
        /// Gets the logical index of every physical E-core.
        /// </summary>
        IEnumerable<int> AllECoresAffinity { get; }
    }
}
