namespace BravaRex.Common
{
    using System;

    /// <summary>
    /// Conditions that limit what the service can do on this system; none set means fully compatible.
    /// </summary>
    [Flags]
    public enum SystemCompatibility
    {
        FULL_OC_CONTROL = 1 << 0,
        CANT_CHANGE_OC = 1 << 1,
        CANT_CONNECT_TO_DRIVER = 1 << 2,
        IPF_ERROR = 1 << 3,
        IPF_NOT_RUNNING = 1 << 4,
        IPF_REBOOT_REQUIRED = 1 << 5,
        UCODE_UNPATCHED = 1 << 6,
        NO_UV_PROTECTION = 1 << 7,
        PLATFORM_NON_INTEL = 1 << 8,
        INVALID_IPF_VERSION = 1 << 9,
        PLATFORM_OC_LOCKED = 1 << 10,
        VBS_ENABLED_AND_RUNNING = 1 << 11,
    }
}
