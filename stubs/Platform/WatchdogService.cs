/*
 * Holds the simulated watchdog's state under a lock on the platform. Start and StartAtBoot refuse
 * a disabled watchdog or a timeout out of range, though StartAtBoot lets zero through. Ping only
 * counts while the watchdog is running.
 */
namespace BravaRex.Platform
{
    using System;
    using BravaRex.Common;
    using BravaRex.HardwareServices;

    /// <summary>
    /// The watchdog timer of the simulated machine. It keeps the timer's state; it never restarts anything.
    /// </summary>
    internal class WatchdogService : IWatchdogService
    {
        private readonly SimulatedPlatform platform;

        public WatchdogService(SimulatedPlatform platform)
        {
            this.platform = platform;
        }

        public bool IsEnabled => platform.Watchdog.Enabled;

        public bool Failed => platform.Watchdog.Failed;

        public bool IsRunning => platform.Watchdog.Running;

        public bool IsPostSupportEnabled => platform.Watchdog.PostSupport;

        public TimeSpan MinimumTimeoutPeriod => platform.Watchdog.MinimumTimeout;

        public TimeSpan MaximumTimeoutPeriod => platform.Watchdog.MaximumTimeout;

        public TimeSpan TimeoutResolution => platform.Watchdog.Resolution;

        public void Start(TimeSpan timeout)
        {
            lock (platform)
            {
                Check(timeout);
                platform.Watchdog.Timeout = timeout;
                platform.Watchdog.Running = true;
                Log.LogInformation("Watchdog started, timeout {0}", timeout);
            }
        }

        public void StartAtBoot(TimeSpan timeout)
        {
            lock (platform)
            {
                if (timeout != TimeSpan.Zero)
                {
                    Check(timeout);
                }

                platform.Watchdog.BootTimeout = timeout;
            }
        }

        public void Ping()
        {
            lock (platform)
            {
                if (platform.Watchdog.Running)
                {
                    platform.Watchdog.Pings++;
                }
            }
        }

        public void Stop()
        {
            lock (platform)
            {
                platform.Watchdog.Running = false;
                Log.LogInformation("Watchdog stopped");
            }
        }

        private void Check(TimeSpan timeout)
        {
            WatchdogState watchdog = platform.Watchdog;
            if (!watchdog.Enabled || timeout < watchdog.MinimumTimeout || timeout > watchdog.MaximumTimeout)
            {
                throw new DriverAccessException("Watchdog cannot take a timeout of {0}", timeout);
            }
        }
    }
}
