/*
 * Exposes the client package power limits (the PL1 value, the PL2 value and PL2 on/off) as tuning
 * controls backed by IPF paths under Platform.SOC.Power. Unity runs Initialize after construction,
 * and it acts only on client processors. There PopulateHardwareAccessInfo reads the power unit,
 * lock state and limits once and builds tuningControls with their supported-value lists. Later
 * calls to GetActiveValuesMap and GetTuningControlByID repeat the same reads into the shared
 * activeValues dictionary. Write checks a value against the cached list, sends it to IPF in
 * milliwatts and updates the cached Active value; a PL1 write also takes the time window from the
 * TdpWindowControls device.
 */
namespace BravaRex.HardwareAccess
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using IntelOverclockingSDK;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;

    /// <summary>
    /// Provides access to modify the client only TDP controls. Treats the SOC TDP controls as single source of truth
    /// </summary>
    public class ClientTdpControlsAccess : IHardwareAccessDevice
    {
        /// <summary>
        /// The IPF enable paths return and accept these strings; any reading other than exactly
        /// "Enabled" is treated as disabled.
        /// </summary>
        private const string Enabled = "Enabled";
        private const string Disabled = "Disabled";

        /// <summary>
        /// Ids 47, 48 and 49 are the controls this class owns. Id 66 belongs to the window-control
        /// device and is only read from it during a PL1 write.
        /// </summary>
        private static class TuningControlIds
        {
            public const uint PL2Settings = 47;
            public const uint Pl1PowerLimit = 48;
            public const uint PL2PowerLimitEnabled = 49;
            public const uint Pl1PowerLimitTimeWindow = 66;
        }

        private static class Pl1
        {
            public const string PlatformPowerUnit = "Platform.SOC.Power.PowerUnit";
            public const string PkgPowerLimitsEnable = "Platform.SOC.Power.PowerLimitEnable";
            public const string PkgLimitLock = "Platform.SOC.Power.PowerLimitLock";
            public const string Pl1EnableIpf = "Platform.SOC.Power.PL1.Enable";
            public const string Pl1Limit = "Platform.SOC.Power.PL1.Limit";
            public const string Pl1TimeWindow = "Platform.SOC.Power.PL1.TimeWindow";
        }

        private static class Pl2
        {
            public const string Pl2EnableIpf = "Platform.SOC.Power.PL2.Enable";
            public const string Pl2Limit = "Platform.SOC.Power.PL2.Limit";
        }

        private readonly IPlatformInformation platformInfo;
        private readonly IIpfService _ipfService;
        /// <summary>
        /// Watts per raw power-limit step, equal to 1 / 2^PowerUnit. Every
        /// PopulateHardwareAccessInfo pass recomputes it.
        /// </summary>
        private double packagePowerUnit;
        /// <summary>
        /// Fixed by Initialize. While it is false, every public member returns a neutral result and
        /// IPF is never queried.
        /// </summary>
        private bool supported;
        private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
        /// <summary>
        /// One dictionary is reused across calls: GetActiveValuesMap clears and refills it and
        /// returns this same instance, so a caller's copy changes on the next call.
        /// </summary>
        private Dictionary<uint, decimal> activeValues = new Dictionary<uint, decimal>();
        private static readonly decimal EnabledValue = 1;
        private static readonly decimal DisabledValue = 0;
        private static readonly decimal MilliwattsInWatt = 1000.0M;
        private static readonly decimal MillisecondsInSecond = 1000.0M;

        /// <summary>
        /// Initializes a new instance of the <see cref="ClientTdpControlsAccess"/> class.
        /// </summary>
        /// <param name="platformInfo">The platform information.</param>
        /// <param name="ipfService">The platform framework service.</param>
        public ClientTdpControlsAccess(IPlatformInformation platformInfo, IIpfService ipfService)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            this.platformInfo = platformInfo;
            _ipfService = ipfService;
        }

        public bool SuppliesDefaultValue => false;
        public bool IsRealTimeDevice => true;
        public bool PromiscuousListener => false;

        /// <summary>
        /// Gets the tuning controls.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get { return this.tuningControls; }
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "mmioTdpExtendedEnable")]
        [InjectionMethod]
        public void Initialize()
        {
            // Unity calls this [InjectionMethod] after construction. Only client processors get
            // TDP controls; on other processors tuningControls stays empty and the controls stay
            // unsupported.
            supported = platformInfo.ProcessorConstants.IsClient;

            if (supported)
            {
                Log.LogImportant("Initializing TDP Controls");

                PopulateHardwareAccessInfo(isInit: true);

                Log.LogImportant("TDP Controls Initialized");
            }
        }

        /// <summary>
        /// Gathers the tuning information for the controls.
        /// </summary>
        /// <param name="isInit">Initial read, values are added to tuningControls. Second read, values are added to activeValues</param>
        private void PopulateHardwareAccessInfo(bool isInit)
        {
            var packagePowerUnits = _ipfService.GetUintValue(Pl1.PlatformPowerUnit, true);
            // The power unit is an exponent: a reading of 3 gives 1 / 2^3 = 0.125 W per step, and
            // that step becomes the spacing of the supported-value lists.
            packagePowerUnit = 1 / Math.Pow(2, (double)packagePowerUnits);

            // Limits count as locked when power limits are not enabled at all; otherwise they are
            // locked when the lock field is nonzero. A locked package makes all three controls
            // unsettable and caps their value lists at the current value.
            var packagePowerLimitIsLocked = !_ipfService.GetBoolValue(Pl1.PkgPowerLimitsEnable, true) ? true : _ipfService.GetUintValue(Pl1.PkgLimitLock, true) > 0;

            // PL1
            var pl1IsEnabled = _ipfService.GetStringValue(Pl1.Pl1EnableIpf, true) == Enabled;
            // IPF reports the limit in milliwatts, so 45000 becomes 45 W. A disabled PL1 reports 0
            // and its limit is not read.
            var pL1PowerLimit = pl1IsEnabled ? (_ipfService.GetUintValue(Pl1.Pl1Limit, true) / MilliwattsInWatt) : 0;

            // PL2
            var pl2IsEnabled = _ipfService.GetStringValue(Pl2.Pl2EnableIpf, true) == Enabled;
            var pL2PowerLimit = pl2IsEnabled ? (_ipfService.GetUintValue(Pl2.Pl2Limit, true) / MilliwattsInWatt) : 0;
            // PL2 on/off is exposed as a numeric 1/0 control so it fits the decimal value model
            // used by every control.
            var pL2PowerLimitEnabled = pl2IsEnabled ? 1 : 0;

            // The init pass builds the control descriptions once. Later passes only record current
            // values, because adding to tuningControls again would duplicate the controls.
            if (isInit)
            {
                bool limitMaximumValue = packagePowerLimitIsLocked ? true : false;

                this.tuningControls.Add(new TuningControlData()
                {
                    ControlId = TuningControlIds.Pl1PowerLimit,
                    Active = pL1PowerLimit,
                    Default = pL1PowerLimit,
                    AtBoot = pL1PowerLimit,
                    Settable = !packagePowerLimitIsLocked,
                    SupportedValues = GenerateSupportedValueList(
                            multiplier: (decimal)this.packagePowerUnit, limitMaxValue: limitMaximumValue, currentValue: pL1PowerLimit)
                });

                this.tuningControls.Add(new TuningControlData()
                {
                    ControlId = TuningControlIds.PL2Settings,
                    Active = pL2PowerLimit,
                    Default = pL2PowerLimit,
                    AtBoot = pL2PowerLimit,
                    Settable = !packagePowerLimitIsLocked,
                    SupportedValues = GenerateSupportedValueList(
                            multiplier: (decimal)this.packagePowerUnit, limitMaxValue: limitMaximumValue, currentValue: pL2PowerLimit),
                });

                this.tuningControls.Add(new TuningControlData()
                {
                    ControlId = TuningControlIds.PL2PowerLimitEnabled,
                    Active = pL2PowerLimitEnabled,
                    Default = pL2PowerLimitEnabled,
                    AtBoot = pL2PowerLimitEnabled,
                    Settable = !packagePowerLimitIsLocked,
                    SupportedValues = new[] { DisabledValue, EnabledValue }
                });
            }
            else
            {
                // Dictionary.Add throws on an existing key, which is why GetActiveValuesMap clears
                // activeValues before it runs this pass.
                this.activeValues.Add(TuningControlIds.Pl1PowerLimit, pL1PowerLimit);
                this.activeValues.Add(TuningControlIds.PL2Settings, pL2PowerLimit);
                this.activeValues.Add(TuningControlIds.PL2PowerLimitEnabled, pL2PowerLimitEnabled);
            }
        }

        /// <summary>
        /// Writes the specified value to a control.
        /// </summary>
        /// <param name="controlId">The control id.</param>
        /// <param name="value">The value.</param>
        /// <returns>TuningResult</returns>
        public TuningResult Write(uint controlId, decimal value)
        {
            // Unsupported platforms, unknown ids and unsettable controls all report
            // TuningErrorCode.None rather than an error, and nothing is written to the hardware.
            if (!supported)
            {
                return new TuningResult(controlId, TuningErrorCode.None);
            }

            var control = this.tuningControls.FirstOrDefault(v => v.ControlId == controlId);
            if (control == null || !control.Settable)
            {
                return new TuningResult(controlId, TuningErrorCode.None);
            }

            Contract.Assert(control.SupportedValues != null, "SupportedValues collection must not be null");

            // The value must equal an entry produced by GenerateSupportedValueList. With a 0.125 W
            // step, 45.1 is rejected while 45.125 is accepted.
            if (!(control.SupportedValues.Contains(value)))
            {
                Log.LogError("TdpControls -> Write operation failure: Control {0} does not contain the requested value {1}"
                                    , ControlIdHelper.ControlIdToString(controlId), value);
                return new TuningResult(controlId, TuningErrorCode.ValueOutOfRange);
            }

            try
            {
                if (controlId == TuningControlIds.PL2PowerLimitEnabled)
                {
                    // value is either 1 for true or 0 for false for this control
                    bool isEnabled = value.Equals(EnabledValue);
                    var setting = isEnabled ? Enabled : Disabled;
                    _ipfService.SetValue(Pl2.Pl2EnableIpf, setting);
                    // Active changes only after SetValue returns, so a write that throws leaves
                    // the cached value as it was.
                    control.Active = isEnabled ? EnabledValue : DisabledValue;
                    return new TuningResult(controlId, TuningErrorCode.Success);
                }
                else if (controlId == TuningControlIds.PL2Settings)
                {
                    // Watts are converted back to milliwatts and truncated to int; 45.125 W is
                    // written as 45125.
                    _ipfService.SetValue(Pl2.Pl2Limit, (int)(value * MilliwattsInWatt));
                    control.Active = value;
                    return new TuningResult(controlId, TuningErrorCode.Success);
                }
                else if (controlId == TuningControlIds.Pl1PowerLimit)
                {
                    _ipfService.SetValue(Pl1.Pl1Limit, (int)(value * MilliwattsInWatt));

                    // The PL1 limit is written first. Then the time window is copied, in seconds,
                    // from the window-control device's current value (28 becomes 28000). Last, PL1
                    // is enabled. If the resolved device is not a TdpWindowControlsAccess, only
                    // the window write is skipped.
                    if ((BravaRex.Common.IoC.Resolve<IHardwareAccessDevice>("TdpWindowControls")) is TdpWindowControlsAccess controls)
                    {
                        var window = controls.GetTuningControlByID(TuningControlIds.Pl1PowerLimitTimeWindow);
                        _ipfService.SetValue(Pl1.Pl1TimeWindow, (int)(window * MillisecondsInSecond));
                    }

                    _ipfService.SetValue(Pl1.Pl1EnableIpf, Enabled);
                    control.Active = value;
                    return new TuningResult(controlId, TuningErrorCode.Success);
                }
                else {
                    return new TuningResult(controlId, TuningErrorCode.None);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the IPF calls or the device lookup ends here as WriteFailure.
                // Earlier SetValue calls in the same branch stay in effect.
                Log.LogError($"{ex}" + "TdpControls -> Failed during Write Operation");
                return new TuningResult(controlId, TuningErrorCode.WriteFailure);
            }
        }

        /// <summary>
        /// Gets the tuning control by ID.
        /// </summary>
        /// <param name="controlID">The Tuning Control ID</param>
        /// <returns>Current value</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            // Each lookup triggers a fresh read of all three values through GetActiveValuesMap.
            // Unknown ids and unsupported platforms return 0.
            Dictionary<uint, decimal> activeValues = this.GetActiveValuesMap();
            if (activeValues.ContainsKey(controlID))
            {
                return activeValues[controlID];
            }

            return decimal.Zero;
        }

        /// <summary>
        /// Produces values in steps of multiplier from one step up to 1000 W. With multiplier 0.125
        /// the loop runs over raw steps 8 to 8000 and yields 1, 1.125, … 1000. It then appends the
        /// 15-bit maximum, 32767 × 0.125 = 4095.875. The multiplier must be nonzero.
        /// </summary>
        private static IEnumerable<decimal> GenerateSupportedValueList(decimal multiplier, bool limitMaxValue, decimal currentValue)
        {
            var list = new List<decimal>();

            // PL1/PL2PL Limit Bit Field is a 15 bit unsigned integer,
            decimal maxPowerBounds = (decimal)(Math.Pow(2, 15) - 1) * multiplier;

            // limits the highest value UI knob can go to
            decimal lowerPowerLimit = 1 / multiplier;
            decimal upperPowerLimit = 1000 / multiplier;

            // track if need to also add ultimtate upper limit
            var addUpperLimit = true;

            // checks if we have to limit the UI Knob value
            if (limitMaxValue)
            {
                // When capped, the current value is converted to raw steps (45 W / 0.125 = 360)
                // and becomes the top if it is below 1000 W, and the 15-bit maximum is left out. A
                // current value below one step, such as a disabled limit's 0, gives an empty list
                // because the loop starts at one step.
                currentValue = currentValue / multiplier;

                if (currentValue < upperPowerLimit)
                {
                    upperPowerLimit = currentValue;
                    addUpperLimit = false;
                }
            }

            // writing the values in the list
            for (decimal value = lowerPowerLimit; value <= upperPowerLimit; value += 1m)
            {
                list.Add(value * multiplier);
            }

            // adds ultimate upper limit if not already written
            if (addUpperLimit)
            {
                list.Add(maxPowerBounds);
            }

            return list;
        }

        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            // On unsupported platforms the empty dictionary is returned with no hardware read.
            if (supported)
            {
                if (activeValues.Count > 0)
                {
                    activeValues.Clear();
                }

                PopulateHardwareAccessInfo(isInit: false);
            }
            return this.activeValues;
        }
    }
}
