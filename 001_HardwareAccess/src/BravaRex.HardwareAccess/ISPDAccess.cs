using System.Collections.Generic;
using BravaRex.Common;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The memory modules, read from their SPD data.
    /// </summary>
    public interface ISPDAccess
    {
        IEnumerable<ISPDSlot> Slots { get; }

        IEnumerable<IXMPSlot> XmpSlots { get; }
    }
}
