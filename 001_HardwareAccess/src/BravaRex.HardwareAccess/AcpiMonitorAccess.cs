/*
 * Turns raw ACPI sensor readings into monitor values for three sensor classes, each an
 * AcpiMonitorClass that pairs a service read with a conversion and a fixed range. Initialize reads
 * the sampling period and, if that succeeds, does a first MonitorRead and marks the monitors
 * ready; if it throws, every class is dropped and later reads return an empty list. MonitorRead
 * forms monitor ids by adding each sensor's usage id to its class base offset, and removes any
 * class whose read returns null or throws. GetMonitorCurrentValue serves cached values and reads
 * again only after the sampling period has passed.
 */
namespace BravaRex.HardwareAccess
{

    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Provides monitoring of ACPI based monitoring values.
    /// </summary>
    public class AcpiMonitorAccess : IHardwareMonitorAccess, IHardwareMonitorDebug
    {
        /// <summary>
        /// MonitorRead shrinks this list as classes fail, and nothing adds entries back after the
        /// constructor.
        /// </summary>
        private List<AcpiMonitorClass> monitorClasses;

        /// <summary>
        /// Starts as an empty list so AvailableMonitors and lookups return nothing rather than
        /// failing before Initialize.
        /// </summary>
        private IEnumerable<HardwareMonitorDetail> monitorDetails;

        private IAcpiMonitoringService acpiMonService;

        /// <summary>
        /// Starts at DateTime's default, so the first GetMonitorCurrentValue call always reads the
        /// sensors.
        /// </summary>
        private DateTime lastSampleTime;

        private TimeSpan samplingPeriod;

        private bool monitorsReady;

        private bool acpiTempMonitor;

        public AcpiMonitorAccess(IAcpiMonitoringService acpiService)
        {
            monitorClasses = new List<AcpiMonitorClass>
            {
                new AcpiMonitorClass
                {
                    // Monitor ids in this class are this offset plus the sensor's usage id. The
                    // temperature conversion turns a raw 3000 into 300.0 - 273.15 = 26.85.
                    IdBaseOffset = 0xA1000000,
                    ClassRead = (svc) => { return svc.GetTemperatureSensorData(); },
                    DataConversion = (id, dval) =>
                    {
                        // formula based on ACPI spec defining a decimal 2 tenth's of Kelvin to convert.
                        return ((decimal)dval / (decimal)10.0) - (decimal)273.15;
                    },
                    MinimumValue = (decimal)-32.0,
                    MaximumValue = (decimal)128.0
                },
                new AcpiMonitorClass
                {
                    IdBaseOffset = 0xA2000000,
                    ClassRead = (svc) => { return svc.GetVoltageSensorData(); },
                    DataConversion = (id, dval) => { return VoltageDataConversion(id, dval); },
                    MinimumValue = (decimal)-15.0,
                    MaximumValue = (decimal)15.0
                },
                new AcpiMonitorClass
                {
                    IdBaseOffset = 0xA4000000,
                    ClassRead = (svc) => { return svc.GetFanSensorData(); },
                    DataConversion = (id, dval) => { return (decimal)dval; },
                    MinimumValue = 0,
                    MaximumValue = 20000
                },
            };

            monitorDetails = new List<HardwareMonitorDetail>();

            Contract.Assert(acpiService != null, "acpiService must not be null");
            acpiMonService = acpiService;
        }

        /// <summary>
        /// Gets the sampling period for monitoring.
        /// </summary>
        public TimeSpan SamplingPeriod => samplingPeriod;

        /// <summary>
        /// Gets the current details about monitors available on the system.
        /// </summary>
        public IEnumerable<HardwareMonitorDetail> MonitorDetails => monitorDetails;

        /// <summary>
        /// Gets the list of hardware monitors available to the client.
        /// </summary>
        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get
            {
                // Built anew from monitorDetails on each enumeration, with the id and the class
                // range but not the current value.
                return monitorDetails.Select(v => new HardwareMonitorData() { MonitorId = v.Id, Min = v.MinimumValue, Max = v.MaximumValue });
            }
        }

        /// <summary>
        /// Gets a value indicating if the monitor system is ready.
        /// </summary>
        public bool MonitorsReady => monitorsReady;

        /// <summary>
        /// Gets a value indicating if an ACPI temp monitor was detected.
        /// </summary>
        public bool AcpiTempMonitor => acpiTempMonitor;

        /// <summary>
        /// Initializes the monitoring system.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing ACPI Monitoring system");

            try
            {
                uint samplingMs = acpiMonService.GetSamplingPeriod();
                samplingPeriod = TimeSpan.FromMilliseconds(samplingMs);
                Log.LogImportant("ACPI Monitoring Sampling Period is {0}", samplingPeriod);
            }
            catch (Exception e)
            {
                Log.LogInformation("Could not get ACPI monitoring sampling period due to an exception. ACPI Monitoring Will be Disabled.");
                Log.LogInformation(e);
                // With no classes left, every later MonitorRead returns an empty list;
                // monitorsReady stays false and monitorDetails stays empty.
                monitorClasses.Clear();
                return;
            }

            monitorDetails = MonitorRead();
            monitorsReady = true;

            Log.LogImportant("ACPI Monitoring system Initialized");
        }

        /// <summary>
        /// Performs a sensor data read on the monitors list.
        /// </summary>
        /// <returns>Returns the sensor data for the monitors.</returns>
        public IEnumerable<HardwareMonitorDetail> PerformRead()
        {
            // Reads the service on every call regardless of the sampling period, and leaves the
            // cache used by GetMonitorCurrentValue unchanged.
            return MonitorRead();
        }

        /// <summary>
        /// Gets the current value of a monitor
        /// </summary>
        /// <param name="monitorId">The id of the monitor to read.</param>
        /// <returns>Returns the current value of the monitor.</returns>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            DateTime current = DateTime.Now;
            // With a 1000 ms period, a call 400 ms after the last read returns cached values, and
            // a call at 1000 ms or later reads again.
            if (current >= lastSampleTime.Add(samplingPeriod))
            {
                monitorDetails = MonitorRead();
                lastSampleTime = current;
            }

            // Returns 0 for an unknown id; MonitorRead keeps ids unique, so SingleOrDefault finds
            // at most one match.
            return monitorDetails.Where(v => v.Id == monitorId).Select(v => v.Value).SingleOrDefault();
        }

        /// <summary>
        /// Starts monitors if applicable.
        /// </summary>
        public void StartMonitors()
        {
            Log.LogImportant("Beginning ACPI monitoring.");
        }

        /// <summary>
        /// Stops monitors if applicable.
        /// </summary>
        public void StopMonitors()
        {
            Log.LogImportant("Stopped ACPI monitoring.");
        }

        private class AcpiMonitorClass
        {
            public uint IdBaseOffset { get; set; }

            public Func<IAcpiMonitoringService, byte[]> ClassRead { get; set; }

            public Func<uint, uint, decimal> DataConversion { get; set; }

            public decimal MinimumValue { get; set; }

            public decimal MaximumValue { get; set; }
        }

        private static decimal VoltageDataConversion(uint monitorId, uint dataValue)
        {
            // The raw value is in thousandths: 12000 becomes 12.000, and for monitor 0xA2000002 it
            // becomes -12.000.
            decimal retVal = (decimal)dataValue / (decimal)1000.0;
            switch (monitorId)
            {
                case 0xA2000002:
                case 0xA2000005:
                    // monitors 0x02 and 0x05 must be inverted
                    retVal = Decimal.Negate(retVal);
                    break;
            }

            return retVal;
        }

        private IEnumerable<HardwareMonitorDetail> MonitorRead()
        {
            var result = new List<HardwareMonitorDetail>();
            // Failed classes are collected here and removed after the loop, because removing from
            // monitorClasses while foreach enumerates it would throw.
            var deadGroups = new List<uint>();

            foreach (AcpiMonitorClass monClass in monitorClasses)
            {
                try
                {
                    byte[] classData = monClass.ClassRead(acpiMonService);
                    if (classData == null)
                    {
                        Log.LogWarning("Received null data reading ACPI monitor class 0x{0:X8}", monClass.IdBaseOffset);
                        deadGroups.Add(monClass.IdBaseOffset);
                        continue;
                    }

                    IEnumerable<AcpiMonitorInfo> monitors = AcpiHardwareSerialization.FromGetMonitorData(classData);

                    foreach (AcpiMonitorInfo monInfo in monitors)
                    {
                        uint monitorId = monInfo.UsageId + monClass.IdBaseOffset;
                        // Within one read, the first sensor reporting a given id is kept and later
                        // ones are skipped.
                        if (!result.Contains(v => v.Id == monitorId))
                        {
                            if (monitorId == 0xA1000001)
                            {
                                // The temperature monitor as it appears through ACPI is NOT trustworthy
                                // for some systems, so we ignore it.
                                continue;
                            }

                            result.Add(new HardwareMonitorDetail
                            {
                                Id = monitorId,
                                HardwareValue = monInfo.CurrentValue,
                                Value = monClass.DataConversion(monitorId, monInfo.CurrentValue),
                                MinimumValue = monClass.MinimumValue,
                                MaximumValue = monClass.MaximumValue
                            });

                            if (result.Contains(v => v.Id == 0xA1000001))
                            {
                                acpiTempMonitor = true;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Exception caught reading ACPI monitor class 0x{0:X8}", monClass.IdBaseOffset);
                    Log.LogError(e.ToString());
                    deadGroups.Add(monClass.IdBaseOffset);
                }
            }

            // The removal lasts for the object's lifetime, so a class that fails once is never
            // read again.
            foreach (uint offset in deadGroups)
            {
                Log.LogWarning("Removing ACPI Monitoring Class {0} due to a failure during read", offset);
                monitorClasses.RemoveAll(v => v.IdBaseOffset == offset);
            }

            return result;
        }
    }
}
