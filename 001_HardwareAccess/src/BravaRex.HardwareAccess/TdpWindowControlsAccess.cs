/*
 * Exposes one tuning control, the PL1 time window, backed by platform values read and written
 * through the IPF service. Initialize runs as an injection method and must come first: it enables
 * support only on client processors, builds the list of selectable windows from the package time
 * unit and maximum, reads the lock state and captures the boot window. TuningControls reports that
 * list and state. Write checks a requested window against the list, then programs the window, the
 * PL1 limit and the enable flag. GetActiveValuesMap rereads the live window into a shared
 * dictionary, and any exception during initialization turns support off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;

using static System.Decimal;

namespace BravaRex.HardwareAccess
{
    public class TdpWindowControlsAccess : IHardwareAccessDevice
    {
        /// <summary>
        /// Exclusive upper bound of the raw time window codes tried when building the supported
        /// list, so codes 0 through 0x7E are decoded.
        /// </summary>
        private const uint MaximumWindowValue = 0x7F;

        private const uint TdpPl1TimeWindowControlId = 66;
        private const uint TdpPl1LimitControlId = 48;

        private readonly IPlatformInformation _platformInfo;
        private readonly IIpfService _ipfService;

        private const uint TimeWindowFractionMask = 0x60; // 0b0110_0000

        private static readonly decimal MillisecondsInSecond = 1000.0M;
        private static readonly decimal MilliwattsInWatt = 1000.0M;

        private bool _isSupported = false;

        /// <summary>
        /// Largest window in seconds. It is replaced by the platform's package time limit when that
        /// reads nonzero, and every decoded window is capped at it.
        /// </summary>
        private decimal _maxTimeValue = XtuHardwareConstants.TdpPL1MaxTauValue;

        #region TUNING_DATA_MEMBERS
        /// <summary>
        /// Full list of decoded windows. _extSupportedValues is this same list when unlocked and a
        /// filtered copy when locked.
        /// </summary>
        private List<SupportedValue> _supportedValues = null;
        // This is the one that's actually reported via TuningControls
        private List<SupportedValue> _extSupportedValues = null;

        /// <summary>
        /// True when power limits are disabled or the lock value is nonzero. While true, Write
        /// changes nothing.
        /// </summary>
        private bool _areTdpControlsLocked = false;

        private decimal _activeExtendedTimeWindow;
        private decimal _bootExtendedTimeWindow;

        /// <summary>
        /// Refilled by GetActiveValuesMap. It holds at most the time window entry and stays empty
        /// while the device is unsupported.
        /// </summary>
        private Dictionary<uint, decimal> _activeValues = new Dictionary<uint, decimal>();
        #endregion

        public TdpWindowControlsAccess(IPlatformInformation platformInfo, IIpfService ipfService)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(ipfService != null, "ipfService must not be null");

            _platformInfo = platformInfo;
            _ipfService = ipfService;
        }

        ///
        /// IHardwareAccessDevice Interface Implementation
        ///
        #region IHardwareAccessDevice

        public bool SuppliesDefaultValue => false;

        // Is the device hooked up in real time to the hardware? If so, the XTU service need not undo edits to it upon termination
        public bool IsRealTimeDevice => true;

        public bool PromiscuousListener => false;

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // Before Initialize, or after one that failed, no controls are reported, so the
                // supported list is never read while still null.
                if (!_isSupported)
                {
                    return new TuningControlData[] {};
                }

                return new[]
                {
                    new TuningControlData()
                    {
                        ControlId = TdpPl1TimeWindowControlId,
                        SupportedValues = _extSupportedValues.Select(v => v.DisplayValue).ToArray(),
                        Settable = !_areTdpControlsLocked,
                        Active = _activeExtendedTimeWindow,
                        Default = _bootExtendedTimeWindow,
                        AtBoot = _bootExtendedTimeWindow
                    }
                };
            }
        }

        [InjectionMethod]
        public void Initialize()
        {
            // Support is limited to client processors; everything else skips initialization
            // entirely.
            _isSupported = _platformInfo.ProcessorConstants.IsClient;
            if (_isSupported)
            {
                Log.LogImportant("Initializing TDP Time Window Controls");
                try
                {
                    PopulateHardwareAccessInfo(true);
                    Log.LogImportant("TDP Time Window Controls Initialized");
                }
                catch (Exception ex)
                {
                    Log.LogError( ex + "Exception caught during initialization of TDP Window controls - support will be disabled");
                    _isSupported = false;
                }
            }
            else
            {
                Log.LogInformation("Skipping intializing TDP Time Window Controls - Platform not supported");
            }
        }

        private void PopulateHardwareAccessInfo(bool isInit)
        {
            if (isInit)
            {
                _supportedValues = GetTimeWindowSupportedValues(MaximumWindowValue);
                // Locked when the power limit enable flag reads false or the lock field is
                // nonzero. This is computed only at init, so later lock changes are not seen by
                // this object.
                _areTdpControlsLocked = !_ipfService.GetBoolValue("Platform.SOC.Power.PowerLimitEnable", true) || _ipfService.GetUintValue("Platform.SOC.Power.PowerLimitLock", true) != 0;
            }
            InitializeExtendedTimeWindow(isInit);
        }

        /// <summary>
        /// Attempt to write the provided value to the control with id controlId
        /// </summary>
        /// <param name="controlId"></param>
        /// <param name="value"></param>
        /// <returns>TuningResult depicting the result</returns>
        public TuningResult Write(uint controlId, decimal value)
        {
            // Unsupported or locked devices get the "different than specified" code without any
            // hardware access, and so do unknown control ids below.
            if (!_isSupported || _areTdpControlsLocked) { return new TuningResult(controlId, TuningErrorCode.SuccessWritingButValueDifferentThanSpecified); }

            try
            {
                TuningErrorCode ret;
                switch (controlId)
                {
                    case TdpPl1TimeWindowControlId:
                        ret = WriteExtendedTdpTimeWindow(value);
                        break;
                    default:
                        return new TuningResult(controlId, TuningErrorCode.SuccessWritingButValueDifferentThanSpecified);
                }
                return new TuningResult(controlId, ret); 
            }
            catch (Exception ex)
            {
                Log.LogError( ex + "Exception caught while attempting to write TDP Window");
                return new TuningResult(controlId, TuningErrorCode.ErrorWritingValue);
            }
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            // Each call rereads the hardware through GetActiveValuesMap. Unknown ids, and any id
            // while the device is unsupported (empty map), give 0.
            var currentValues = GetActiveValuesMap();
            if (currentValues.ContainsKey(controlID))
            {
                return currentValues[controlID];
            }

            // If given control id is not supported in the current map, return Zero.
            return 0.0M;
        }

        /// <summary>
        /// Returns without writing unless the value exactly matches a DisplayValue in the reported
        /// list; for example, 28 passes only if 28 seconds was listed.
        /// </summary>
        private TuningErrorCode WriteExtendedTdpTimeWindow(decimal value)
        {
            // Sanity check
            if (!_extSupportedValues.Contains(v => v.DisplayValue.Equals(value))) { return TuningErrorCode.SuccessWritingButValueDifferentThanSpecified; }

            if (_areTdpControlsLocked == false)
            {
                // The window is written in milliseconds and truncated to int, so 28 seconds
                // becomes 28000.
                _ipfService.SetValue("Platform.SOC.Power.PL1.TimeWindow", (int)(value * MillisecondsInSecond));
                // The PL1 limit is rewritten from the device registered as "TdpControls",
                // converting its control 48 value from watts to milliwatts (45 becomes 45000). If
                // that device is not a ClientTdpControlsAccess, the limit write is skipped, but
                // PL1 enable is still set.
                ClientTdpControlsAccess clientTdpControls = IoC.Resolve<IHardwareAccessDevice>("TdpControls") as ClientTdpControlsAccess;
                if (null != clientTdpControls)
                {
                    _ipfService.SetValue("Platform.SOC.Power.PL1.Limit", (int)(clientTdpControls.GetTuningControlByID(TdpPl1LimitControlId) * MilliwattsInWatt));
                }
                _ipfService.SetValue("Platform.SOC.Power.PL1.Enable", "Enabled");
            }

            // The cached active value changes only after every write above completes. An exception
            // leaves it unchanged and Write reports ErrorWritingValue.
            _activeExtendedTimeWindow = value;
            return TuningErrorCode.Success;
        }

        private void InitializeExtendedTimeWindow(bool isInit)
        {
            // The window counts only when PL1 enable reads exactly "Enabled"; otherwise the active
            // value is 0. The stored value is in milliseconds, so 28000 reads as 28.
            var extendedWindowEnable = _ipfService.GetStringValue("Platform.SOC.Power.PL1.Enable", true) == "Enabled";
            var extendedWindowValue = extendedWindowEnable ? _ipfService.GetUintValue("Platform.SOC.Power.PL1.TimeWindow", true) / MillisecondsInSecond : Zero;

            _activeExtendedTimeWindow = extendedWindowValue;
            if (isInit)
            {
                _bootExtendedTimeWindow = extendedWindowValue;

                // When locked, only windows at or below the boot window stay selectable: a boot
                // window of 28 keeps entries up to 28. A boot value of 0, from PL1 being disabled,
                // leaves only entries at or below 0.
                _extSupportedValues = _supportedValues;
                if (_areTdpControlsLocked)
                {
                    // Filter the collection to only those locked values that are potentially enabled at boot, etc
                    _extSupportedValues = _supportedValues.Where(v => v.DisplayValue <= extendedWindowValue).ToList();
                }

                Contract.Assert(_extSupportedValues != null, "extended window supported values collection must not be null at this point in the initialization");
            }
            else
            {
                // Non-init path only. Add throws on a duplicate key, which is why
                // GetActiveValuesMap clears the dictionary before calling in here.
                _activeValues.Add(TdpPl1TimeWindowControlId, _activeExtendedTimeWindow);
            }
        }

        /// <summary>
        /// Returns the shared dictionary itself, refreshed from hardware on each call while
        /// supported.
        /// </summary>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            if (_isSupported)
            {
                if (_activeValues.Count > 0)
                {
                    _activeValues.Clear();
                }
                PopulateHardwareAccessInfo(false);
            }
            return _activeValues;
        }
        #endregion

        #region HelperMethods

        /// <summary>
        /// Decodes each raw code from 0 up to maxValue - 1 with the platform time unit. It keeps
        /// whole-second windows between TdpPL1MinTauValue and _maxTimeValue, and logs and skips any
        /// code whose decoding throws.
        /// </summary>
        List<SupportedValue> GetTimeWindowSupportedValues(decimal maxValue)
        {
            var values = new List<SupportedValue>();
            var packageTimeLimitWindow = _ipfService.GetUintValue("Platform.SOC.Power.PackageTimeLimitMax", true);
            if (packageTimeLimitWindow != 0)
            {
                // The package maximum is stored in milliseconds, so 56000 becomes 56 seconds.
                // Setting it before the decoding loop makes it the cap for every code.
                _maxTimeValue = packageTimeLimitWindow / MillisecondsInSecond;
            }

            uint packageTimeLimitTimeUnit = _ipfService.GetUintValue("Platform.SOC.Power.TimeUnit", true);
            for (ulong v = 0; v < maxValue; v++)
            {
                try
                {
                    var value = GetTimeWindowDisplayValue(v, packageTimeLimitTimeUnit);

                    // value % 1 == Zero keeps whole seconds only. Decoded values above the maximum
                    // are clamped to it, so many high codes collapse onto the maximum itself.
                    if (value >= XtuHardwareConstants.TdpPL1MinTauValue && value <= _maxTimeValue && value % 1 == Zero)
                    {
                        values.Add(new SupportedValue()
                        {
                            DisplayValue = Math.Round(value, 3), // Strip all non-significant trailing digits
                            WriteValue = v
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError( "Exception in GetTimeWindowSupportedValues : " + ex);
                }
            }
            // OrderBy is stable and codes were added in increasing order, so among equal display
            // values the smallest raw code is the one kept.
            values = values.OrderBy(v => v.DisplayValue).ToList().Select(v => v).GroupBy(v => v.DisplayValue).Select(v => v.First()).ToList();
            return values;
        }


        /// <summary>
        /// Raw layout: bits 5-6 are a quarter-step fraction f, and the remaining bits an exponent
        /// w, giving seconds = (1 + f/4) × 2^w / 2^unit. For example, code 0x2E with unit 10 gives
        /// f = 1 and w = 14, so (1.25 × 16384) / 1024 = 20 seconds.
        /// </summary>
        private decimal GetTimeWindowDisplayValue(ulong dataValue, uint rawTimeUnit)
        {
            double timeMultiplier = (1 /Math.Pow(2, rawTimeUnit));
            ulong fractionValue =  (dataValue & TimeWindowFractionMask) >> 5;
            ulong windowValue = dataValue & ~TimeWindowFractionMask;
            double seconds = ((1.0 + ((double)fractionValue) / 4.0) * (Math.Pow(2d, windowValue)));
            try
            {
                // Results above _maxTimeValue are clamped to it. A double too large for decimal
                // throws OverflowException, which also yields _maxTimeValue.
                var timeWindow = (decimal)(seconds * timeMultiplier);
                return timeWindow <= _maxTimeValue ? timeWindow : _maxTimeValue;

            }
            catch (Exception)
            {
                return _maxTimeValue;
            }
        }
        #endregion

        /// <summary>
        /// Pairs the seconds shown to users with the raw code they decoded from; DisplayValue is
        /// what gets reported and matched on write.
        /// </summary>
        internal class SupportedValue
        {
            public decimal DisplayValue { get; set; }
            public ulong WriteValue { get; set; }
        }
    }
}
