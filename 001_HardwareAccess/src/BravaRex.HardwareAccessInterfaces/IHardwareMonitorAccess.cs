using System.Collections.Generic;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// A source of hardware monitor readings.
    /// </summary>
    public interface IHardwareMonitorAccess
    {
        /// <summary>
        /// Gets the monitors this source provides.
        /// </summary>
        IEnumerable<HardwareMonitorData> AvailableMonitors { get; }

        /// <summary>
        /// Gets a value indicating whether the monitors have produced their first readings.
        /// </summary>
        bool MonitorsReady { get; }

        /// <summary>
        /// Gets the latest reading of a monitor.
        /// </summary>
        decimal GetMonitorCurrentValue(uint monitorId);

        /// <summary>
        /// Starts sampling.
        /// </summary>
        void StartMonitors();

        /// <summary>
        /// Stops sampling.
        /// </summary>
        void StopMonitors();
    }
}
