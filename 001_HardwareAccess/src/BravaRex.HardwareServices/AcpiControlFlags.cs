using System.Collections.Generic;

namespace BravaRex.HardwareServices
{
    public static class AcpiControlFlags
    {
        /// <summary>
        /// Controls that may not be put in dynamic mode even when the BIOS flags them so. None are known.
        /// </summary>
        public static IEnumerable<uint> DisallowedDynamicControls { get; } = new uint[0];
    }
}
