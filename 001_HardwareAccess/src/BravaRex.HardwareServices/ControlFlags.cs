using System;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// Flags of a BIOS control.
    /// </summary>
    [Flags]
    public enum ControlFlags : uint
    {
        /// <summary>The control can be changed without a reboot.</summary>
        RealtimeModeSupported = 0x1,

        /// <summary>The control accepts <see cref="SpecialValues.Transitional"/>.</summary>
        DynamicModeSupported = 0x2,
    }
}
