/*
 * Reports total processor utilization as a single monitor, read on demand from a performance
 * counter created at construction. GetMonitorCurrentValue returns the counter's next sample for
 * its own id and 0 for any other. The start, stop and polling methods do nothing because there is
 * no background sampling.
 */
using System.Collections.Generic;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.HardwareAccess
{
    internal class CpuUtilizationMonitor : IHardwareMonitorAccess
    {
        private const uint CpuUtilizationMonitorId = 1008;

        private IPerformanceCounter _pc;

        public CpuUtilizationMonitor(IPerformanceCounterFactory performanceCounterFactory)
        {
            // Uses the "_Total" instance of "% Processor Time", which covers all processors
            // together.
            _pc = performanceCounterFactory.CreatePerformanceCounter("Processor Information", "% Processor Time", "_Total");

            // Min and Max frame the value as a percentage from 0 to 100.
            AvailableMonitors = new List<HardwareMonitorData>()
            {
                new HardwareMonitorData
                {
                    MonitorId = CpuUtilizationMonitorId,
                    Max = 100,
                    Min = 0
                }
            };
        }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public IEnumerable<HardwareMonitorData> AvailableMonitors { get; private set; }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public bool MonitorsReady { get { return true; } }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            // Unknown ids read as 0, which is also a valid utilization reading.
            if (monitorId != CpuUtilizationMonitorId) { return 0; }

            return _pc.NextValue();
        }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public void StartMonitors()
        {
        }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public void StopMonitors()
        {
        }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public void UpdatePollingPeriod(int period)
        {
        }
    }
}
