using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// One logical core.
    /// </summary>
    public class CoreInformation
    {
        public int LogicalCoreIndex { get; set; }

        public int PhysicalCoreIndex { get; set; }

        /// <summary>
        /// Gets or sets the index of the physical core among the cores of its architecture.
        /// </summary>
        public int ArchPhysicalCoreIndex { get; set; }

        public CoreArchitecture Arch { get; set; }

        public int ApicId { get; set; }

        /// <summary>
        /// Gets or sets the core's row in the hardware feedback (HGS) table.
        /// </summary>
        public int HgsIndex { get; set; }

        public ulong AffinityMask { get; set; }

        /// <summary>
        /// Gets or sets the module (cluster) the core belongs to.
        /// </summary>
        public int Tile { get; set; }
    }
}
