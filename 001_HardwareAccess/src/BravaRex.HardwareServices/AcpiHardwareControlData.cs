/*
 * Holds one BIOS control as the code consumes it: its id, its accepted values in display and
 * hardware form, its default, its precision and its realtime and dynamic mode flags.
 */
using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A BIOS control with its values.
    /// </summary>
    public class AcpiHardwareControlData
    {
        public uint ControlId { get; set; }

        public IEnumerable<AcpiHardwareControlSetting> SupportedValues { get; set; }

        public uint DefaultBiosValue { get; set; }

        public bool SupportsRealtime { get; set; }

        public bool SupportsDynamicMode { get; set; }

        public int Precision { get; set; }
    }
}
