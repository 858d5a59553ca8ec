/*
 * Exposes the efficient-core turbo ratio limits of a hybrid processor as tuning controls: one
 * control per ratio bucket plus one package-wide control. Initialize, called by Unity, does
 * nothing unless the platform is hybrid. Otherwise RefreshControls(true) reads the bucket ratios
 * and platform limits, builds one control per bucket, and folds the buckets into package-wide
 * default, boot, active, max and min values held in base-class fields;
 * EfficientCoreRatioInitialize then turns those values into the package control. Later,
 * GetActiveValuesMap re-reads the hardware through RefreshControls(false), and Write checks a
 * value against a control's supported list before writing it to the bucket MSRs.
 */
using System.Collections.Generic;
using System.Linq;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using Log = BravaRex.Common.Log;

namespace BravaRex.HardwareAccess
{
    public class EfficientCorePackageTurboRatioAccess : TurboRatioControlsBase, IHardwareAccessDevice
    {
        public EfficientCorePackageTurboRatioAccess(IPlatformInformation platformInfo, IOcMailboxAccess mailboxAccess, IIpfService ipfService)
            : base(mailboxAccess, platformInfo, ipfService)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            Contract.Assert(ipfService != null, "ipfService must not be null");
        }

        #region private Fields
        /// <summary>
        /// Id of the package-wide control. The per-bucket ids come from
        /// ControlIdHelper.EfficientCoreMaxTurboRatio.
        /// </summary>
        private const uint EfficientCoreTurboRatioControlId = 0xD0000006;
        private const ushort RatioBitFieldWidth = 8;
        /// <summary>
        /// Filled only during initialization, with every bucket control first and the package
        /// control last. Write looks controls up here and updates their Active value.
        /// </summary>
        private List<TuningControlData> _controls = new List<TuningControlData>();
        private bool _oneCorePerBucket = true;
        /// <summary>
        /// Reused on every GetActiveValuesMap call and returned as the same instance, so a
        /// reference held by a caller changes on the next refresh.
        /// </summary>
        private Dictionary<uint, decimal> _activeValues = new Dictionary<uint, decimal>();
        #endregion

        #region public Methods
        [InjectionMethod]
        public void Initialize()
        {
            // On non-hybrid platforms no controls are built, TuningControls stays empty, and Write
            // always returns ControlReadOnly.
            supported = _platformInfo.IsHybridArchitecture;

            if (supported)
            {
                Log.LogImportant("Initializing {0}-Based E-Core Turbo Ratio Limit Controls", _platformInfo.ProcessorFamily);
                RefreshControls(true);
                Log.LogImportant("{0}-Based E-Core Turbo Ratio Limit Controls Initialized", _platformInfo.ProcessorFamily);
            }
        }

        /// <summary>
        /// With isInit true, this builds the controls and the package aggregates; with false, it
        /// only refreshes the active values map. Both paths re-evaluate msrTurboRatioLock, which
        /// WriteMsrValue checks.
        /// </summary>
        private void RefreshControls(bool isInit)
        {
            bool turboActive = _platformInfo.TurboIsEnabled;
            bool overclockingLocked = _ipfService.GetUintValue("Platform.SOC.Overclocking.Info.OverclockingLockEnabled", true) != 0;
            // The ratio limits count as locked when overclocking is locked or when the platform
            // reports the ratio limit as not programmable.
            msrTurboRatioLock = overclockingLocked || !_ipfService.GetBoolValue("Platform.SOC.Info.ProgrammableRatioLimit", true);

            // All four conditions must hold. Because a locked ratio limit makes settable false,
            // every control on a locked part is read-only.
            bool settable = _platformInfo.IsUnlockedPart &&
                                turboActive &&
                                !msrTurboRatioLock &&
                                !overclockingLocked;

            _oneCorePerBucket = _platformInfo.ProcessorConstants.ECoreBucketingStyle == BucketingStyle.OneCorePerBucket;
            var tempTurboList = ReadTurboRatioValues(_oneCorePerBucket, true);

            uint msrMaxNonTurbo = _ipfService.GetUintValue("Platform.SOC.Info.MaxNonTurboRatio", true);
            uint msrMaxEff = _ipfService.GetUintValue("Platform.SOC.Info.MaxEfficiencyRatio", true);
            uint processorMaxRatio = _mailboxAccess.ReadMailboxValue(MailboxFieldId.ProcessorMaxRatio, true);

            // Starting at decimal.MaxValue lets the Min calls below keep the lowest bucket ratio.
            // For example, buckets at 40, 40 and 38 give a package active value of 38.
            processorRatioActive = decimal.MaxValue;
            // Buckets are numbered from 1, so bucket n reads key n of the ratio list and maps to
            // entry n - 1 of the control id table.
            for (var bucket = 1U; bucket <= tempTurboList.Count; ++bucket)
            {
                var ratio = tempTurboList[bucket];
                uint controlId = ControlIdHelper.EfficientCoreMaxTurboRatio[(int)bucket - 1];
                var activeValue = tempTurboList[bucket];
                if (isInit)
                {
                    var defaultValue = activeValue;
                    uint highestValue = processorMaxRatio;
                    uint lowestValue = msrMaxNonTurbo;
                    // When the limits are locked, the range is narrowed: its top becomes the
                    // current bucket ratio and its bottom becomes the maximum efficiency ratio
                    // instead of the non-turbo ratio.
                    if (msrTurboRatioLock)
                    {
                        highestValue = System.Math.Min(highestValue, (uint)ratio);
                        lowestValue = msrMaxEff;
                    }

                    processorRatioDefault = System.Math.Min(processorRatioDefault, (decimal)defaultValue);
                    processorRatioAtBoot = System.Math.Min(processorRatioAtBoot, (decimal)activeValue);
                    processorRatioActive = System.Math.Min(processorRatioActive, (decimal)activeValue);
                    // The package range takes the smallest maximum and the largest minimum over
                    // all buckets, so every value in it lies inside each bucket's own range.
                    processorRatioMaxValue = System.Math.Min(processorRatioMaxValue, highestValue);
                    processorRatioMinValue = System.Math.Max(processorRatioMinValue, lowestValue);

                    // Once any bucket is settable, the package control is marked settable; a false
                    // result never overwrites the base-class value.
                    if (settable)
                        processorRatioSettable = settable;

                    _controls.Add(new TuningControlData
                    {
                        ControlId = controlId,
                        Active = activeValue,
                        Default = defaultValue,
                        AtBoot = activeValue,
                        Settable = settable,
                        SupportedValues = GenerateSupportedValueList(RatioBitFieldWidth, highestValue, lowestValue)
                    });
                }
                else
                {
                    // The package entry below is rewritten on every pass, so after the loop it
                    // holds the minimum over all buckets.
                    processorRatioActive = System.Math.Min(processorRatioActive, (decimal)activeValue);

                    _activeValues[controlId] = activeValue;
                    _activeValues[EfficientCoreTurboRatioControlId] = processorRatioActive;
                }
            }

            // The package control is added after all bucket controls, once the aggregates cover
            // every bucket.
            if (isInit)
                EfficientCoreRatioInitialize();
        }

        public void EfficientCoreRatioInitialize()
        {
            _controls.Add(new TuningControlData
            {
                ControlId = EfficientCoreTurboRatioControlId,
                Active = processorRatioActive,
                Default = processorRatioDefault,
                AtBoot = processorRatioAtBoot,
                Settable = processorRatioSettable,
                SupportedValues = GenerateSupportedValueList(RatioBitFieldWidth, processorRatioMaxValue, processorRatioMinValue)
            });
        }

        #region IHardwareAccessDevice members
        public bool SuppliesDefaultValue => false;
        public bool IsRealTimeDevice => true;
        public bool PromiscuousListener => false;

        public IEnumerable<TuningControlData> TuningControls => _controls;

        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            // When the platform is unsupported or turbo is off, the map is returned untouched,
            // holding the values from the last refresh or nothing at all.
            if (supported && _platformInfo.TurboIsEnabled)
            {
                if (_activeValues.Count > 0)
                {
                    // Clearing first drops entries for buckets that are no longer reported before
                    // the refresh fills the map again.
                    _activeValues.Clear();
                }

                RefreshControls(false);
            }

            return _activeValues;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            // Not used, but have to implement
            return 0;
        }

        public TuningResult Write(uint controlId, decimal value)
        {
            // ControlReadOnly is also the result on unsupported platforms and for settable ids
            // that ControlIdHelper does not classify as efficient-core turbo ratio controls.
            var result = new TuningResult(controlId, TuningErrorCode.ControlReadOnly);

            if (supported)
            {
                var control = _controls.FirstOrDefault(v => v.ControlId == controlId);

                // Check if an entry exists
                if (control == null || !control.Settable)
                {
                    Log.LogWarning("EfficientCorePackageTurboRatioAccess -> Write operation failed: control {0} does not exist, or is not settable", ControlIdHelper.ControlIdToString(controlId));
                    result = new TuningResult(controlId, TuningErrorCode.ControlReadOnly);
                }
                else if (ControlIdHelper.IsEfficientCoreTurboRatioControl(controlId))
                {
                    Contract.Assert(control.SupportedValues != null, "SupportedValues collection must not be null");

                    // Values outside the generated list are rejected as Overflow before any
                    // hardware access.
                    if (!control.SupportedValues.Contains(value))
                    {
                        Log.LogError("EfficientCorePackageTurboRatioAccess -> Write operation failure: Control {0} does not contain the requested value {1}", ControlIdHelper.ControlIdToString(controlId), value);
                        result = new TuningResult(controlId, TuningErrorCode.Overflow);
                    }
                    else
                    {
                        // The MSR write and SetPerformanceMSRs both run before Active is updated,
                        // so if either throws, Active keeps its old value and WriteAccessFailure
                        // is returned.
                        try
                        {
                            WriteMsrValue(controlId, (ulong)value);

                            SetPerformanceMSRs(0xFF);
                            // Only the written control's Active changes. Writing the package
                            // control changes the bucket MSRs but leaves the bucket controls'
                            // Active values unchanged.
                            control.Active = value;

                            result = new TuningResult(controlId, TuningErrorCode.Success);
                        }
                        catch (System.Exception ex)
                        {
                            Log.LogError(ex + "EfficientCorePackageTurboRatioAccess -> Failed during Write Operation");
                            result = new TuningResult(controlId, TuningErrorCode.WriteAccessFailure);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Writes nothing while msrTurboRatioLock is set. A bucket id is written on its own.
        /// </summary>
        private void WriteMsrValue(uint controlId, ulong value)
        {
            if (!msrTurboRatioLock)
            {
                // The bucketing style is read fresh on every write, alongside the
                // _oneCorePerBucket value cached at the last refresh.
                bool oneCorePerCluster = _platformInfo.ProcessorConstants.ECoreBucketingStyle == BucketingStyle.OneCorePerCluster;
                // The package ratio is written to each bucket.
                foreach (var bucketId in controlId == EfficientCoreTurboRatioControlId ? _controls.Select(c => c.ControlId).Where(id => id != EfficientCoreTurboRatioControlId) : new[] { controlId })
                    WriteBucketedTurboRatioMsrs(bucketId, value, _oneCorePerBucket, true, oneCorePerCluster);
            }
        }

        #endregion IHardwareAccessDevice members

        /// <summary>
        /// Takes the maximum value possible for a bit field of the requested size, and generates a sorted ascending list of all possible values
        /// within that bit field.
        /// </summary>
        /// <param name="bitFieldWidth">The bit field size in number of bits (ex. an 7 value represents the size of the EIST ratio field which is 7 bits).</param>
        /// <param name="maxValue">The maximum allowed value to be written (this value should be less than or equal to the 2^bitFieldWidth - 1 value).</param>
        /// <param name="minValue">The minimum allowed value to be written.</param>
        /// <param name="hasDisabledOption">If true, a special value is included as the first item in the returned list to represent a disabled feature.</param>
        /// <returns></returns>
        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, uint maxValue, uint minValue, bool hasDisabledOption = false)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            var list = new List<decimal>();
            // Worked example: a width of 8 gives 255, so with maxValue 50 and minValue 34 the list
            // is 34 through 50, which is 17 values. If minValue exceeds the clamped maximum, the
            // list is empty.
            double maxPossibleBitFieldValue = System.Math.Pow(2, bitFieldWidth) - 1;
            maxPossibleBitFieldValue = maxPossibleBitFieldValue < maxValue ? maxPossibleBitFieldValue : maxValue;

            if (hasDisabledOption)
            {
                // Generate a special 'disabled' value for some special cases where override is disabled
                list.Add((decimal)Constants.TuningControlDisabledValue);
            }

            for (var i = minValue; i <= maxPossibleBitFieldValue; ++i)
            {
                // Create a new control value for every possible bit field combination
                list.Add(i);
            }

            return list;
        }
        #endregion public Methods
    }
}
