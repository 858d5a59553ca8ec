/*
 * Exposes CPU-side hardware monitors through IHardwareMonitorAccess: graphics frequency, media
 * frequency, voltage and temperature, memory frequency and system agent voltage. Initialize runs
 * by injection after construction. It probes the platform, fills the monitor list with ids and
 * min/max ranges, and seeds cached readings. Callers then poll GetMonitorCurrentValue, which
 * dispatches by id to a calculator that reads values through the IPF service or the OC mailbox.
 * Most cached readings and the SAGV lookup dictionaries are static, so every instance shares them,
 * and several reads are skipped while the current time is within 1000 ms of a stored access time.
 */
using Microsoft.Practices.Unity;
using PlatformDetection;
using System;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    public class CpuMonitorAccess : IHardwareMonitorAccess
    {
        /// <summary>
        /// All four dependencies are asserted non-null; _monitorList is already created by its
        /// field initializer, so the assertion on it holds before any assignment.
        /// </summary>
        public CpuMonitorAccess(IPlatformDetect platformDetect, IPlatformInformation platformInfo, IIpfService ipfService, IOcMailboxAccess ocMailboxAccess )
        {
            Contract.Assert(platformDetect != null,  "platformDetect must not be null");
            Contract.Assert(platformInfo != null,    "platformInfo must not be null");
            Contract.Assert(ipfService != null,      "ipfService must not be null");
            Contract.Assert(ocMailboxAccess != null, "ocMailboxAccess must not be null");
            Contract.Assert(_monitorList != null,    "monitorList must not be null");

            _platformDetect = platformDetect;
            _platformInfo = platformInfo;
            _ipfService = ipfService;
            _ocMailboxAccess = ocMailboxAccess;
            // The static access times are reset to DateTime.MinValue, so MinValue plus the polling
            // period is always in the past and the first poll after construction goes to the
            // hardware rather than the cache.
            _lastGfxPerfAccessTime = DateTime.MinValue;
            _lastMemFreqAccessTime = DateTime.MinValue;
            _lastSAVoltageAccessTime = DateTime.MinValue;
        }

        /// <summary>
        /// Returns the live list that Initialize fills; it is empty until Initialize runs.
        /// </summary>
        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get { return _monitorList; }
        }

        /// <summary>
        /// Stays false until Initialize reaches its last step, so an exception thrown by any probe
        /// there leaves it false.
        /// </summary>
        public bool MonitorsReady
        {
            get { return _areMonitorsReady; }
        }

        /// <summary>
        /// Must be called after the specific derived class has been created
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing CPU Monitoring system");
            Contract.Assert(_monitorList != null, "Available monitors collection must not be null.");

            // Graphics monitors are considered only when integrated graphics is present. The
            // frequency monitor is added only if the probe read succeeds, and that read also seeds
            // _lastGfxFrequency through the ref argument.
            if (_platformDetect.IsiGfxPresent)
            {
                if (IsGraphicsFrequencyMonitorAvailable(ref _lastGfxFrequency))
                {
                    var data = new HardwareMonitorData()
                    {
                        MonitorId = (uint)MonitorId.GfxFrequency,
                        Min = 0,
                        Max = 5000.00M,
                    };
                    _monitorList.Add(data);
                }

                // The media frequency and voltage monitors are not offered on the processor family
                // named in this check.
                if (_platformInfo.ProcessorFamily != ProcessorFamily.MeteorLake) //not available in MTL
                {
                    var data = new HardwareMonitorData()
                    {
                        MonitorId = (uint)MonitorId.GfxMediaFrequency,
                        Min = 0,
                        Max = 5000.00M,
                    };
                    _monitorList.Add(data);

                    data = new HardwareMonitorData()
                    {
                        MonitorId = (uint)MonitorId.GfxVoltage,
                        Min = 0,
                        Max = 2.00M,
                    };
                    _monitorList.Add(data);
                }

                if (_platformInfo.ProcessorConstants.IsClient)
                {
                    // The graphics temperature monitor is added only on client parts whose
                    // validity flag reads true. The value read next is kept in the static
                    // _temperatureSensorBase, which serves both as this monitor's Max and as the
                    // base from which GetMonitorCurrentValue subtracts the offset.
                    var graphicsTemperatureValid = 
                        _ipfService.GetBoolValue("Platform.SOC.Thermal.GraphicsTemperatureValid", true);
                    if (graphicsTemperatureValid)
                    {
                        _temperatureSensorBase = 
                             _ipfService.GetTemperatureValue("Platform.SOC.Thermal.TjMax", true);
                        var data = new HardwareMonitorData()
                        {
                            MonitorId = (uint)MonitorId.GfxTemperature,
                            Min = 0,
                            Max = _temperatureSensorBase,
                        };
                        _monitorList.Add(data);
                    }
                }

                // Seeds the shared perf status and a voltage taken from its low byte before the
                // first poll; for example, a low byte of 0x80 (128) gives 128 / 128 = 1.0.
                _lastGfxPerfReadValue =
                    _ipfService.GetUintValue("Platform.SOC.Performance.TurboGraphicsPerfStatus", true);
                _lastGfxVoltage =
                    (_lastGfxPerfReadValue & 0xFF) / 128.0M;
             }

            // On client parts the memory frequency monitor is added and seeded through
            // CalculateMemorySpeed, which also fills the SAGV caches from the mailbox.
            if (_platformInfo.ProcessorConstants.IsClient)
            {
                var data = new HardwareMonitorData()
                {
                    MonitorId = (uint)MonitorId.MemoryFrequency,
                    Min = 0,
                    Max = 12800,
                };
                _monitorList.Add(data);

                _lastMemoryFrequency =
                    CalculateMemorySpeed();
            }

            // The system agent voltage monitor depends only on processor family, not on graphics
            // presence or client status.
            if (_platformInfo.ProcessorFamily != ProcessorFamily.MeteorLake) //not available in MTL
            {
                var data = new HardwareMonitorData()
                {
                    MonitorId = (uint)MonitorId.SaVoltage,
                    Min = 0,
                    Max = 3.0M,
                };

                _monitorList.Add(data);
            }

            _areMonitorsReady = true;
            Log.LogImportant("CPU Monitoring system Initialized");
        }

        /// <summary>
        /// Determines whether graphics frequency monitor is available on this platform.
        /// </summary>
        /// <returns>
        /// true if available, false otherwise.
        /// </returns>
        private bool IsGraphicsFrequencyMonitorAvailable(ref decimal graphicsFrequency)
        {
            // Any exception from the read makes the monitor unavailable and leaves the ref
            // argument at its previous value.
            bool available = true;

            try
            {
                graphicsFrequency =
                    _ipfService.GetUintValue("Platform.Graphics.IGfx.Performance.Frequency.ActualFrequency", false);
            }
            catch (Exception ex)
            {
                available = false;
                Log.LogError("Graphics frequency monitor not available" + ex.Message);
            }
            return available;
        }
        /// <summary>
        /// Called at set intervals to get the current value of the monitored counter
        /// </summary>
        /// <param name="monitorId">The id of the monitored counter</param>
        /// <returns>The monitored counter's current value</returns>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            decimal upmReading = 0;
            // The cast does not validate the id; an unknown value falls to default and returns 0.
            switch ((MonitorId)monitorId)
            {
                case MonitorId.GfxFrequency:
                    {
                        upmReading = CalculateGfxFrequency();
                    }
                    break;

                case MonitorId.GfxMediaFrequency:
                    {
                        upmReading = CalculateGfxMediaFrequency();
                    }
                    break;

                case MonitorId.GfxVoltage:
                    {
                        upmReading = CalculateGfxVoltage();
                    }
                    break;

                case MonitorId.GfxTemperature:
                    {
                        upmReading = 0;
                        // The validity flag and offset are read on every call, with no polling
                        // check. When the flag is false the reading is 0; otherwise, with a base
                        // of 100 and an offset of 15, the result is 85.
                        bool graphicsTemperatureValid = _ipfService.GetBoolValue("Platform.SOC.Thermal.GraphicsTemperatureValid", false);
                        if (graphicsTemperatureValid)
                        {
                            //Read the TCCOffset Register value
                            decimal tccOffset = _ipfService.GetTemperatureValue("Platform.SOC.Thermal.GraphicsTCCOffset", false);
                            upmReading = _temperatureSensorBase - tccOffset;
                        }
                    }
                    break;

                case MonitorId.MemoryFrequency:
                    {
                        // Within the polling period after _lastMemFreqAccessTime the cached
                        // frequency is returned without touching the hardware.
                        if (DateTime.Now > _lastMemFreqAccessTime.AddMilliseconds(_pollingPeriod))
                        {
                            _lastMemoryFrequency = CalculateMemorySpeed();
                        }
                        upmReading = _lastMemoryFrequency;
                    }
                    break;

                case MonitorId.SaVoltage:
                    {
                        upmReading = CalculateSAVoltage();
                    }
                    break;

                default:
                    break;
            }
            return upmReading;
        }

        /// <summary>
        /// Only logs; no sampling runs here, because values are produced on demand by
        /// GetMonitorCurrentValue.
        /// </summary>
        public void StartMonitors()
        {
            Log.LogImportant("Beginning CPU monitoring.");
        }

        /// <summary>
        /// The argument is ignored; the polling period stays the readonly 1000 ms.
        /// </summary>
        public void UpdatePollingPeriod(int period)
        {
            //Note: deprecated
        }

        public void StopMonitors()
        {
            Log.LogImportant("Stopped CPU monitoring.");
        }

        private uint GetSagvRatioForPoint(uint sagvPoint)
        {
            // The ratio for each SAGV point is read from the mailbox once and then served from the
            // static dictionary, shared by all instances.
            if (!_sagvPointRatioDict.ContainsKey(sagvPoint))
            {
                _sagvPointRatioDict[sagvPoint] = _ocMailboxAccess.ReadMailboxValue(MailboxFieldId.SagvPointRatio[sagvPoint], true);
            }
            return _sagvPointRatioDict[sagvPoint];
        }

        private uint GetSagvGearFromSagvGearIndex(uint sagvGearIndex)
        {
            uint sagvGear;
            // Maps gear index 0 to gear 2 and index 1 to gear 4. Any other index throws
            // ArgumentException; no caller here catches it, so it reaches Initialize or
            // GetMonitorCurrentValue.
            switch (sagvGearIndex)
            {
                case 0:
                    sagvGear = 2;
                    break;

                case 1:
                    sagvGear = 4;
                    break;

                default:
                    throw new ArgumentException("Invalid SAGV gear index " + sagvGearIndex.ToString());
            }
            return sagvGear;
        }

        private uint GetSagvGearForPoint(uint sagvPoint)
        {
            // The dictionary is assigned only after the mailbox read and mapping succeed, so a
            // throw leaves no entry and the next call tries again.
            if (!_sagvPointGearDict.ContainsKey(sagvPoint))
            {
                _sagvPointGearDict[sagvPoint] = GetSagvGearFromSagvGearIndex(
                    _ocMailboxAccess.ReadMailboxValue(MailboxFieldId.SagvPointGear[sagvPoint], true));
            }
            return _sagvPointGearDict[sagvPoint];
        }

        private decimal CalculateMemorySpeed()
        {
            // One third, applied to the ratio-times-gear product.
            decimal memoryResolutionFactor = 0.3333333333333333333333333333M;
            uint qClkIndex = _ipfService.GetUintValue(
                "Platform.Memory.Status.QCLKCurrentIndex", false);
            uint sagvRatio = GetSagvRatioForPoint(qClkIndex);
            uint sagvGear = GetSagvGearForPoint(qClkIndex);
            // checked makes a product beyond uint range throw OverflowException instead of
            // wrapping; for example, ratio 40 and gear 2 give 80 * 1/3 ≈ 26.67.
            return checked(sagvRatio * sagvGear) * memoryResolutionFactor;
        }

        private decimal CalculateGfxFrequency()
        {
            // A failed read is logged, and the previous cached frequency is returned unchanged.
            if (DateTime.Now > _lastGfxPerfAccessTime.AddMilliseconds(_pollingPeriod))
            {
                try
                {
                    _lastGfxFrequency =
                        _ipfService.GetUintValue(
                            "Platform.Graphics.IGfx.Performance.Frequency.ActualFrequency", true);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Exception occurred while reporting GfxFrequency");
                    Log.LogWarning(ex);
                }
            }
            return _lastGfxFrequency;
        }

        private decimal CalculateGfxMediaFrequency()
        {
            // The media frequency is a 9-bit field (511 is nine set bits) starting at bit 11. It
            // is masked, shifted down and divided by 6; for example, a field value of 600 gives
            // 100.
            int GfxBit_in_1MHzDigits = 11;
            if (DateTime.Now > _lastGfxPerfAccessTime.AddMilliseconds(_pollingPeriod))
            {
                try
                {
                    _lastGfxPerfReadValue =
                        _ipfService.GetUintValue(
                            "Platform.SOC.Performance.TurboGraphicsPerfStatus", false);
                    // This shares _lastGfxPerfReadValue with CalculateGfxVoltage, so a read here
                    // also changes the raw value the voltage calculation uses.
                    _lastGfxMediaFrequency =
                        ((_lastGfxPerfReadValue & (511U << GfxBit_in_1MHzDigits)) >> GfxBit_in_1MHzDigits) / 6.0M;
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Exception occurred while reporting GfxMediaFrequency");
                    Log.LogWarning(ex);
                }
            }
            return _lastGfxMediaFrequency;
        }

        private decimal CalculateGfxVoltage()
        {
            // The read sits outside the try block, so an IPF exception propagates to the caller;
            // only the conversion below is guarded.
            if (DateTime.Now > _lastGfxPerfAccessTime.AddMilliseconds(_pollingPeriod))
            {
                _lastGfxPerfReadValue =
                    _ipfService.GetUintValue(
                        "Platform.SOC.Performance.TurboGraphicsPerfStatus", false);
            }
            try
            {
                switch (_platformInfo.ProcessorFamily)
                {
                    case ProcessorFamily.MeteorLake:
                        {
                            // Uses the low 11 bits times 2.5 / 1000; for example, a raw value of
                            // 400 gives 1.0.
                            _lastGfxVoltage =
                                (_lastGfxPerfReadValue & 0x7FF) * 2.5M / 1000.0M;
                            break;
                        }
                    default:
                        {
                            // Uses the low 8 bits divided by 128, the same formula that seeds the
                            // value in Initialize.
                            _lastGfxVoltage =
                                (_lastGfxPerfReadValue & 0xFF) / 128.0M;
                            break;
                        }
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Exception occurred while reporting GfxVoltage");
                Log.LogWarning(ex);
            }
            return _lastGfxVoltage;
        }

        private decimal CalculateSAVoltage()
        {
            uint saVoltagereadValue = 0U;
            if (DateTime.Now > _lastSAVoltageAccessTime.AddMilliseconds(_pollingPeriod))
            {
                saVoltagereadValue =
                    _ipfService.GetUintValue(
                        "Platform.SystemAgent.Voltage.CurrentValue", false);
            }
            try
            {
                // Divides the raw value by 8192 and rounds to three decimals; for example, 6144
                // gives 0.750.
                _lastSAVoltage =
                    Math.Round((decimal)saVoltagereadValue / 8192.0M, 3);
            }
            catch (Exception ex)
            {
                Log.LogWarning("Exception occurred while reporting System Agent Voltage");
                Log.LogWarning(ex);
            }
            return _lastSAVoltage;
        }

        /// <summary>
        /// Per-instance list, filled once by Initialize and exposed by AvailableMonitors.
        /// </summary>
        private List<HardwareMonitorData> _monitorList = new List<HardwareMonitorData>();
        /// <summary>
        /// Static, so the base set by the last Initialize applies to every instance.
        /// </summary>
        private static decimal _temperatureSensorBase = 0;
        private static uint _lastGfxPerfReadValue = 0;
        private static decimal _lastGfxFrequency = 0;
        private static decimal _lastGfxMediaFrequency = 0;
        private static decimal _lastGfxVoltage = 0;
        private static decimal _lastMemoryFrequency = 0;
        private static decimal _lastSAVoltage = 0;
        /// <summary>
        /// These times are compared against the current time plus _pollingPeriod to decide whether
        /// to re-read the hardware.
        /// </summary>
        private static DateTime _lastGfxPerfAccessTime;
        private static DateTime _lastMemFreqAccessTime;
        private static DateTime _lastSAVoltageAccessTime;
        private bool _areMonitorsReady = false;
        private readonly int _pollingPeriod = 1000; //1 sec, i.e., polling period for Monitors
        private IPlatformDetect _platformDetect;
        private IPlatformInformation _platformInfo;
        private IIpfService _ipfService;
        private IOcMailboxAccess _ocMailboxAccess;
        /// <summary>
        /// Keyed by SAGV point, which CalculateMemorySpeed takes from the current QCLK index; the
        /// entries last for the life of the process.
        /// </summary>
        private static Dictionary<uint, uint> _sagvPointRatioDict = new Dictionary<uint, uint>();
        private static Dictionary<uint, uint> _sagvPointGearDict = new Dictionary<uint, uint>();
    }
}
