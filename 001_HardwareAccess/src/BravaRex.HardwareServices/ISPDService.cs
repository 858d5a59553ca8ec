using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The serial presence detect data of the memory modules.
    /// </summary>
    public interface ISPDService
    {
        /// <summary>
        /// Reads the modules; called once before the first use of the slots.
        /// </summary>
        void Initialize();

        IEnumerable<ISPDSlot> Slots { get; }

        /// <summary>
        /// The modules that carry XMP profiles.
        /// </summary>
        IEnumerable<IXMPSlot> XmpSlots { get; }
    }
}
