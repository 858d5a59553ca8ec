namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Guards tuning changes with the platform watchdog timer.
    /// </summary>
    public interface IWatchdogAccess
    {
        /// <summary>
        /// Arms the watchdog for the run-time timeout and keeps pinging it while the service runs.
        /// </summary>
        void StartWatchdogTimer();

        /// <summary>
        /// Arms the watchdog for the next boot, with the reboot timeout.
        /// </summary>
        void StartWatchdogTimerDuringNextBoot();
    }
}
