using System.Collections.Generic;

namespace BravaRex.Common
{
    /// <summary>
    /// A memory module that carries XMP profiles.
    /// </summary>
    public interface IXMPSlot
    {
        /// <summary>
        /// Position of the module's slot among the memory slots.
        /// </summary>
        int Index { get; }

        DRAMType DRAMType { get; }

        /// <summary>
        /// Gets the XMP version as the SPD stores it (0x30 for XMP 3.0).
        /// </summary>
        int XMPRevision { get; }

        /// <summary>
        /// Profiles stored on the module, each with its own Index.
        /// </summary>
        IEnumerable<IXmpProfile> XmpProfiles { get; }
    }
}
