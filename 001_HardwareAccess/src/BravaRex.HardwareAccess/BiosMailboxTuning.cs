/*
 * Publishes the BIOS mailbox frequency point (the SAGV point) as tuning control 306 through
 * IHardwareAccessDevice. The Unity container runs Initialize as an injection method; it sets
 * supported for families at or after CFL in ProcessorFamily enum order. Initialize registers
 * control 306 only when the OC mailbox reports SAGV point support, then builds a
 * BiosMailboxTuningControl for each registered id. Building a control reads the mailbox and
 * decodes the point per family, and on the first build it may write a default point. It then
 * chooses either a settable frequency-point control or a read-only control 10005 for dynamic
 * memory boost. GetActiveValuesMap later rebuilds the controls without defaults to refresh
 * activeValues, and Write forwards control 306 to IBiosMailboxAccess.SetActiveFrequencyPoint.
 */
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;


namespace BravaRex.HardwareAccess
{
    public class BiosMailboxTuning : IHardwareAccessDevice
    {
        #region Member Variables
        private readonly IPlatformInformation _platformInfo;
        private IBiosMailboxAccess _biosMailboxAccess;

        /// <summary>
        /// Upper-nibble shift for CFL and ADL_N, matching the way BiosMailboxAccess writes the
        /// point into both nibbles.
        /// </summary>
        private const int frequencyPointPolicyOffset = 0x4;
        /// <summary>
        /// Upper nibble, used on CFL and ADL_N; e.g. 0x31 decodes to 3.
        /// </summary>
        private const UInt32 psf0FrequencyPointPolicyMask = 0xf0;
        /// <summary>
        /// Low nibble, used on all other families; e.g. 0x31 decodes to 1.
        /// </summary>
        private const UInt32 qclkFrequencyPointPolicyMask = 0x0f;

        private const decimal EnabledValue = 1;
        private const decimal DisabledValue = 0;
        #endregion

        #region Opportunistic Frequency
        /// <summary>
        /// One selectable value. Only DisplayValue reaches TuningControls, as an entry of
        /// SupportedValues.
        /// </summary>
        internal class BiosMailboxValueMapping
        {
            public decimal DisplayValue { get; set; }
            public UInt32 WriteValue { get; set; }
            public IEnumerable<UInt32> MappedValues { get; set; }
        }

        /// <summary>
        /// Per-control state captured when the control is built. ActiveValue is the decoded point
        /// read at that time; GetTuningControlByID does not refresh it.
        /// </summary>
        internal class BiosMailboxTuningControl
        {
            public BiosMailboxId BiosMailboxFieldId { get; set; }
            public UInt32 ControlId { get; set; }
            public bool ReadOnly { get; set; }
            public bool RebootRequired { get; set; }
            public decimal ActiveValue { get; set; }
            public IEnumerable<BiosMailboxValueMapping> ValueMapping { get; set; }
        }

        /// <summary>
        /// Filled only by PopulateHardwareAccessInfo(true), so it stays empty on unsupported
        /// families.
        /// </summary>
        private List<BiosMailboxTuningControl> tuningControls = new List<BiosMailboxTuningControl>();
        #endregion

        #region IHardwareAccessDevice Implementation

        /// <summary>
        /// False until Initialize runs. GetActiveValuesMap does nothing while it is false.
        /// </summary>
        private bool supported = false;
        /// <summary>
        /// Maps control id to mailbox field. Initialize adds at most id 306, and Dictionary.Add
        /// throws on a duplicate key, so InitializeBiosMailboxControls can run only once per
        /// instance.
        /// </summary>
        private Dictionary<UInt32, BiosMailboxId> biosmailboxMap = new Dictionary<uint, BiosMailboxId>();
        /// <summary>
        /// Refilled on each GetActiveValuesMap call. It is keyed by the built control's id, which
        /// is 10005 instead of 306 when dynamic memory boost is detected.
        /// </summary>
        private Dictionary<UInt32, decimal> activeValues = new Dictionary<UInt32, decimal>();

        public BiosMailboxTuning(IBiosMailboxAccess biosMailboxAccess, IPlatformInformation platformInfo)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(biosMailboxAccess != null, "Bios Mailbox must not be null");

            _biosMailboxAccess = biosMailboxAccess;
            _platformInfo = platformInfo;
        }

        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        public bool PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// The projection runs again on each enumeration, but it copies the stored ActiveValue into
        /// both Active and Default. It therefore reports the value captured at Initialize, not a
        /// live read.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                return tuningControls.Select(v => new TuningControlData()
                {
                    ControlId = v.ControlId,
                    Settable = (!v.ReadOnly),
                    RebootRequired = v.RebootRequired,
                    Active = v.ActiveValue,
                    Default = v.ActiveValue,
                    SupportedValues = v.ValueMapping.Select(vm => vm.DisplayValue),
                });
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "mmioTdpExtendedEnable")]
        [InjectionMethod]
        public void Initialize()
        {
            // Relies on ProcessorFamily enum order: CFL and every member ordered after it count as
            // supported.
            supported = _platformInfo.ProcessorFamily >= ProcessorFamily.CFL;

            if (supported)
            {
                Log.LogImportant("Initializing BiosMailbox Tuning");

                InitializeBiosMailboxControls();
                // Must follow InitializeBiosMailboxControls, since it walks biosmailboxMap. With
                // true it may write a default point, and it adds to tuningControls.
                PopulateHardwareAccessInfo(true);
                Log.LogImportant("BiosMailboxTuning Controls Initialized");
            }
        }

        /// <summary>
        /// Builds one control for each entry in biosmailboxMap. With isInit true the controls go
        /// into tuningControls; with false only their active values go into activeValues. A failure
        /// for one entry is logged and the loop moves on to the next.
        /// </summary>
        private void PopulateHardwareAccessInfo(bool isInit)
        {
            foreach (var kvp in biosmailboxMap)
            {
                try
                {
                    var control = InitializeBiosMailboxControl(kvp.Key, kvp.Value, false, isInit);
                    if (control != null)
                    {
                        if (isInit)
                        {
                            Log.LogInformation("BiosMailboxTuning : Control {0} ({1}). Active Value = {2}",
                                              ControlIdHelper.ControlIdToString(kvp.Key), kvp.Value, control.ActiveValue);

                            tuningControls.Add(control);
                        }
                        else
                        {
                            activeValues.Add(control.ControlId, control.ActiveValue);
                        }
                    }
                    else
                    {
                        Log.LogInformation("BiosMailbox : No control data generated for {0} ({1}); ignoring control.",
                                          ControlIdHelper.ControlIdToString(kvp.Key), kvp.Value);
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("BiosMailboxTuning : Failed to populate Control for {0} ({1}); exception caught.",
                                 ControlIdHelper.ControlIdToString(kvp.Key), kvp.Value);
                    Log.LogError(ex.ToString());
                }
            }
        }

        /// <summary>
        /// Looks up by the built ControlId, so a control replaced by 10005 is found under 10005,
        /// not 306. Reads the mailbox live and decodes the point. An unknown id, or a failed read,
        /// gives 0.
        /// </summary>
        public decimal GetTuningControlByID(uint controlID)
        {
            uint value = 0;

            BiosMailboxTuningControl control = tuningControls.FirstOrDefault(v => v.ControlId == controlID);
            if (control != null)
            {
                value = UpdateFrequencyPointActiveValue(_biosMailboxAccess.Read(control.BiosMailboxFieldId));
            }

            return value;
        }

        /// <summary>
        /// Only 306 is handled; every other id, including the read-only 10005, returns Fail. The
        /// decimal cast drops any fraction, so 3.7 is sent as 3. Fail is also returned when
        /// SetActiveFrequencyPoint declines because the requested point is already the cached one.
        /// </summary>
        public TuningResult Write(uint controlId, decimal value)
        {
            TuningResult result = new TuningResult(TuningErrorCode.Fail);

            switch (controlId)
            {
                case 306:
                    if (_biosMailboxAccess.SetActiveFrequencyPoint((uint)value))
                    {
                        result = new TuningResult(TuningErrorCode.Success);
                    }
                    break;
            }
            return result;

        }
#endregion

#region Private Methods
        /// <summary>
        /// Adds relevant Bios Mailbox Functions for the platform
        /// </summary>
        private void InitializeBiosMailboxControls()
        {
            // Resolved from the container at call time, not taken through the constructor.
            IOcMailboxAccess ocMailboxAccess = IoC.Resolve<IOcMailboxAccess>();

            // Check to see if SAGV is supported
            if (ocMailboxAccess.IsSagvPointSupported())
            {
                // 306 is the id that Write and InitializeBiosMailboxControl switch on.
                biosmailboxMap.Add(306, BiosMailboxId.FREQUENCY_POINT);
            }
        }

        /// <summary>
        /// Extracts the frequency point from the raw mailbox value: the upper nibble on CFL and
        /// ADL_N, the low nibble elsewhere.
        /// </summary>
        private uint UpdateFrequencyPointActiveValue(uint value)
        {
            uint ret;
            if (_platformInfo.ProcessorFamily == ProcessorFamily.CFL ||
                _platformInfo.ProcessorFamily == ProcessorFamily.ADL_N)
            {
                ret = (value & psf0FrequencyPointPolicyMask) >> frequencyPointPolicyOffset;
            }
            else
            {
                ret = value & qclkFrequencyPointPolicyMask;
            }
            return ret;
        }

        /// <summary>
        /// Returns null when the field is not valid for this platform, or when controlId has no
        /// case below and valueMapping stays null. PopulateHardwareAccessInfo logs and skips a null
        /// control.
        /// </summary>
        private BiosMailboxTuningControl InitializeBiosMailboxControl(uint controlId, BiosMailboxId biosMailboxId, bool readOnly, bool isInit)
        {
            BiosMailboxTuningControl control = null;

            if (!_biosMailboxAccess.IsBiosMailboxValidForThisPlatform(biosMailboxId))
            {
                Log.LogError("InitializeBiosMailboxControl: Id {0} is invalid for this platform", biosMailboxId);
            }
            else
            {
                // Initial read. A 0 here can also come from a failed read, since Read returns 0 on
                // failure.
                uint activeValue = _biosMailboxAccess.Read(biosMailboxId);
                IEnumerable<BiosMailboxValueMapping> valueMapping = null;
                switch (controlId)
                {
                    case 306:
                        activeValue = UpdateFrequencyPointActiveValue(activeValue);
                        // Check to see if there is also no SAGV configuration set by BIOS in CFL
                        if (isInit && activeValue == 0 && _platformInfo.ProcessorFamily == ProcessorFamily.CFL)
                        {
                            // Only on the first build: on CFL a decoded 0 is replaced by point 1.
                            // The value is then read and decoded again, so activeValue reflects
                            // hardware even if the write did not happen. GetActiveValuesMap passes
                            // isInit false, so refreshing never writes.
                            bool sagvPoint1Written = _biosMailboxAccess.SetActiveFrequencyPoint(1);
                            activeValue = _biosMailboxAccess.Read(biosMailboxId);
                            activeValue = UpdateFrequencyPointActiveValue(activeValue);
                            Log.LogImportant("InitializeBiosMailboxControl: Write Frequency Point to SAGV 1 result - {0}", sagvPoint1Written);
                        }
                        else if (isInit && (activeValue == 0 || activeValue == 4) && _platformInfo.ProcessorFamily == ProcessorFamily.ADL_N)
                        {
                            // On the first build, ADL_N treats 0 or 4 as unset and writes point 3,
                            // then rereads and decodes the same way.
                            bool sagvPoint3Written = _biosMailboxAccess.SetActiveFrequencyPoint(3);
                            activeValue = _biosMailboxAccess.Read(biosMailboxId);
                            activeValue = UpdateFrequencyPointActiveValue(activeValue);
                            Log.LogImportant("InitializeBiosMailboxControl: Write Frequency Point to SAGV 3 result - {0}", sagvPoint3Written);
                        }
                        // Check to see if dynamic memory boost is configured
                        // If so, work that around by just returning a disabled control so other controls are not impacted
                        if (activeValue == 0 && ((_platformInfo.ProcessorFamily == ProcessorFamily.WHL && _platformInfo.ProcessorModel != ProcessorModel.U) ||
                                                 _platformInfo.ProcessorFamily == ProcessorFamily.CML))
                        {
                            // Reached only when the point is still 0 on WHL other than model U, or
                            // on CML. The control becomes id 10005, read-only, with values 0 and
                            // 1. Write handles only 306, so this control cannot be changed through
                            // it.
                            Log.LogImportant("InitializeBiosMailboxControl: Dynamic Memory Boost enabled in BIOS", biosMailboxId);
                            valueMapping = GetDMBMapping();
                            controlId = 10005;
                            readOnly = true;
                        }
                        else
                        {
                            // Settable point list. Its contents depend on the family; see
                            // GetFrequencyPointMapping.
                            valueMapping = GetFrequencyPointMapping();
                        }

                        // Syncs BiosMailboxAccess's cache with the value read, so the
                        // skip-if-equal check in SetActiveFrequencyPoint compares against
                        // hardware. This runs on refreshes too, and that method drops values of 5
                        // or more.
                        _biosMailboxAccess.SaveActiveDynamicMemoryPolicy(activeValue);
                        break;
                }

                if (valueMapping != null)
                {
                    control = new BiosMailboxTuningControl()
                    {
                        BiosMailboxFieldId = biosMailboxId,
                        ControlId = controlId,
                        ReadOnly = readOnly,
                        RebootRequired = false,
                        ActiveValue = activeValue,
                        ValueMapping = valueMapping,
                    };
                }
            }

            return control;
        }

        /// <summary>
        /// Values 0 and 1 for the read-only dynamic memory boost control.
        /// </summary>
        private IEnumerable<BiosMailboxValueMapping> GetDMBMapping()
        {
            List<BiosMailboxValueMapping> frequencyPointMapping = new List<BiosMailboxValueMapping>();
            frequencyPointMapping.Add(new BiosMailboxValueMapping()
            {
                DisplayValue = 0,
                WriteValue = 0,
                MappedValues = new List<UInt32>() { (UInt32)0 }
            });

            frequencyPointMapping.Add(new BiosMailboxValueMapping()
            {
                DisplayValue = 1,
                WriteValue = 1,
                MappedValues = new List<UInt32>() { (UInt32)1 }
            });

            return frequencyPointMapping;
        }

        /// <summary>
        /// Point 1 is always offered. Point 3 is added for CFL, ADL_N, CML and WHL other than model
        /// U, so every other family offers only 1.
        /// </summary>
        private IEnumerable<BiosMailboxValueMapping> GetFrequencyPointMapping()
        {
            List<BiosMailboxValueMapping> frequencyPointMapping = new List<BiosMailboxValueMapping>();
            frequencyPointMapping.Add(new BiosMailboxValueMapping()
            {
                DisplayValue = 1,
                WriteValue = 1,
                MappedValues = new List<UInt32> { (UInt32)1 }
            });

            if (_platformInfo.ProcessorFamily == ProcessorFamily.CFL ||
                _platformInfo.ProcessorFamily == ProcessorFamily.ADL_N || 
                (_platformInfo.ProcessorFamily == ProcessorFamily.WHL && _platformInfo.ProcessorModel != ProcessorModel.U) ||
                _platformInfo.ProcessorFamily == ProcessorFamily.CML)
            {
                frequencyPointMapping.Add(new BiosMailboxValueMapping()
                {
                    DisplayValue = 3,
                    WriteValue = 3,
                    MappedValues = new List<UInt32> { (UInt32)3 }
                });
            }
            return frequencyPointMapping;
        }

        /// <summary>
        /// Returns the active values by control id.
        /// </summary>
        /// <returns>Map of control id to active value.</returns>
        public Dictionary<UInt32, decimal> GetActiveValuesMap()
        {
            // On unsupported families the map is returned empty, since nothing fills it.
            if (supported)
            {
                if (activeValues.Count > 0)
                {
                    // The same dictionary instance is cleared and refilled, so a map returned by
                    // an earlier call changes too.
                    activeValues.Clear();
                }

                PopulateHardwareAccessInfo(false);
            }

            return activeValues;
        }
#endregion
    }
}
