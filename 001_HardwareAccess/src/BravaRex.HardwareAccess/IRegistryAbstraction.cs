namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// The service's settings; a missing setting reads as its default.
    /// </summary>
    public interface IRegistryAbstraction
    {
        /// <summary>
        /// Gets a value indicating whether the watchdog timer must not be used. Default false.
        /// </summary>
        bool DisableWatchdogTimer { get; }

        /// <summary>
        /// Gets the watchdog timeout in seconds for the boot after a change that needs a reboot. Default 600.
        /// </summary>
        int GetWatchdogRebootTimeOut { get; }

        /// <summary>
        /// Gets the watchdog timeout in seconds while run-time changes are applied. Default 10.
        /// </summary>
        int GetWatchdogRuntimeTimeout { get; }
    }
}
