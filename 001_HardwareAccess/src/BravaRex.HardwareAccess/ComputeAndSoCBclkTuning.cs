/*
 * Tunes and monitors the base clock of two domains, core compute and SoC, on processor families
 * from RaptorLake onward. The constructor records two things for each domain: whether its clock is
 * internal (the mailbox reports a nonzero internal reading) and whether its IPF reference-clock
 * path returns readings. These flags then steer every read and write. Tuning values are read from
 * and written to OC mailbox fields, and only internally clocked domains are settable; a compute
 * write on an external clock is redirected to the SoC domain. Realtime monitor values prefer the
 * IPF path and fall back to mailbox fields, and the controls and monitors are built on first
 * access.
 */
namespace BravaRex.HardwareAccess
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using IntelOverclockingSDK.Common;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;

    /// <summary>
    /// One record per domain, filled once by SetUpBclkDomains. Source decides whether writes are
    /// possible and which mailbox field is read. MmioMonitorSupported decides whether realtime
    /// readings come from the IPF path instead of the mailbox.
    /// </summary>
    internal class BclkDomainInfo
    {
        public BclkDomain Domain { get; set; }
        public BclkSource Source { get; set; }
        public string MmioIpfPath { get; set; }
        public bool MmioMonitorSupported { get; set; }
        public uint RealtimeInternalOcmbField { get; set; }
        public uint RealtimeExternalOcmbField { get; set; }
    }

    public class ComputeAndSoCBclkTuning : IHardwareAccessDevice, IHardwareMonitorAccess, IComputeBclkProvider
    {
        private const decimal KHzInMHz = 1000.0m;

        private static class TuningControlIds
        {
            public const uint ComputeBclk = 1;
            public const uint SoCBclk = 32005;
        }

        private static class MonitorIds
        {
            public const uint CoreComputeBclk = 15;
            public const uint SoCBclk = 1012;
        }

        private static class InternalBclkConstants
        {
            public const uint ActiveCpuCoreBclk = 442;
            public const uint SocBclkValue = 450;
        }

        private static class CoreRealtimeConstants
        {
            public const uint InternalCpuReferenceClock = 448;
            public const uint ExternalCpuReferenceClock = 449;
            public const uint InternalSoCReferenceClock = 77;
            public const uint ExternalSoCReferenceClock = 96;
        }

        private static class ReferenceClockConstants
        {
            public const string CpuReferenceClockIpfPath = "Platform.SOC.Overclocking.ReferenceClock.CpuReferenceClockFrequency";
            public const string SoCReferenceClockIpfPath = "Platform.SOC.Overclocking.ReferenceClock.SocReferenceClockFrequency";
        }

        /// <summary>
        /// _controls and _availableMonitors stay null until their properties are first read; they
        /// are then built once and cached.
        /// </summary>
        private List<TuningControlData> _controls;
        private IOcMailboxAccess _mailboxAccess;
        private IPlatformInformation _platformInfo;
        private bool _supported;
        /// <summary>
        /// Holds entries only on supported platforms, so a lookup on an unsupported one throws
        /// KeyNotFoundException. Every method that indexes it checks _supported first, except the
        /// public GetComputeRealtimeBclkValue, which expects a supported platform.
        /// </summary>
        private Dictionary<BclkDomain, BclkDomainInfo> _domainInfo = new Dictionary<BclkDomain, BclkDomainInfo>();
        private IIpfService _ipf;
        private List<HardwareMonitorData> _availableMonitors;

        public ComputeAndSoCBclkTuning(IOcMailboxAccess ocmb, IPlatformInformation plat, IIpfService ipf)
        {
            _mailboxAccess = ocmb;
            _platformInfo = plat;
            _ipf = ipf;
            // Support is decided by enum order, so RaptorLake and every later family value
            // qualify. The mailbox and IPF are read during construction only when the platform is
            // supported.
            _supported = _platformInfo.ProcessorFamily >= ProcessorFamily.RaptorLake;
            if (_supported)
            {
                SetUpBclkDomains();
            }
        }

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                if (_controls == null)
                {
                    _controls = new List<TuningControlData>();
                    InitializeControls();
                }
                return _controls;
            }
        }

        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            if (_supported)
            {
                return new Dictionary<uint, decimal>()
                {
                    { TuningControlIds.ComputeBclk, GetCpuBclkValue() },
                    { TuningControlIds.SoCBclk, GetSocBclkValue() }
                };
            }
            else
            {
                return new Dictionary<uint, decimal>();
            }
        }

        public TuningResult Write(uint controlId, decimal value)
        {
            if (_supported)
            {
                if (controlId == TuningControlIds.ComputeBclk)
                {
                    return new TuningResult(controlId, SetCpuBclkValue(value));
                }
                else if (controlId == TuningControlIds.SoCBclk)
                {
                    return new TuningResult(controlId, SetSocBclkValue(value));
                }
            }
            return new TuningResult(controlId, TuningErrorCode.None);
        }

        private void InitializeControls()
        {
            if (_supported)
            {
                var bclk = GetCpuBclkValue();
                // Enumerable.Range(70, 131) yields the 131 whole numbers from 70 through 200,
                // matching the monitors' Min and Max. Each control gets its own copy of the list.
                var range = Enumerable.Range(70, 131).Select(x => (decimal)x);
                _controls.Add(new TuningControlData()
                {
                    Active = bclk,
                    AtBoot = bclk,
                    ControlId = TuningControlIds.ComputeBclk,
                    Default = bclk,
                    Settable = _domainInfo[BclkDomain.CoreCompute].Source == BclkSource.InternalBclk,
                    SupportedValues = range.ToList()
                });

                // For an external compute clock, GetCpuBclkValue returns the SoC reading, so both
                // controls then start at the same value.
                bclk = GetSocBclkValue();
                _controls.Add(new TuningControlData()
                {
                    Active = bclk,
                    AtBoot = bclk,
                    ControlId = TuningControlIds.SoCBclk,
                    Default = bclk,
                    Settable = _domainInfo[BclkDomain.SoC].Source == BclkSource.InternalBclk,
                    SupportedValues = range.ToList()
                });
            }
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            if (_supported)
            {
                // Reads both domains from hardware even when only one id is requested; any other
                // id returns 0.
                var map = GetActiveValuesMap();
                if (map.ContainsKey(controlID))
                {
                    return map[controlID];
                }
            }
            return 0;
        }

        public bool SuppliesDefaultValue => false;

        public bool IsRealTimeDevice => true;

        public bool PromiscuousListener => false;

        private void InitializeMonitors()
        {
            if (_supported)
            {
                _availableMonitors = new List<HardwareMonitorData>()
                {
                    new HardwareMonitorData()
                    {
                        MonitorId = MonitorIds.CoreComputeBclk,
                        Min = 70m,
                        Max = 200.0m
                    },
                    new HardwareMonitorData()
                    {
                        MonitorId = MonitorIds.SoCBclk,
                        Min = 70m,
                        Max = 200.0m
                    }
                };
            }
            else
            {
                _availableMonitors = new List<HardwareMonitorData>();
            }
        }

        /// <summary>
        /// Unknown ids and unsupported platforms read as 0.
        /// </summary>
        public decimal GetMonitorCurrentValue(uint monitorId)
        {
            if (_supported)
            {
                if (monitorId == MonitorIds.CoreComputeBclk)
                {
                    return GetComputeRealtimeBclkValue();
                }
                else if (monitorId == MonitorIds.SoCBclk)
                {
                    return GetSoCRealtimeBclkValue();
                }
            }
            return 0;
        }

        public void StartMonitors()
        {
            // No-op because we don't use anything that we can start/stop
        }

        public void UpdatePollingPeriod(int period)
        {
            // No-op because we don't use anything that we can start/stop
        }

        public void StopMonitors()
        {
            // No-op because we don't use anything that we can start/stop
        }

        public IEnumerable<HardwareMonitorData> AvailableMonitors
        {
            get
            {
                if (_availableMonitors == null)
                {
                    InitializeMonitors();
                }
                return _availableMonitors;
            }
        }

        /// <summary>
        /// Readings are taken on demand in GetMonitorCurrentValue, with no polling to start, so the
        /// monitors always report ready.
        /// </summary>
        public bool MonitorsReady => true;

        private void SetUpBclkDomains()
        {
            _domainInfo[BclkDomain.CoreCompute] = new BclkDomainInfo()
            {
                Domain = BclkDomain.CoreCompute,
                MmioIpfPath = ReferenceClockConstants.CpuReferenceClockIpfPath,
                RealtimeInternalOcmbField = CoreRealtimeConstants.InternalCpuReferenceClock,
                RealtimeExternalOcmbField = CoreRealtimeConstants.ExternalCpuReferenceClock
            };
            _domainInfo[BclkDomain.SoC] = new BclkDomainInfo()
            {
                Domain = BclkDomain.SoC,
                MmioIpfPath = ReferenceClockConstants.SoCReferenceClockIpfPath,
                RealtimeInternalOcmbField = CoreRealtimeConstants.InternalSoCReferenceClock,
                RealtimeExternalOcmbField = CoreRealtimeConstants.ExternalSoCReferenceClock
            };

            // A nonzero reading from the internal realtime mailbox field marks the domain as
            // internally clocked; zero is taken as an external clock source.
            foreach (var domain in _domainInfo.Values)
            {
                var bclk = _mailboxAccess.ReadFormattedMailboxValue(domain.RealtimeInternalOcmbField, true);
                if (bclk > 0)
                {
                    domain.Source = BclkSource.InternalBclk;
                }
                else
                {
                    domain.Source = BclkSource.ExternalBclk;
                }

                // A nonzero IPF reference-clock reading at setup enables IPF-based realtime
                // monitoring for the domain for the life of this object. The check is not
                // repeated.
                var freq = _ipf.GetUintValue(domain.MmioIpfPath, true);
                if (freq != 0)
                {
                    domain.MmioMonitorSupported = true;
                }
                else
                {
                    domain.MmioMonitorSupported = false;
                }
            }
        }

        private decimal GetSocBclkValue()
        {
            return _mailboxAccess.ReadFormattedMailboxValue(InternalBclkConstants.SocBclkValue, true);
        }

        private decimal GetCpuBclkValue()
        {
            if (_domainInfo[BclkDomain.CoreCompute].Source == BclkSource.InternalBclk)
            {
                return _mailboxAccess.ReadFormattedMailboxValue(InternalBclkConstants.ActiveCpuCoreBclk, true);
            }
            // If external then return SoC because otherwise we'd be out of sync with the limited control we do have
            return GetSocBclkValue();
        }

        private decimal GetSoCRealtimeBclkValue()
        {
            var domain = _domainInfo[BclkDomain.SoC];
            if (domain.MmioMonitorSupported)
            {
                // IPF readings are divided by 1000, so 100000 becomes 100. This path is used
                // whenever it is available, whatever the clock source.
                return (decimal)_ipf.GetUintValue(domain.MmioIpfPath, false) / KHzInMHz;
            }
            else if (domain.Source == BclkSource.ExternalBclk)
            {
                // Without IPF readings, the mailbox field matching the domain's clock source is
                // read; false asks for a live rather than initial read, the same flag pattern as
                // the IPF call.
                return _mailboxAccess.ReadFormattedMailboxValue(domain.RealtimeExternalOcmbField, false);
            }
            return _mailboxAccess.ReadFormattedMailboxValue(domain.RealtimeInternalOcmbField, false);
        }

        public decimal GetComputeRealtimeBclkValue()
        {
            // The order of preference is the IPF reading, then (for an external clock) the SoC
            // realtime value, then the internal mailbox field.
            var domain = _domainInfo[BclkDomain.CoreCompute];
            if (domain.MmioMonitorSupported)
            {
                return (decimal)_ipf.GetUintValue(domain.MmioIpfPath, false) / KHzInMHz;
            }
            else if (domain.Source == BclkSource.ExternalBclk)
            {
                // If external then Compute = SoC
                return GetSoCRealtimeBclkValue();
            }
            return _mailboxAccess.ReadFormattedMailboxValue(domain.RealtimeInternalOcmbField, false);
        }

        private TuningErrorCode SetSocBclkValue(decimal value)
        {
            if (_domainInfo[BclkDomain.SoC].Source == BclkSource.InternalBclk)
            {
                // The decimal is truncated to uint before the mailbox write, so 100.9 becomes 100.
                // The mailbox completion code is mapped to a TuningErrorCode using
                // ProcessorConstants.IsClient.
                var ocmbCompletionCode = (MailboxCompletionCode)_mailboxAccess.WriteFormattedMailboxValue(InternalBclkConstants.SocBclkValue, (uint)value);
                return ocmbCompletionCode.ToTuningErrorCode(_platformInfo.ProcessorConstants.IsClient);
            }
            // If this is external, we can't set it so just return fail
            return TuningErrorCode.Failure;
        }

        private TuningErrorCode SetCpuBclkValue(decimal value)
        {
            if (_domainInfo[BclkDomain.CoreCompute].Source == BclkSource.InternalBclk)
            {
                // On an internal compute clock only the compute field is written, and the SoC
                // domain is left unchanged.
                var ocmbCompletionCode = (MailboxCompletionCode)_mailboxAccess.WriteFormattedMailboxValue(InternalBclkConstants.ActiveCpuCoreBclk, (uint)value);
                return ocmbCompletionCode.ToTuningErrorCode(_platformInfo.ProcessorConstants.IsClient);
            }
            // If we're external, just move the SoC domain
            return SetSocBclkValue(value);
        }
    }
}
