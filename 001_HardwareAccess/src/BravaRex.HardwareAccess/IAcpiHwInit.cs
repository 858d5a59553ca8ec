using System.Collections.Generic;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The BIOS controls and the SMI interface data read through ACPI.
    /// </summary>
    public interface IAcpiHwInit
    {
        IEnumerable<AcpiHardwareControlData> AvailableControls { get; }

        /// <summary>
        /// Gets the value written to the SMI command port.
        /// </summary>
        uint SmiAddress { get; }

        /// <summary>
        /// Gets the physical address of the SMI exchange buffer.
        /// </summary>
        uint SmiPhysicalAddress { get; }
    }
}
