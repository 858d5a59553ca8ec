using System;

namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The platform watchdog timer, which restarts the machine when it is not pinged in time.
    /// </summary>
    public interface IWatchdogService
    {
        /// <summary>
        /// Gets a value indicating whether the platform has a usable watchdog.
        /// </summary>
        bool IsEnabled { get; }

        /// <summary>
        /// Gets a value indicating whether the last boot was caused by the watchdog expiring.
        /// </summary>
        bool Failed { get; }

        bool IsRunning { get; }

        /// <summary>
        /// Gets a value indicating whether the timer can cover the next boot until the OS is loaded.
        /// </summary>
        bool IsPostSupportEnabled { get; }

        TimeSpan MinimumTimeoutPeriod { get; }

        TimeSpan MaximumTimeoutPeriod { get; }

        TimeSpan TimeoutResolution { get; }

        /// <summary>
        /// Arms the timer now.
        /// </summary>
        void Start(TimeSpan timeout);

        /// <summary>
        /// Arms the timer for the next boot; a zero timeout clears it.
        /// </summary>
        void StartAtBoot(TimeSpan timeout);

        /// <summary>
        /// Restarts the running timeout.
        /// </summary>
        void Ping();

        void Stop();
    }
}
