namespace IntelOverclockingSDK.Common
{
    using BravaRex.Common;

    public static class Constants
    {
        /// <summary>A control value that is not known or not the same on every core.</summary>
        public const uint TuningControlUndefinedValue = 0xFFFFFFFF;

        /// <summary>A current limit that the processor does not enforce.</summary>
        public const uint TuningControlUnlimitedValue = 0xFFFFFFFE;

        /// <summary>A feature that is switched off.</summary>
        public const uint TuningControlDisabledValue = 0xFFFFFFFD;

        /// <summary>A monitor value that could not be read.</summary>
        public const int MonitorUndefinedValue = -1;

        // The mailbox fields of the IccMax (current limit) of each voltage regulator domain.
        public const uint PlatformIccMax = IccMaxController.PlatformIccMax;
        public const uint CpuIccMax = IccMaxController.CPU_IccMax;
        public const uint RingIccMax = IccMaxController.Ring_IccMax;
        public const uint GfxIccMax = IccMaxController.Gfx_IccMax;
        public const uint SaIccMax = IccMaxController.SA_IccMax;

        // The mailbox fields that switch the IccMax of each domain to unlimited.
        public const uint PlatformIccMaxGC = IccMaxController.PlatformIccMaxGT;
        public const uint CpuIccMaxGC = IccMaxController.CPU_IccMaxGT;
        public const uint RingIccMaxGC = IccMaxController.Ring_IccMaxGT;
        public const uint GtsIccMaxGC = IccMaxController.Gfx_IccMaxGT;
        public const uint SaIccMaxGC = IccMaxController.SA_IccMaxGT;

        /// <summary>
        /// IccMax mailbox fields, whose first parameter is the address of the domain's voltage regulator.
        /// </summary>
        public static class IccMaxController
        {
            public const uint SA_IccMax = 64;
            public const uint PlatformIccMax = 66;
            public const uint CPU_IccMax = MailboxFieldId.ProcessorCoreMaxCurrent;
            public const uint Gfx_IccMax = MailboxFieldId.GraphicsMaxCurrent;
            public const uint Ring_IccMax = MailboxFieldId.RingMaxCurrent;
            public const uint CPU_IccMaxGT = 443;
            public const uint SA_IccMaxGT = 444;
            public const uint Gfx_IccMaxGT = 445;
            public const uint PlatformIccMaxGT = 446;
            public const uint Ring_IccMaxGT = 447;
        }

        /// <summary>
        /// Mailbox fields that report the voltage regulator address of each domain
        /// (the VR topology word, four bits per domain).
        /// </summary>
        public static class IccMaxMailBoxAddress
        {
            public const uint CPU_Addr = 451;
            public const uint GfxAddr = 452;
            public const uint RingAddr = 453;
            public const uint SaAddr = 454;
            public const uint PlatformAddr = 456;
        }
    }
}
