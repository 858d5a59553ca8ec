/*
 * Reports memory in use, in megabytes, as total physical memory captured once at construction
 * minus an "Available MBytes" counter sampled on each read. Start, stop and polling calls do
 * nothing because reads are made on demand.
 */
using System.Collections.Generic;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using Microsoft.VisualBasic.Devices;

namespace BravaRex.HardwareAccess
{
    internal class MemoryUtilizationMonitor : IHardwareMonitorAccess
    {
        private const uint MemoryUtilizationMonitorId = 1009;

        private decimal _totalMemoryMb;
        private IPerformanceCounter _pc;

        public MemoryUtilizationMonitor(IPerformanceCounterFactory performanceCounterFactory)
        {
            _pc = performanceCounterFactory.CreatePerformanceCounter("Memory", "Available MBytes", null);

            var computer = new ComputerInfo();
            // Integer division on the byte count truncates to whole megabytes, e.g. 17,179,869,184
            // bytes gives 16384; the total is never refreshed afterwards.
            _totalMemoryMb = computer.TotalPhysicalMemory / 1024 / 1024;

            AvailableMonitors = new List<HardwareMonitorData>()
            {
                new HardwareMonitorData
                {
                    // The monitor's Max is that total, so a reading spans 0 up to total MB.
                    MonitorId = MemoryUtilizationMonitorId,
                    Max = _totalMemoryMb,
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

            // Other ids read as 0.
            if (monitorId != MemoryUtilizationMonitorId) { return 0; }

            decimal value = _pc.NextValue();

            // The undefined sentinel passes through unchanged instead of being subtracted from the
            // total.
            if (value == (decimal)Constants.MonitorUndefinedValue)
            {
                return (decimal)Constants.MonitorUndefinedValue;
            }

            // Used memory, e.g. 16384 total and 6000 available gives 10384.
            return _totalMemoryMb - value;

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
