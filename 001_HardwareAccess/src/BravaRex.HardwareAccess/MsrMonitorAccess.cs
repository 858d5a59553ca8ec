/*
 * Keeps a list of processor monitors for power, frequency, temperature, voltage, utilization,
 * active core counts and throttling, and answers value queries from fields that a background
 * thread refreshes. Initialize must run first: it builds the monitor list from the platform's core
 * counts and feature flags, and it sizes the per-core arrays that the thread and
 * GetMonitorCurrentValue index. StartMonitors launches RunPerCoreMonitor, which wakes every 100
 * ms. Once the accumulated delay reaches the polling period, it reads per-core counters and
 * platform values through _ipfService and stores the computed results in the _last* fields.
 * StopMonitors clears the shared running flag and joins the thread, and the throttle checks write
 * back to the platform to clear the status bits they report.
 */
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.Common.Privileges;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using PlatformDetection;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Principal;
using System.Threading;

using static BravaRex.Common.CommonDefinitions;
using T = BravaRex.Common.CommonDefinitions.MonitorId;

namespace BravaRex.HardwareAccess
{

    /// <summary>
    /// Class that manages monitoring of MSRs on the target platform.
    /// </summary>
    public class MsrMonitorAccess : IHardwareMonitorAccess
    {
        private const double MultiplierTolerance = 0.001;
        /// <summary>
        /// Single-bit masks tested against the clip-reasons value read in DetectAllThrottle: bits
        /// 16, 17 and 21 feed the thermal check, bit 22 the external VR check, and bits 23/24 or
        /// 26/27 the graphics and per-family masks.
        /// </summary>
        private const ulong MaskBit16 = 1UL << 16;
        private const ulong MaskBit17 = 1UL << 17;
        private const ulong MaskBit21 = 1UL << 21;
        private const ulong MaskBit22 = 1UL << 22;
        private const ulong MaskBit23 = 1UL << 23;
        private const ulong MaskBit24 = 1UL << 24;
        private const ulong MaskBit26 = 1UL << 26;
        private const ulong MaskBit27 = 1UL << 27;
        /// <summary>
        /// Default threshold, in milliseconds, for the accumulated sleep time before a sampling
        /// pass runs; UpdatePollingPeriod replaces it.
        /// </summary>
        private const int DEFAULT_POLLING_PERIOD = 1000;
        /// <summary>
        /// Sentinel for the max P-core and E-core frequency meaning no core of that kind produced a
        /// value in a pass; the monitor thread keeps the previous maximum when it sees it.
        /// </summary>
        private const decimal InvalidCoreRatio = -1.0m;
        /// <summary>
        /// Divisor that turns the platform power readings into watts, e.g. 45000 becomes 45.
        /// </summary>
        private const decimal MilliwattsInWatt = 1000.0m;
        /// <summary>
        /// Upper bound for every frequency monitor after division by 10^9, which gives 11.3246208.
        /// </summary>
        private const decimal MaxTurboFrequency = 11324620800.0000m;
        /// <summary>
        /// Largest gap allowed between the counter-based and P-state-based frequency before the
        /// counter result is rejected; e.g. 4.05 against 4.2 differs by 0.15 and passes.
        /// </summary>
        private const decimal MAX_ACCEPTABLE_FREQUENCY_DIFFERENCE = 0.2m;
        /// <summary>
        /// Besides capping how many passes feed the E-core timestamp-rate average, this value is
        /// the sleep length in milliseconds of each loop turn and a scaling factor in the frequency
        /// formulas.
        /// </summary>
        private const int MONITOR_COUNT_NEEDED_FOR_ECORE_MNTR_AVERAGE = 100;

        /// <summary>
        /// Static, so every instance shares it; StartMonitors sets it, StopMonitors clears it, and
        /// the monitor loop checks it once per turn.
        /// </summary>
        private static bool _isCpuMonitorRunning = false;
        /// <summary>
        /// Graphics clip-reason bits 23 and 24, tested and cleared by
        /// ComputeGraphicsCurrentLimitMonitorValue.
        /// </summary>
        private static ulong GRAPHICS_CURRENT_LIMIT_MASK = MaskBit23 | MaskBit24;

        /// <summary>
        /// Set only for one processor family in Initialize; otherwise both stay 0, which makes the
        /// matching throttle checks always report no throttling.
        /// </summary>
        private ulong PowerThermalMonitorPerfLimitMask;
        private ulong CurrentMonitorCorePerfLimitMask;
        private IPlatformInformation _platformInfo;
        private IPlatformDetect _platformDetect;
        private IIpfService _ipfService;
        private IComputeBclkProvider _cpuBclk;
        /// <summary>
        /// Per-core caches indexed by ArchPhysicalCoreIndex and sized in Initialize to the P-core
        /// and E-core counts; the monitor thread writes them and GetMonitorCurrentValue reads them.
        /// </summary>
        private decimal[] _lastCoreFrequency;
        private decimal[] _lastCoreTemperatures;
        private decimal[] _lastCoreVoltages;
        private decimal[] _lastCoreUtilization;
        private decimal[] _lastECoreFrequency;
        private decimal[] _lastECoreTemperatures;
        private decimal[] _lastECoreVoltages;
        private decimal[] _lastECoreUtilization;
        private Thread _cpuMonitorThread;
        private bool _areMonitorsReady;
        /// <summary>
        /// One processor-time counter per logical core, indexed by LogicalCoreIndex, created at the
        /// start of the monitor thread.
        /// </summary>
        private IPerformanceCounter[] _performanceCounter;
        private int _pollingPeriod;
        private IPerformanceCounterFactory _performanceCounterFactory;
        /// <summary>
        /// Filled by Initialize and exposed by AvailableMonitors; Initialize appends without
        /// clearing, so each call adds its entries again.
        /// </summary>
        private List<HardwareMonitorData> _monitorList = new List<HardwareMonitorData>();
        private decimal _lastPackagePower = 0m;
        private decimal _lastIaPower = 0m;
        private decimal _lastGraphicsPower = 0m;
        private decimal _lastMaxPcoreFrequency = 0m;
        private decimal _lastMaxEcoreFrequency = 0m;
        /// <summary>
        /// The active-count caches start at 1 P-core and 0 E-cores, matching the floor
        /// ComputeActivePerformanceCores applies, until the first pass replaces them.
        /// </summary>
        private decimal _lastActiveCoreCount = 1m;
        private decimal _lastActivePerformanceCoreCount = 1m;
        private decimal _lastActiveEfficientCoreCount = 0m;
        private decimal _lastThrottlePercent = 0m;
        private decimal _lastPowerThrottlePercent = 0m;
        private decimal _lastCurrentThrottlePercent = 0m;
        private decimal _lastGraphicsCurrentThrottle = 0m;
        private decimal _lastExternalVRThrottlePercent = 0m;
        private decimal _lastPMAXThrottlePercent = 0m;
        private decimal _lastPackageTemperature = 0m;
        /// <summary>
        /// TjMax read in Initialize; it forms the top of the temperature monitor range.
        /// </summary>
        private decimal _temperatureSensorBase = 0m;
        /// <summary>
        /// Running mean of the E-core timestamp-counter rate in ticks per second, and the pass
        /// counter it rests on; once the counter passes 100 the mean is frozen and reused.
        /// </summary>
        private decimal _ecoreMntrAverage = 0m;
        private int _ecoreMntrMonitorCount = 0;

#pragma warning disable 1591

        /// <summary>
        /// Stores the injected services; only the first three are asserted non-null, while cpuBclk
        /// and pcFactory are stored as given and first used by the monitor thread.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "3")]
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "4", Justification = "Handled by Assert")]
        public MsrMonitorAccess(IPlatformInformation platInfo, IPlatformDetect detect, IIpfService ipfService, IComputeBclkProvider cpuBclk, IPerformanceCounterFactory pcFactory)
        {
            Contract.Assert(platInfo != null, "platInfo parameter must not be null.");
            Contract.Assert(detect != null, "detect parameter must not be null.");
            Contract.Assert(ipfService != null, "ipfService parameter must not be null.");

            _platformInfo = platInfo;
            _platformDetect = detect;
            _ipfService = ipfService;
            _cpuBclk = cpuBclk;
            _performanceCounterFactory = pcFactory;
        }

        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get
            {
                // Returns the live list, so it is empty until Initialize has run.
                return _monitorList;
            }
        }
#pragma warning restore 1591

        public bool MonitorsReady
        {
            get
            {
                // Becomes true after the first pass that yields a valid P-core maximum and, on
                // hybrid parts, a valid E-core maximum; only Initialize sets it back to false.
                return _areMonitorsReady;
            }
        }

#pragma warning disable 1591
        // Tell the unusedmember detector that this function is used from other projects.
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "AvoidExcessiveComplexity")]
        [InjectionMethod]
        public void Initialize()
        {
            // Called by the Unity container after construction because of InjectionMethod. Builds
            // the monitor list in a fixed order with a Min/Max range per entry, then reads thermal
            // limits; the TCC and TjMax reads pass throwOnException, so a failure there aborts
            // Initialize partway.
            Log.LogImportant("Initializing MSR Monitoring system");
            // Readiness stays false until the monitor thread completes a pass with valid maxima.
            _areMonitorsReady = false;
            _pollingPeriod = DEFAULT_POLLING_PERIOD;

            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.PackagePower,
                Min = 0,
                Max = 500,
            });

            // Graphics power is listed only when integrated graphics is detected; the monitor
            // thread reads it under the same condition.
            if (_platformDetect.IsiGfxPresent)
            {
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = (uint)T.GraphicsPower,
                    Min = 0,
                    Max = 200,
                });
            }

            // The client monitors minimum and maximum
            if (_platformInfo.ProcessorConstants.IsClient)
            {
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = (uint)T.IaPower,
                    Min = 0,
                    Max = 300.0m  // NOTE: This is not an accurate number but in the absence of dynamic results
                                        // or product defs, this is the best guess we can come up with.
                });
            }

            // The frequency range is MaxTurboFrequency divided by 10^9, i.e. 11.3246208.
            if (_platformInfo.NumPhysicalPCores != 0)
            {
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = (uint)T.MaxPcoreFrequency,
                    Min = 0,
                    Max = MaxTurboFrequency / (decimal)Math.Pow(10, 9),
                });
            }

            // The combined active core count is always listed, ranging up to all physical cores.
            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.ActiveCoreCount,
                Min = 0,
                Max = _platformInfo.NumPhysicalCores,
            });

            // if it is hybrid CPU then add the E-core monitors and the active core counts
            if (_platformInfo.NumPhysicalECores != 0)
            {
                // Hybrid-only monitors: E-core max frequency and the split active counts. On a
                // part without E-cores only the combined count is published, though the thread
                // still computes both parts.
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = (uint)T.MaxEcoreFrequency,
                    Min = 0,
                    Max = MaxTurboFrequency / (decimal)Math.Pow(10, 9),
                });
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = (uint)T.ActivePerformanceCoreCount,
                    Min = 0,
                    Max = _platformInfo.NumPhysicalPCores,
                });
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = (uint)T.ActiveEfficientCoreCount,
                    Min = 0,
                    Max = _platformInfo.NumPhysicalECores,
                });
            }


            // Throttle monitors are 0/1 flags, so their range is 0 to 1.
            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.ThrottlePercent,
                Min = 0,
                Max = 1,
            });

            // Only one processor family sets the power-thermal and current-limit masks; for any
            // other family they remain 0.
            BravaRex.Common.ProcessorFamily family = _platformInfo.ProcessorFamily;
            switch (family)
            {
                case BravaRex.Common.ProcessorFamily.SkylakeT2:
                {
                    PowerThermalMonitorPerfLimitMask = MaskBit26 | MaskBit27;
                    CurrentMonitorCorePerfLimitMask = MaskBit23 | MaskBit24;
                }
                break;
            }

            // Arrays are sized by core kind; a count of 0 gives an empty array, so a part without
            // E-cores has no E-core slots to write.
            _lastCoreTemperatures = new decimal[_platformInfo.NumPhysicalPCores];
            _lastECoreTemperatures = new decimal[_platformInfo.NumPhysicalECores];
            _lastCoreFrequency = new decimal[_platformInfo.NumPhysicalPCores];
            _lastECoreFrequency = new decimal[_platformInfo.NumPhysicalECores];
            _lastCoreVoltages = new decimal[_platformInfo.NumPhysicalPCores];
            _lastECoreVoltages = new decimal[_platformInfo.NumPhysicalECores];
            _lastCoreUtilization = new decimal[_platformInfo.NumPhysicalPCores];
            _lastECoreUtilization = new decimal[_platformInfo.NumPhysicalECores];

            // The TCC offset is read only when the platform reports it programmable, else it is 0;
            // e.g. TjMax 100 and offset 10 give a temperature range up to 90.
            decimal tccOffset = _ipfService.GetBoolValue("Platform.SOC.Thermal.IsTCCOffsetProgrammable", throwOnException : true)
                ? _ipfService.GetTemperatureValue("Platform.SOC.Thermal.TCCOffset", throwOnException : true)
                : 0.0m;
            _temperatureSensorBase = _ipfService.GetTemperatureValue("Platform.SOC.Thermal.TjMax", throwOnException: true);

            // Take keeps only as many ids from each MonitorIdHelper list as the part has cores of
            // that kind, so the id at position i in a list maps to slot i of the matching cache
            // array, which is how GetMonitorCurrentValue resolves it.
            foreach (uint coreMonitor in MonitorIdHelper.CoreTemperature.Take((int)_platformInfo.NumPhysicalPCores)
                .Concat(MonitorIdHelper.ECoreTemperature.Take((int)_platformInfo.NumPhysicalECores))
                .ToArray())
            {
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = coreMonitor,
                    Min = 0,
                    // From Lynnfield settings we start from the base temperature, i.e. the top of the temp scale.  We then
                    // subtract the processor's TCC offset turbo threshold to compare to this scale.
                    Max = _temperatureSensorBase - tccOffset
                });
            }

            // Frequency, voltage and utilization monitors follow the same P-then-E pattern with
            // fixed upper bounds of 11.3246208, 3.0 and 100.
            foreach (uint coreMonitor in MonitorIdHelper.CoreFrequency.Take((int)_platformInfo.NumPhysicalPCores)
                .Concat(MonitorIdHelper.ECoreFrequency.Take((int)_platformInfo.NumPhysicalECores)))
            {
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = coreMonitor,
                    Min = 0,
                    Max = MaxTurboFrequency / (decimal)Math.Pow(10, 9)   // NOTE: This is not an accurate number but in the absence of dynamic results
                });
            }

            foreach (uint coreMonitor in MonitorIdHelper.CoreVoltage.Take((int)_platformInfo.NumPhysicalPCores)
                .Concat(MonitorIdHelper.ECoreVoltage.Take((int)_platformInfo.NumPhysicalECores)))
            {
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = coreMonitor,
                    Min = 0,
                    Max = 3.0m
                });
            }

            foreach (uint coreMonitor in MonitorIdHelper.CoreUtilization.Take((int)_platformInfo.NumPhysicalPCores)
                .Concat(MonitorIdHelper.ECoreUtilization.Take((int)_platformInfo.NumPhysicalECores)))
            {
                _monitorList.Add(new HardwareMonitorData
                {
                    MonitorId = coreMonitor,
                    Min = 0,
                    Max = 100
                });
            }
            // Package temperature shares the per-core temperature range.
            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.PackageTemperature,
                Min = 0,
                // From Lynnfield settings we start from the base temperature, i.e. the top of the temp scale.  We then
                // subtract the processor's TCC offset turbo threshold to compare to this scale.
                Max = _temperatureSensorBase - tccOffset
            });

            // Ring frequency is not cached by the thread; GetMonitorCurrentValue reads it on
            // demand.
            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.RingFrequency,
                Min = 0,
                Max = MaxTurboFrequency / (decimal)Math.Pow(10, 9)
            });

            // The remaining throttle monitors are also 0/1 flags that DetectAllThrottle sets on
            // each pass.
            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.PowerThrottlePercent,
                Min = 0,
                Max = 1
            });

            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.CurrentThrottlePercent,
                Min = 0,
                Max = 1
            });

            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.GraphicsCurrentThrottle,
                Min = 0,
                Max = 1
            });

            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.ExternalVRThrottlePercent,
                Min = 0,
                Max = 1
            });

            _monitorList.Add(new HardwareMonitorData
            {
                MonitorId = (uint)T.PMAXThrottlePercent,
                Min = 0,
                Max = 1
            });

            Log.LogImportant("MSR Monitoring system Initialized");
        }

        /// <summary>
        /// Get the current value for the specified monitor.
        /// </summary>
        /// <param name="monitorId">Id of monitor to get value for.</param>
        /// <returns>current monitor value.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode", Justification = "long switch case required")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "can not avoid adding one more monitor(power throttling) to this category")]
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            // Named monitors return the field the monitor thread last wrote; before the first pass
            // these are the fields' initial values, e.g. 0 for power and 1 for the active core
            // count.
            decimal monitorValue;
            switch (monitorId)
            {
                case (uint)MonitorId.PackagePower:
                    monitorValue = _lastPackagePower;
                    break;
                case (uint)MonitorId.IaPower:
                    monitorValue = _lastIaPower;
                    break;
                case (uint)MonitorId.GraphicsPower:
                    monitorValue = _lastGraphicsPower;
                    break;
                case (uint)MonitorId.MaxPcoreFrequency:
                    monitorValue = _lastMaxPcoreFrequency;
                    break;
                case (uint)MonitorId.MaxEcoreFrequency:
                    monitorValue = _lastMaxEcoreFrequency;
                    break;
                case (uint)MonitorId.ActiveCoreCount:
                    monitorValue = _lastActiveCoreCount;
                    break;
                case (uint)MonitorId.ActivePerformanceCoreCount:
                    monitorValue = _lastActivePerformanceCoreCount;
                    break;
                case (uint)MonitorId.ActiveEfficientCoreCount:
                    monitorValue = _lastActiveEfficientCoreCount;
                    break;
                case (uint)MonitorId.ThrottlePercent:
                    monitorValue = _lastThrottlePercent;
                    break;
                case (uint)MonitorId.PowerThrottlePercent:
                    monitorValue = _lastPowerThrottlePercent;
                    break;
                case (uint)MonitorId.CurrentThrottlePercent:
                    monitorValue = _lastCurrentThrottlePercent;
                    break;
                case (uint)MonitorId.GraphicsCurrentThrottle:
                    monitorValue = _lastGraphicsCurrentThrottle;
                    break;
                case (uint)MonitorId.ExternalVRThrottlePercent:
                    monitorValue = _lastExternalVRThrottlePercent;
                    break;
                case (uint)MonitorId.PMAXThrottlePercent:
                    monitorValue = _lastPMAXThrottlePercent;
                    break;
                case (uint)MonitorId.PackageTemperature:
                    monitorValue = _lastPackageTemperature;
                    break;
                case (uint)MonitorId.RingFrequency:
                    // Ring frequency is read live on each call; the ratio reading is scaled by
                    // 0.001, so 4000 gives 4.0, and a DriverAccessException yields 0 instead of
                    // propagating.
                    try
                    {
                        uint ringRatio = _ipfService.GetUintValue("Platform.SOC.Overclocking.Performance.UncoreCurrentRatio");
                        monitorValue = ringRatio * 0.001M;
                    }
                    catch (DriverAccessException)
                    {
                        monitorValue = 0M;
                    }
                    break;
                default:
                    // Per-core ids are resolved by searching each helper list in turn; the id's
                    // position in its list is the index into the matching cached array. The
                    // dictionary is rebuilt on each call, and an id found in no list returns 0.
                    Dictionary<IReadOnlyList<uint>, decimal[]> perCoreMonitorValues =
                        new Dictionary<IReadOnlyList<uint>, decimal[]>
                    {
                        // Core Monitors
                        { MonitorIdHelper.CoreFrequency, _lastCoreFrequency },
                        { MonitorIdHelper.CoreUtilization, _lastCoreUtilization },
                        { MonitorIdHelper.CoreVoltage, _lastCoreVoltages },
                        { MonitorIdHelper.CoreTemperature, _lastCoreTemperatures },
                        { MonitorIdHelper.ECoreFrequency, _lastECoreFrequency },
                        { MonitorIdHelper.ECoreUtilization, _lastECoreUtilization },
                        { MonitorIdHelper.ECoreVoltage, _lastECoreVoltages },
                        { MonitorIdHelper.ECoreTemperature, _lastECoreTemperatures },
                    };

                    monitorValue = 0;
                    foreach (KeyValuePair<IReadOnlyList<uint>, decimal[]> monitorSet in perCoreMonitorValues)
                    {
                        // IndexOf returns -1 when the id is not in this list, so the search moves
                        // on; e.g. the third id in the E-core voltage list returns
                        // _lastECoreVoltages[2].
                        int monitorNumber = monitorSet.Key.ToList().IndexOf(monitorId);
                        if (monitorNumber >= 0)
                        {
                            monitorValue = monitorSet.Value[monitorNumber];
                            break;
                        }
                    }

                    break;
            }
            return monitorValue;
        }

#pragma warning restore 1591

        #region Hardware Monitoring

        /// <summary>
        /// Start the monitoring thread.
        /// </summary>
        public void StartMonitors()
        {
            Log.LogImportant("Beginning MSR monitoring.");

            // Create and start monitoring thread
            try
            {
                // The flag is set before Start so the loop sees it on its first check; each call
                // creates a new thread and overwrites _cpuMonitorThread.
                _isCpuMonitorRunning = true;
                _cpuMonitorThread = new Thread(RunPerCoreMonitor);
                if (null != _cpuMonitorThread)
                {
                    _cpuMonitorThread.Start();
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception thrown when attempting to start MSR monitoring.");
            }
        }

        /// <summary>
        /// Updates the polling period based on settings manager or default config setting.
        /// </summary>
        /// <param name="period">Period between polling in milliseconds.</param>
        public void UpdatePollingPeriod(int period)
        {
            // Takes effect on the next loop turn. Because the loop advances its delay in 100 ms
            // steps, the real interval is the period rounded up to a multiple of 100, e.g. 250
            // gives 300 ms, and 0 or less runs a pass on every turn.
            _pollingPeriod = period;
        }

        /// <summary>
        /// Stops them monitoring thread from recording and calculating monitor values/
        /// </summary>
        public void StopMonitors()
        {
            try
            {
                // Clearing the flag lets the loop finish its current turn, including up to a 100
                // ms sleep, before Join returns; if StartMonitors never ran, _cpuMonitorThread is
                // null and the resulting exception is only logged.
                _isCpuMonitorRunning = false;
                _cpuMonitorThread.Join();
                Log.LogImportant("Stopped MSR monitoring.");
            }
            catch (Exception ex)
            {
                Log.LogError("Exception thrown while attempting to stop MSR monitoring.");
                Log.LogError(ex.ToString());
            }
        }

        /// <summary>
        /// Incremental mean where the pass count is one ahead of the samples: at count 2 the
        /// average becomes the first sample, at count 3 it becomes (avg × 1 + x) / 2, and in
        /// general (avg × (n − 2) + x) / (n − 1); at count 1 or less nothing changes.
        /// </summary>
        private void UpdateEcoreMntrAverage(decimal latestValue)
        {
            // can only average upto MONITOR COUNT NEEDED
            // the first iteration is thrown away, so the count is one ahead of the samples
            if (_ecoreMntrMonitorCount > 1)
            {
                _ecoreMntrAverage = (_ecoreMntrAverage * (_ecoreMntrMonitorCount - 2) + latestValue) /
                    (_ecoreMntrMonitorCount - 1);
            }
        }

        /// <summary>
        /// Computes a core frequency from APERF/MPERF deltas between two passes;
        /// ComputePerCoreFrequencyValues then multiplies the result by referenceFrequency/100. The
        /// checked subtractions throw OverflowException when a later reading is smaller than the
        /// earlier one, and the caller then skips that core.
        /// </summary>
        private decimal GetPerfCounterBasedFrequency(PerCoreReadOutput firstTimestampCtrRead,
            PerCoreReadOutput secondTimestampCtrRead, double timestampCtrTimeDeltaSeconds,
            PerCoreReadOutput firstAperfCtrRead, PerCoreReadOutput secondAperfCtrRead,
            PerCoreReadOutput firstMperfCtrRead, PerCoreReadOutput secondMperfCtrRead, double maxNonTurboRatio,
            CoreInformation core)
        {
            double mperfDelta = checked(secondMperfCtrRead.PerCoreData[core.LogicalCoreIndex]
                - firstMperfCtrRead.PerCoreData[core.LogicalCoreIndex]);
            double aperfDelta = checked(secondAperfCtrRead.PerCoreData[core.LogicalCoreIndex]
                - firstAperfCtrRead.PerCoreData[core.LogicalCoreIndex]);
            // factor is the ratio of actual to reference cycles, and 0 when MPERF did not advance;
            // e.g. deltas of 3.5e9 and 2.5e9 give 1.4.
            double factor = (mperfDelta > 0) && (aperfDelta >= 0) ? (aperfDelta / mperfDelta) : 0;

            decimal counterBasedFrequency;
            if (core.Arch == CoreArchitecture.Performance)
            {
                // P-core case: the factor times the max non-turbo ratio gives an effective ratio,
                // e.g. 1.4 × 36 = 50.4. That becomes (50.4 − 0.001) × 100 / 1000 = 5.0399, and the
                // caller's × reference/100 with a reference of 100 leaves 5.0399; ratios of 0.001
                // or less give 0.
                decimal effectiveRatio = (decimal)(factor * maxNonTurboRatio);
                counterBasedFrequency = (effectiveRatio > (0.001m))
                    ? (effectiveRatio - 0.001m) * (MONITOR_COUNT_NEEDED_FOR_ECORE_MNTR_AVERAGE) / 1000m
                    : 0;
            }
            else
            {
                decimal ecoreMntr;
                // E-core case: while the pass count is at most 100, the timestamp-counter rate in
                // ticks per second is measured, e.g. a delta of 3.6e9 over 1.0 s gives 3.6e9;
                // afterwards the frozen average is used. With a factor of 1.2 this yields 4.32
                // before the caller's scaling.
                if (_ecoreMntrMonitorCount <= MONITOR_COUNT_NEEDED_FOR_ECORE_MNTR_AVERAGE)
                {
                    ecoreMntr = (decimal)(checked(secondTimestampCtrRead.PerCoreData[core.LogicalCoreIndex]
                        - firstTimestampCtrRead.PerCoreData[core.LogicalCoreIndex]) / timestampCtrTimeDeltaSeconds);
                    UpdateEcoreMntrAverage(ecoreMntr);
                }
                else
                {
                    ecoreMntr = _ecoreMntrAverage;
                }

                counterBasedFrequency = (decimal)factor * ecoreMntr / 1000000000m;
            }

            return counterBasedFrequency;
        }

        /// <summary>
        /// Takes bits 8 to 14 of the P-state reading as the ratio and scales it by the reference;
        /// e.g. a raw value of 0x2A00 gives ratio 42 and, with reference 100, 4.2. A failed read
        /// returns 0.
        /// </summary>
        private decimal GetPstateBasedFrequency(PerCoreReadOutput perCorePstateRatios, decimal lastReferenceFrequency,
            CoreInformation core)
        {
            decimal pstateBasedFrequency = 0;
            if (perCorePstateRatios.Success)
            {
                const ulong PstateMask = (0x7f << 8);
                ulong pstateCoreRatio = (perCorePstateRatios.PerCoreData[core.LogicalCoreIndex] & PstateMask) >> 8;
                pstateBasedFrequency = pstateCoreRatio * lastReferenceFrequency / 1000m;
            }
            return pstateBasedFrequency;
        }

        /// <summary>
        /// Rejects the counter result when any of the four APERF/MPERF reads failed, or when it
        /// differs from the P-state result by more than 0.2.
        /// </summary>
        private bool IsCounterBasedFrequencyValid(PerCoreReadOutput firstAperfRead, PerCoreReadOutput secondAperfRead,
            PerCoreReadOutput firstMperfRead, PerCoreReadOutput secondMperfRead,
            decimal pstateBasedFrequency, decimal counterBasedFrequency, CoreInformation core)
        {
            bool counterBasedFrequencyValid = true;
            if ((!firstAperfRead.Success) || (!secondAperfRead.Success) || (!firstMperfRead.Success) ||
                 (!secondMperfRead.Success))
            {
                counterBasedFrequencyValid = false;
            }
            // filter off anomalies in counter based frequency values
            else if (System.Math.Abs(counterBasedFrequency - pstateBasedFrequency) > MAX_ACCEPTABLE_FREQUENCY_DIFFERENCE)
            {
                counterBasedFrequencyValid = false;
            }
            return counterBasedFrequencyValid;
        }

        /// <summary>
        /// Walks the logical cores once per physical core and fills coreFreq/eCoreFreq at each
        /// core's ArchPhysicalCoreIndex, preferring the counter result and falling back to the
        /// P-state result. A core with neither keeps its previous value, and a maximum stays at
        /// InvalidCoreRatio for a core kind that got no value this pass.
        /// </summary>
        private MonitorResults ComputePerCoreFrequencyValues(
            PerCoreReadOutput firstAperfRead, PerCoreReadOutput secondAperfRead,
            PerCoreReadOutput firstMperfRead, PerCoreReadOutput secondMperfRead,
            PerCoreReadOutput firstTimestampCtrRead, PerCoreReadOutput secondTimestampCtrRead, double timestampCtrTimeDeltaSeconds,
            double maxNonTurboRatio,
            PerCoreReadOutput perCorePstateRatios,
            ref decimal[] coreFreq, ref decimal[] eCoreFreq)
        {
            decimal maxPerformanceCoreFrequency = InvalidCoreRatio;
            decimal maxEfficientCoreFrequency = InvalidCoreRatio;
            MonitorResults monitorResults = new MonitorResults();
            try
            {
                // The reference frequency is read once per pass and used by both methods; if this
                // read throws, the outer catch logs it and the maxima assignments are skipped.
                decimal referenceFrequency = _cpuBclk.GetComputeRealtimeBclkValue();

                int lastPhysicalCore = -1;
                foreach (CoreInformation core in _platformInfo.Cores)
                {
                    // Only a core whose physical index equals the one just handled is skipped, so
                    // sibling threads are skipped when they follow each other in Cores.
                    if (core.PhysicalCoreIndex == lastPhysicalCore)
                    {
                        continue;
                    }

                    try
                    {
                        // Cores with a physical index at or beyond NumPhysicalCores are ignored,
                        // and lastPhysicalCore is updated only after this check.
                        if (core.PhysicalCoreIndex >= _platformInfo.NumPhysicalCores)
                        {
                            continue;
                        }
                        lastPhysicalCore = core.PhysicalCoreIndex;

                        decimal processorFrequency = 0m;
                        // The P-state result is computed first because the validity check compares
                        // the counter result against it.
                        decimal pstateBasedFrequency = GetPstateBasedFrequency(perCorePstateRatios, referenceFrequency, core);

                        // The scaling by referenceFrequency/100 cancels the 100 used inside
                        // GetPerfCounterBasedFrequency, leaving ratio × reference / 1000 for
                        // P-cores.
                        decimal counterBasedFrequency = GetPerfCounterBasedFrequency(
                               firstTimestampCtrRead, secondTimestampCtrRead, timestampCtrTimeDeltaSeconds,
                               firstAperfRead, secondAperfRead, firstMperfRead, secondMperfRead, maxNonTurboRatio, core) *
                                   (referenceFrequency / (MONITOR_COUNT_NEEDED_FOR_ECORE_MNTR_AVERAGE));

                        bool counterBasedFrequencyValid = IsCounterBasedFrequencyValid(firstAperfRead,
                                                                           secondAperfRead, firstMperfRead,
                                                                           secondMperfRead, pstateBasedFrequency,
                                                                           counterBasedFrequency, core);

                        // Choice order: the valid counter value, else the P-state value if that
                        // read succeeded, else the core is skipped for this pass.
                        bool usePstateReadout = perCorePstateRatios.Success;
                        if (counterBasedFrequencyValid)
                        {
                            processorFrequency = counterBasedFrequency;
                        }
                        else if (usePstateReadout)
                        {
                            processorFrequency = pstateBasedFrequency;
                        }
                        else
                        {
                            continue;
                        }

                        if (core.Arch == CoreArchitecture.Performance)
                        {
                            coreFreq[core.ArchPhysicalCoreIndex] = processorFrequency;
                            // Maxima start at -1, so the first core of each kind with a value
                            // always replaces it.
                            maxPerformanceCoreFrequency = processorFrequency > maxPerformanceCoreFrequency ?
                                processorFrequency : maxPerformanceCoreFrequency;
                        }
                        else
                        {
                            eCoreFreq[core.ArchPhysicalCoreIndex] = processorFrequency;
                            maxEfficientCoreFrequency = processorFrequency > maxEfficientCoreFrequency ?
                                processorFrequency : maxEfficientCoreFrequency;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure for one core, such as a missing dictionary key or an overflow
                        // in a counter delta, is logged and the loop goes on to the next core.
                        Log.LogInformation(string.Format("Exception occurred while calculating per core frequency values: {0}", ex.ToString()));
                    }
                }

                monitorResults.MaxPcoreFrequency = maxPerformanceCoreFrequency;
                monitorResults.MaxEcoreFrequency = maxEfficientCoreFrequency;
            }
            catch (Exception ex)
            {
                Log.LogError(string.Format("Exception thrown while computing processor frequency and/or active core count: {0}", ex.Message));
            }
            return monitorResults;
        }

        /// <summary>
        /// Converts each physical core's VID reading to volts by dividing by 8192 and rounding to
        /// three places; e.g. 9830 gives 1.19995… and then 1.200. A zero reading leaves the cached
        /// value unchanged, and a missing key throws into the monitor loop, which then skips the
        /// rest of that pass.
        /// </summary>
        private void ComputeVoltageMonitorValues(PerCoreReadOutput voltageRead,
            ref decimal[] coreVolt, ref decimal[] eCoreVolt)
        {
            // a physical core has two logical cores or threads associated if HT is enabled
            foreach (CoreInformation core in _platformInfo.Cores.PhysicalCores)
            {
                ulong coreReadout = voltageRead.PerCoreData[core.LogicalCoreIndex];
                if (coreReadout != 0)
                {
                    // correction component used in conversion of msr reading to voltage equivalent is 8192 in decimal
                    decimal corecomponent = (decimal)coreReadout / 8192;
                    decimal coreVoltage = Decimal.Round(corecomponent, 3);

                    if (core.Arch == CoreArchitecture.Performance)
                    {
                        coreVolt[core.ArchPhysicalCoreIndex] = coreVoltage;
                    }
                    else
                    {
                        eCoreVolt[core.ArchPhysicalCoreIndex] = coreVoltage;
                    }
                }
            }
        }

        /// <summary>
        /// Groups logical cores by physical index, sums their processor-time readings and averages
        /// them into an integer. Convert.ToInt32 rounds half to even, so readings of 30 and 45 give
        /// 37.5 and then 38. If any thread reports MonitorUndefinedValue, the whole core gets that
        /// value.
        /// </summary>
        private void ComputePerCoreCpuUtilizationValues(ref decimal[] cpuUsage, ref decimal[] eCoreUsage)
        {
            // a physical core has two logical cores or threads associated if HT is enabled
            var physicalCores = from c in _platformInfo.Cores
                                group c by c.PhysicalCoreIndex into g
                                select g;
            foreach (var group in physicalCores)
            {
                decimal totalCpuUsage = new decimal();
                foreach (CoreInformation core in group)
                {
                    decimal singleThreadedCpuUsage = _performanceCounter[core.LogicalCoreIndex].NextValue();
                    if (singleThreadedCpuUsage == (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue)
                    {
                        totalCpuUsage = (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue;
                        break;
                    }
                    totalCpuUsage += singleThreadedCpuUsage;
                }

                int averageCpuUsage = IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue;
                if (totalCpuUsage != (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue)
                    averageCpuUsage = Convert.ToInt32(totalCpuUsage / group.Count());

                // The first core of the group decides which array and slot receive the average.
                if (group.First().Arch == CoreArchitecture.Performance)
                {
                    cpuUsage[group.First().ArchPhysicalCoreIndex] = (decimal)averageCpuUsage;
                }
                else
                {
                    eCoreUsage[group.First().ArchPhysicalCoreIndex] = (decimal)averageCpuUsage;
                }

            }
        }

        /// <summary>
        /// Counts P-cores whose last utilization exceeds 5, and any undefined value makes the whole
        /// count undefined. A result of 0 is raised to 1, so the P-core count never reports 0.
        /// </summary>
        private int ComputeActivePerformanceCores()
        {
            int activeNum = 0;
            foreach (decimal coreValue in _lastCoreUtilization)
            {
                if (coreValue == (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue)
                {
                    return IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue;
                }

                if (coreValue > 5)
                {
                    activeNum++;
                }
            }
            if (activeNum.Equals(0)) activeNum = 1;
            return activeNum;
        }

        /// <summary>
        /// Same rule for E-cores but without the floor: 0 active E-cores stays 0, and a part
        /// without E-cores always yields 0.
        /// </summary>
        private int ComputeActiveEfficientCores()
        {
            int activeNum = 0;
            foreach (decimal coreValue in _lastECoreUtilization)
            {
                if (coreValue == (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue)
                {
                    return IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue;
                }

                if (coreValue > 5)
                {
                    activeNum++;
                }
            }
            return activeNum;
        }

        /// <summary>
        /// Entry point of the monitor thread.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "firstvalue")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "can not avoid adding one more condition to this category")]
        private void RunPerCoreMonitor()
        {
            // Runs until _isCpuMonitorRunning is cleared. Each turn sleeps 100 ms, and a sampling
            // pass runs when the accumulated sleep reaches _pollingPeriod. The first pass only
            // records baseline counter reads, so frequencies come from the second pass on. An
            // exception before the loop, such as the max non-turbo ratio read failing, ends the
            // thread after logging.
            try
            {
                Log.LogInformation("Beginning per core monitor thread");

                // the TSC always run at a rate determined by the processor speed (max non-turbo frequency of the)
                // processor in question
                double maxNonTurboRatio = _ipfService.GetUintValue("Platform.SOC.Info.MaxNonTurboRatio", throwOnException: true);
                // The stopwatch times the interval between timestamp-counter reads for the E-core
                // rate; it is reset and stopped once enough samples have been taken.
                Stopwatch timer = new Stopwatch();
                bool firstIteration = true;
                PerCoreReadOutput previousAperfRead = new PerCoreReadOutput();
                PerCoreReadOutput previousMperfRead = new PerCoreReadOutput();
                PerCoreReadOutput previousTimestampCtrRead = new PerCoreReadOutput();
                PerCoreReadOutput currentTimestampCtrRead = new PerCoreReadOutput();
                double previousTimeInTicks = 0;
                double currentTimeInTicks = 0;
                timer.Start();
                int msDelayTime = 0;
                Thread.CurrentThread.Priority = ThreadPriority.Highest;
                Log.LogInformation("Start generating Performance counter data.");
                const string PERF_COUNTER_PRIVILEGE = "SeSystemEnvironmentPrivilege";
                string[] requiredPrivileges = { PERF_COUNTER_PRIVILEGE };
                // One counter per logical core. The delegate names the counter instance: index i
                // maps to "0,i" when that instance exists, else to group i/64 and index i%64, e.g.
                // 70 becomes "1,6".
                int perfCounterCount = _platformInfo.Cores.Count();
                _performanceCounter = new IPerformanceCounter[perfCounterCount];
                for (int i = 0; i < perfCounterCount; ++i)
                {
                    int capturedIndex = i;
                    _performanceCounter[i] = _performanceCounterFactory.CreatePerformanceCounter("Processor Information", "% Processor Time", delegate()
                    {
                        PerformanceCounterCategory category = new PerformanceCounterCategory("Processor Information");
                        string instance = $"0,{capturedIndex}";
                        if (!category.InstanceExists(instance))
                        {
                            // We are on a system with more than 64 cores, so instead use grouping across CPU groups of 64 cores
                            // to determine the name of the performance counter instance.
                            int group = capturedIndex / 64;
                            int core = capturedIndex % 64;
                            instance = $"{group},{core}";
                        }
                        return instance;
                    });
                }

                // The value returned by ElevatePrivileges is held for the whole loop and disposed
                // when the loop ends.
                using (Privilege.ElevatePrivileges(requiredPrivileges))
                {
                    while (_isCpuMonitorRunning)
                    {
                        try
                        {
                            // A pass runs once the accumulated delay reaches the polling period;
                            // with the default 1000 ms that is every tenth 100 ms turn.
                            if (msDelayTime >= _pollingPeriod)
                            {
                                // read IA32_THERM_STATUS MSR
                                PerCoreReadOutput thermalRead = ReadPerCoreValues(PerCoreFeature.CoreTemperature,
                                    _platformInfo.Cores.AllCoreAffinity, false);
                                // read MSR_PERF_STATUS MSR to get core voltage
                                PerCoreReadOutput voltageRead = ReadPerCoreValues(PerCoreFeature.VidStatus,
                                    _platformInfo.Cores.AllCoreAffinity, false);
                                // The delay is reset only after the thermal and voltage reads, so
                                // a failure in those two reads retries on the next turn, while a
                                // failure in any later step still waits a full period.
                                msDelayTime = 0;

                                PerCoreReadOutput secondAperfRead = ReadPerCoreValues(PerCoreFeature.Aperf,
                                    _platformInfo.Cores.AllCoreAffinity, false);

                                PerCoreReadOutput secondMperfRead = ReadPerCoreValues(PerCoreFeature.Mperf,
                                    _platformInfo.Cores.AllCoreAffinity, false);

                                // Timestamp-counter reads, taken over the E-cores only, and their
                                // tick times are sampled while the pass count is at most 100;
                                // afterwards the last read and time stay as they are and the
                                // stopwatch is reset once.
                                if (_ecoreMntrMonitorCount <= MONITOR_COUNT_NEEDED_FOR_ECORE_MNTR_AVERAGE)
                                {
                                    // only read TIME_STAMP_COUNTER until we get _ecoreMntrAverage
                                    currentTimestampCtrRead = ReadPerCoreValues(PerCoreFeature.TimestampCounter,
                                        _platformInfo.Cores.AllECoresAffinity, false);
                                    currentTimeInTicks = timer.ElapsedTicks;
                                }
                                else if (timer.IsRunning)
                                {
                                    timer.Reset();
                                }

                                // The count advances on every pass, including the first, which is
                                // why UpdateEcoreMntrAverage treats it as one ahead of the
                                // samples.
                                _ecoreMntrMonitorCount += 1;
                                // throw away the first iteration since we want to compute frequency from
                                // the second iteration
                                if (!firstIteration)
                                {
                                    // Elapsed seconds between this and the previous
                                    // timestamp-counter read, from stopwatch ticks divided by
                                    // Stopwatch.Frequency.
                                    double timestampCtrTimeDeltaSeconds = (currentTimeInTicks - previousTimeInTicks)
                                        / Stopwatch.Frequency;

                                    // read current multiplier values from msr. these may not
                                    // be the multiplier values for last polling period
                                    PerCoreReadOutput perCorePstateRatios = ReadPerCoreValues(PerCoreFeature.Pstate,
                                                                _platformInfo.Cores.AllCoreAffinity, false);

                                    MonitorResults results = ComputePerCoreFrequencyValues(
                                               previousAperfRead, secondAperfRead,
                                               previousMperfRead, secondMperfRead, previousTimestampCtrRead, currentTimestampCtrRead,
                                               timestampCtrTimeDeltaSeconds, maxNonTurboRatio, perCorePstateRatios,
                                               ref _lastCoreFrequency, ref _lastECoreFrequency);
                                    // A sentinel maximum keeps the previous value, so the
                                    // published max frequency never drops to -1.
                                    _lastMaxPcoreFrequency = !results.MaxPcoreFrequency.Equals(InvalidCoreRatio) ? 
                                        results.MaxPcoreFrequency : _lastMaxPcoreFrequency;
                                    _lastMaxEcoreFrequency = !results.MaxEcoreFrequency.Equals(InvalidCoreRatio) ?
                                        results.MaxEcoreFrequency : _lastMaxEcoreFrequency;
                                    // Readiness needs a valid P-core maximum and, when E-cores
                                    // exist, a valid E-core maximum.
                                    if (!results.MaxPcoreFrequency.Equals(InvalidCoreRatio) &&
                                        (_platformInfo.NumPhysicalECores == 0 || !results.MaxEcoreFrequency.Equals(InvalidCoreRatio)))
                                    {
                                        _areMonitorsReady = true;
                                    }
                                }
                                // This pass's reads become the baseline for the next one; this
                                // runs on the first pass too, where the frequency step is skipped.
                                previousAperfRead = secondAperfRead;
                                previousMperfRead = secondMperfRead;
                                previousTimestampCtrRead = currentTimestampCtrRead;
                                previousTimeInTicks = currentTimeInTicks;
                                firstIteration = false;

                                ComputeCoreTemperatureValues(thermalRead, ref _lastCoreTemperatures,
                                    ref _lastECoreTemperatures);

                                // Package temperature and power are read without throwOnException;
                                // the power readings are divided down to watts.
                                _lastPackageTemperature = _ipfService.GetTemperatureValue("Platform.SOC.Thermal.PackageTemp");

                                _lastPackagePower = _ipfService.GetUintValue("Platform.SOC.Power.PSys") / MilliwattsInWatt;
                                _lastIaPower = _ipfService.GetUintValue("Platform.SOC.Power.IA") / MilliwattsInWatt;

                                if (_platformDetect.IsiGfxPresent)
                                {
                                    _lastGraphicsPower = _ipfService.GetUintValue("Platform.SOC.Power.IntegratedGfx") / MilliwattsInWatt;
                                }

                                // The throttle checks both read and clear status bits, so each
                                // flag reflects events since the previous pass.
                                DetectAllThrottle();

                                ComputeVoltageMonitorValues(voltageRead, ref _lastCoreVoltages,
                                    ref _lastECoreVoltages);

                                // Utilization must be computed before the active counts, because
                                // those read the cached utilization arrays.
                                ComputePerCoreCpuUtilizationValues(ref _lastCoreUtilization, ref _lastECoreUtilization);
                                _lastActivePerformanceCoreCount = ComputeActivePerformanceCores();
                                _lastActiveEfficientCoreCount = ComputeActiveEfficientCores();
                                // The total active count is undefined if either part is, else it
                                // is their sum; e.g. 3 P-cores and 2 E-cores give 5.
                                if (_lastActivePerformanceCoreCount == (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue
                                    || _lastActiveEfficientCoreCount == (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue)
                                    _lastActiveCoreCount = (decimal)IntelOverclockingSDK.Common.Constants.MonitorUndefinedValue;
                                else
                                    _lastActiveCoreCount = _lastActivePerformanceCoreCount + _lastActiveEfficientCoreCount;
                            }
                        }
                        catch (Exception)
                        {
                            // An exception ends the current pass early, skipping its later steps;
                            // the loop then continues with the next turn.
                            Log.LogError("Error ocurred during monitoring loop.");
                        }

                        // The 100 ms constant serves as the sleep length of each turn.
                        int ecoreMntrDelay = MONITOR_COUNT_NEEDED_FOR_ECORE_MNTR_AVERAGE;
                        // put monitoring thread to sleep for ecoremntr delay time period and then wake up and read monitor values
                        Thread.Sleep(ecoreMntrDelay);
                        // increment the delay amount each iteration by delay amount
                        msDelayTime += ecoreMntrDelay;
                    }
                }
            }
            catch (Exception ex)
            {
                // Reached when setup before the loop fails or an exception escapes the loop; the
                // thread then ends.
                Log.LogError(string.Format("Exception occurred during per core monitoring: {0}", ex.Message));
                Log.LogError(ex.StackTrace);
            }

            Log.LogInformation("Per core monitor thread has stopped.");
        }

        /// <summary>
        /// Reads one per-core feature for the given cores and keys the returned data by its
        /// position in the response (0, 1, 2 and so on), while callers look values up by
        /// LogicalCoreIndex. Success mirrors the response flag, and the data is kept even when the
        /// read failed.
        /// </summary>
        private PerCoreReadOutput ReadPerCoreValues(PerCoreFeature feature,
            IEnumerable<int> cores, bool doRetries)
        {
            PerCoreReadOutput ret = new PerCoreReadOutput();
            var response = _ipfService.GetPerCoreValues(feature, _ipfService.ConvertCoresListToGroupAffinities(cores), doRetries);
            ret.PerCoreData = response.Data
                .Select((value, index) => new { index, value })
                .ToDictionary(pair => pair.index, pair => pair.value);

            ret.Success = response.IsSuccessful;
            return ret;
        }

        #region Detect all throttle availability

        /// <summary>
        /// Reads the clip-reasons value once and hands the same snapshot to each check, and each
        /// check writes that snapshot back with its own bits cleared. Flags are 1 when the event
        /// was seen, else 0. The graphics read throws on failure, which ends the pass in the
        /// monitor loop.
        /// </summary>
        private void DetectAllThrottle()
        {
            ulong perfLimitStatus = _ipfService.GetUintValue("Platform.SOC.Diagnostics.ClipReasons");
            _lastThrottlePercent = ComputeThermalMonitorValue(perfLimitStatus) ? 1 : 0;
            _lastPowerThrottlePercent = ComputePowerThermalMonitorValue(perfLimitStatus) ? 1 : 0;
            _lastCurrentThrottlePercent = ComputeCurrentLimitMonitorValue(perfLimitStatus) ? 1 : 0;
            _lastExternalVRThrottlePercent = ComputeExternalVRThrottleMonitorValue(perfLimitStatus) ? 1 : 0;
            _lastPMAXThrottlePercent = ComputePMAXMonitorValue() ? 1 : 0;

            // The graphics flag is updated only when integrated graphics is present; otherwise it
            // stays 0.
            if (_platformDetect.IsiGfxPresent)
            {
                ulong gtPerfLimit = _ipfService.GetUintValue("Platform.Graphics.Diagnostics.ClipReasons", throwOnException: true);
                _lastGraphicsCurrentThrottle = ComputeGraphicsCurrentLimitMonitorValue(gtPerfLimit) ? 1 : 0;
            }
        }

        private bool ComputeGraphicsCurrentLimitMonitorValue(ulong gtPerfLimit)
        {
            // Either bit 23 or bit 24 counts, and both are cleared once reported.
            if ((gtPerfLimit & GRAPHICS_CURRENT_LIMIT_MASK) != 0)
            {
                ResetMsrLogBits("Platform.Graphics.Diagnostics.ClipReasons", gtPerfLimit, GRAPHICS_CURRENT_LIMIT_MASK);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes the value back with the masked bits cleared, and only if any are set; e.g. value
        /// 0x430000 with the mask for bits 16, 17 and 21 clears 0x30000 and writes 0x400000,
        /// keeping bit 22.
        /// </summary>
        private void ResetMsrLogBits(string path, ulong value, ulong mask)
        {
            ulong bitsToReset = value & mask;
            if (bitsToReset != 0)
            {
                _ipfService.SetValue(path, value & ~bitsToReset);
            }
        }

        private bool ComputeThermalMonitorValue(ulong perfLimitStatus)
        {
            // Reports thermal throttling when clip-reason bits 16, 17 or 21 are set, or when the
            // thermal-monitor or PROCHOT log is nonzero; every source is checked and cleared, not
            // only the first that matches.
            bool retVal = false;
            // MNTR throttle - bits 16, 17, 21 defined in StatusUtils::msr_therm_status()
            if (((perfLimitStatus & MaskBit21) > 0) || ((perfLimitStatus & MaskBit16) > 0) || ((perfLimitStatus & MaskBit17) > 0))
            {
                ResetMsrLogBits("Platform.SOC.Diagnostics.ClipReasons", perfLimitStatus, MaskBit16 | MaskBit17 | MaskBit21);
                retVal = true;
            }
            if (_ipfService.GetUintValue("Platform.SOC.Thermal.Status.Diagnostics.ThermalMonitorLog") != 0)
            {
                _ipfService.SetValue("Platform.SOC.Thermal.Status.Diagnostics.ThermalMonitorLog", 0L);
                retVal = true;
            }
            if (_ipfService.GetUintValue("Platform.SOC.Thermal.Status.Diagnostics.ProchotLog") != 0)
            {
                _ipfService.SetValue("Platform.SOC.Thermal.Status.Diagnostics.ProchotLog", 0L);
                retVal = true;
            }

            return retVal;
        }

        private bool ComputeCurrentLimitMonitorValue(ulong perfLimitStatus)
        {
            bool retVal = false;
            // With the mask left at 0, which holds for every family but one, this always returns
            // false.
            if ((perfLimitStatus & CurrentMonitorCorePerfLimitMask) != 0)
            {
                ResetMsrLogBits("Platform.SOC.Diagnostics.ClipReasons", perfLimitStatus, CurrentMonitorCorePerfLimitMask);
                retVal = true;
            }

            return retVal;
        }

        private bool ComputePowerThermalMonitorValue(ulong perfLimitStatus)
        {
            // Same pattern with the power-thermal mask; a mask of 0 also makes this always return
            // false.
            if ((perfLimitStatus & PowerThermalMonitorPerfLimitMask) != 0)
            {
                ResetMsrLogBits("Platform.SOC.Diagnostics.ClipReasons", perfLimitStatus, PowerThermalMonitorPerfLimitMask);
                return true;
            }
            return false;
        }

        private bool ComputeExternalVRThrottleMonitorValue(ulong perfLimitStatus)
        {
            // External VR throttling - PerfLimitStatus bit 22
            if ((perfLimitStatus & MaskBit22) != 0)
            {
                ResetMsrLogBits("Platform.SOC.Diagnostics.ClipReasons", perfLimitStatus, MaskBit22);
                return true;
            }
            return false;
        }

        private bool ComputePMAXMonitorValue()
        {
            // PMAX uses its own log value, which is reset to 0 once seen.
            if (_ipfService.GetUintValue("Platform.SOC.Thermal.Status.Diagnostics.PmaxLog") != 0)
            {
                _ipfService.SetValue("Platform.SOC.Thermal.Status.Diagnostics.PmaxLog", 0L);
                return true;
            }
            return false;
        }
        #endregion Detect all throttle availability

        private void ComputeCoreTemperatureValues(PerCoreReadOutput thermalReadData,
            ref decimal[] coreTemps, ref decimal[] eCoreTemps)
        {
            // Stores raw thermal readings per physical core without conversion. A slot is written
            // only when the read succeeded, the core's key is present and its index is within the
            // array; any miss leaves the previous value.
            if (thermalReadData.Success)
            {
                foreach (CoreInformation core in _platformInfo.Cores.PhysicalCores)
                {
                    if (thermalReadData.PerCoreData.TryGetValue(core.LogicalCoreIndex, out ulong value))
                    {
                        int coreindex = core.ArchPhysicalCoreIndex;
                        if (core.Arch == CoreArchitecture.Performance)
                        {
                            if (coreindex >= 0 && coreindex < coreTemps.Length)
                            {
                                coreTemps[coreindex] = value;
                            }
                        }
                        else
                        {
                            if (coreindex >= 0 && coreindex < eCoreTemps.Length)
                            {
                                eCoreTemps[coreindex] = value;
                            }
                        }
                    }
                }
            }
        }
        #endregion Hardware Monitoring

#pragma warning restore 1591

    }
}
