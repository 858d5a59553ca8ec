using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    ///   Monitors sensor data on the IO chip
    /// </summary>
    public class FscThermalMonitoring : IHardwareMonitorAccess
    {
        private readonly IThermalHardwareService hardwareService;
        /// <summary>
        /// Handed out directly through AvailableMonitors. It stays empty until Initialize runs.
        /// </summary>
        private readonly List<HardwareMonitorData> monitorData = new List<HardwareMonitorData>();
        private bool monitorsReady;

        /// <summary>
        ///   Constructor
        /// </summary>
        /// <param name="hardwareService"> The hardware service to use for access to device </param>
        public FscThermalMonitoring(IThermalHardwareService hardwareService)
        {
            // Every other member uses the service, so it must be present from construction on.
            Contract.Assert(hardwareService != null, "Provided hardwareService must not be null");
            this.hardwareService = hardwareService;
        }

        /// <summary>
        ///   Gets the monitor data from all monitors currently available.
        /// </summary>
        /// <value> The available monitors. </value>
        public IEnumerable<HardwareMonitorData> AvailableMonitors => monitorData;

        /// <summary>
        ///   Gets a value indicating whether [has monitors].
        /// </summary>
        /// <value> <c>true</c> if [has monitors]; otherwise, <c>false</c> . </value>
        public bool MonitorsReady => monitorsReady;

        /// <summary>
        ///   Implement this method to initialize your device. THIS METHOD IS CALLED EXACTLY ONCE
        ///   PER DEVICE. You retain and re-use all initialized hardware access available from the constructor.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Intializing FSC Thermal Monitoring");

            // get the device's probed monitors, fill out data list and add to the list of available monitors and readers
            foreach (var monitor in hardwareService.SensorData)
            {
                Log.LogInformation("+ Found FSC Monitor {0}", MonitorIdHelper.MonitorIdToString(monitor.MonitorId));
                // Only the ID and the range are kept. Current values are read from the service
                // each time they are requested.
                var tmpMonData = new HardwareMonitorData
                {
                    MonitorId = monitor.MonitorId,
                    Min = monitor.Minimum,
                    Max = monitor.Maximum
                };

                // The list is never cleared here, so each call to Initialize appends another entry
                // per probed monitor.
                monitorData.Add(tmpMonData);
            }

            // Set only after the loop has added every probed monitor, so a caller that sees
            // MonitorsReady true also sees the full AvailableMonitors list. It is never reset to
            // false.
            monitorsReady = true;
            Log.LogImportant("FSC Thermal Monitoring Intialized");
        }

        /// <summary>
        ///   Get the single current value for the given monitor ID
        /// </summary>
        /// <param name="monitorId"> The ID of the monitor to get the value for </param>
        /// <returns> The value of the monitor </returns>
        /// <exception cref="System.ArgumentException"> The provided monitor ID is not recognized / valid </exception>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            // The ID is not checked against the monitor list, so any validation rests with the
            // hardware service.
            return hardwareService.ReadSensorData(monitorId);
        }

        /// <summary>
        ///   Start the monitors. Set up any threads or periodic events you need to do this now.
        /// </summary>
        public void StartMonitors()
        {
            Log.LogImportant("Starting FSC Thermal Monitoring");
            hardwareService.StartMonitoring();
        }

        /// <summary>
        ///   Stop the monitors. This is called when your server is shutting down.
        /// </summary>
        public void StopMonitors()
        {
            Log.LogImportant("Stopping FSC Thermal Monitoring");
            hardwareService.StopMonitoring();
        }
    }
}
