/*
 * Exposes a small fixed set of processor tuning controls whose values are read through the IPF
 * service, and accepts writes to the settable ones. Initialize first fills the control id lists,
 * then reads each control's current value, matches it against a generated list of supported
 * values, and keeps the result in _tuningControls. TuningControls projects those records for
 * callers, and Write checks an id and value against them before pushing the value to the service
 * and recording it. GetActiveValuesMap rereads the same controls into a separate dictionary and
 * leaves _tuningControls untouched. Until Initialize has run, TuningControls is empty and every
 * Write returns InvalidParam.
 */
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Class used to expose MSR tuning controls.
    /// </summary>
    public class MsrTuning : IHardwareAccessDevice
    {
        /// <summary>
        /// Filled only on the initialization pass; Write changes ActiveValue on these records in
        /// place.
        /// </summary>
        private List<MsrTuningControl> _tuningControls = new List<MsrTuningControl>();
        /// <summary>
        /// Appended to by InitializeMsrControlMaps and never cleared; iteration order here is the
        /// order controls are read.
        /// </summary>
        private List<uint> _settableControlList = new List<uint>();
        private List<uint> _readOnlyControlList = new List<uint>();
        /// <summary>
        /// Rebuilt by each GetActiveValuesMap call. Dictionary.Add throws on a repeated id, and
        /// PopulateHardwareAccessInfo's try block catches that.
        /// </summary>
        private Dictionary<uint, decimal> _activeValues = new Dictionary<uint, decimal>();
        private IIpfService _ipfService;

        private IPlatformInformation _platformInfo;

        public MsrTuning(
            IPlatformInformation info,
            IIpfService ipfService)
        {
            Contract.Assert(info != null, "platformInfo must not be null");
            Contract.Assert(ipfService != null, "ipfService must not be null");

            _platformInfo = info;
            _ipfService = ipfService;
        }

        /// <summary>
        /// True if the device is real time device.
        /// </summary>
        public bool IsRealTimeDevice { get { return true; } }
        public bool SuppliesDefaultValue { get { return false; } }
        public bool PromiscuousListener { get { return false; } }

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
            // The Select is deferred, so each enumeration builds fresh data from the current
            // ActiveValue, including values set later by Write. SupportedValues lists display
            // values, such as 0 and 1 for one-bit controls.
            return _tuningControls.Select(v => new TuningControlData()
            {
                ControlId = v.ControlId,
                Settable = !v.ReadOnly,
                RebootRequired = v.ReadOnly,
                Active = v.ActiveValue,
                Default = v.ActiveValue,
                SupportedValues = v.ValueMapping.Select(vm => vm.DisplayValue),
            });
            }
        }

        /// <summary>
        /// Initializes the device.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing MSR Tuning");
            InitializeMsrControlMaps();
            Log.LogImportant("Initializing MSR Control Mappings");
            // Passing true sends the results into _tuningControls rather than _activeValues.
            PopulateHardwareAccessInfo(true);
            Log.LogImportant("MSR Tuning Initialized");
        }

        /// <summary>
        /// Reads the settable controls first and then the read-only ones. Exceptions from settable
        /// controls are logged only on the initialization pass, while read-only failures are logged
        /// on every pass.
        /// </summary>
        private void PopulateHardwareAccessInfo(bool isInit)
        {
            foreach (var controlId in _settableControlList)
            {
                try
                {
                    MsrTuningControl controlData = InitializeMsrControl(controlId, false);
                    AddControl(isInit, controlId, controlData);
                }
                catch (Exception e)
                {
                    if (isInit)
                    {
                        Log.LogError("- Failed to populate controlId for {0}; exception caught.", ControlIdHelper.ControlIdToString(controlId));
                        Log.LogError(e.ToString());
                    }
                }
            }

            Log.LogImportant("Initializing read-only Control Map");

            foreach (var controlId in _readOnlyControlList)
            {
                try
                {
                    MsrTuningControl controlData = InitializeMsrControl(controlId, true);
                    AddControl(isInit, controlId, controlData);
                }
                catch (Exception e)
                {
                    Log.LogError("- Failed to populate read-only controlId {0}; exception caught.", ControlIdHelper.ControlIdToString(controlId));
                    Log.LogError(e.ToString());
                }
            }
        }

        /// <summary>
        /// A null record means the IPF read failed; it is logged and skipped, so that control is
        /// absent from the target collection.
        /// </summary>
        private void AddControl(bool isInit, uint controlId, MsrTuningControl msrControlData)
        {
            if (msrControlData != null)
            {
                if (isInit)
                {
                    Log.LogInformation("+ Added controlId {0}. Active Value = {1}", ControlIdHelper.ControlIdToString(controlId), msrControlData.ActiveValue);
                    _tuningControls.Add(msrControlData);
                }
                else
                {
                    _activeValues.Add(controlId, msrControlData.ActiveValue);
                }
            }
            else
            {
                Log.LogInformation("- No control data generated for controlId {0}; ignoring control.", ControlIdHelper.ControlIdToString(controlId));
            }
        }

        /// <summary>
        /// Returns InvalidParam for unknown or read-only ids and InvalidValue for values outside
        /// the control's mapping. WriteFailed comes back if the service call throws; otherwise the
        /// result reports success.
        /// </summary>
        public TuningResult Write(uint controlId, decimal value)        
        {
            Contract.Assert(_tuningControls != null, "tuningControl must not be null");

            // Read-only controls are filtered out here, so a write to a known read-only id also
            // returns InvalidParam.
            var controlData = _tuningControls.Where(v => !v.ReadOnly).FirstOrDefault(v => v.ControlId == controlId);
            if (controlData == null)
            {
                return new TuningResult(controlId, TuningErrorCode.InvalidParam);
            }

            Log.LogInformation("Received Write for control {0} -> {1}", ControlIdHelper.ControlIdToString(controlId), value);
            // Decimal equality is numeric, so 1.0 matches the display value 1, while 2 for a
            // one-bit control finds no mapping.
            var valueMapping = controlData.ValueMapping.FirstOrDefault(v => v.DisplayValue.Equals(value));

            if (valueMapping == null)
            {
                Log.LogError("Write of value {0} failed for control {1}; value is not supported.", value.ToString(), ControlIdHelper.ControlIdToString(controlId));
                return new TuningResult(controlId, TuningErrorCode.InvalidValue);
            }

            /// Return a successful write for all controls once the value has been assigned to the controlDate for readback verification
            switch (controlId)
            {
                // Only this id reaches the service. Any other settable id skips the service call
                // and only has its ActiveValue updated below. On an exception ActiveValue is left
                // unchanged.
                case ControlIdHelper.ENABLE_EET_CONTROLID:
                    {
                        try
                        {
                            _ipfService.SetValue("Platform.SOC.Overclocking.Performance.EnergyEfficiencyTurboEnable", valueMapping.WriteValue);
                        }
                        catch (Exception e)
                        {
                            Log.LogError("Exception caught attempting to call SetValue for control ({0}, {1})", ControlIdHelper.ControlIdToString(controlId), valueMapping.WriteValue);
                            Log.LogError(e.ToString());
                            return new TuningResult(controlId, TuningErrorCode.WriteFailed);
                        }

                        break;
                    }
            }
            // Runs only after the service call succeeds, so later reads of TuningControls report
            // the written value.
            controlData.ActiveValue = valueMapping.DisplayValue;

            return new TuningResult(controlId);
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        #region private initialization helpers

        /// <summary>
        /// Returns null if the IPF read fails. Otherwise the raw reading is turned into a display
        /// value through the supported-value mapping.
        /// </summary>
        private MsrTuningControl InitializeMsrControl(uint controlId, bool readOnly)
        {
            ulong dataValue;
            if (!TryReadIpfValue(controlId, out dataValue))
            {
                Log.LogError("- Failed to read IPF value for controlId {0}", ControlIdHelper.ControlIdToString(controlId));
                return null;
            }

            // For these two controls the reading is inverted: any nonzero raw value becomes 0, and
            // zero becomes 1. For example, TurboModeDisable true is read as 1 and stored as 0.
            if (controlId == ControlIdHelper.ENABLE_TDP_CONTROLID || 
                controlId == ControlIdHelper.LOCK_OCKMAILBOX_CONTROLID)
            {
                dataValue = (uint)(dataValue > 0 ? 0 : 1);
            }

            var supportedValues = GetSupportedValues(controlId);

            // This query is deferred, so the FirstOrDefault below and every later enumeration of
            // ValueMapping rebuild the mapping objects from supportedValues.
            IEnumerable<MsrValueMapping> valueMapping = supportedValues.Select(v =>
            {
                var result = new MsrValueMapping
                {
                    DisplayValue = v.DisplayValue,
                    MappedValues = new List<ulong> { v.WriteValue },
                    WriteValue = v.WriteValue
                };

                return result;
            });

            // Starts from the raw reading, so a value with no matching mapping is reported
            // unchanged, with only an error logged.
            decimal displayValue = dataValue;

            var matchingMapping = valueMapping.FirstOrDefault(mapping => mapping.MappedValues.Contains(dataValue));

            if (matchingMapping == null)
            {
                Log.LogError("- Could not map active value of {0} for Control {1}", displayValue, ControlIdHelper.ControlIdToString(controlId));
            }
            else
            {
                displayValue = matchingMapping.DisplayValue;
            }

            return new MsrTuningControl
            {
                ControlId = controlId,
                ActiveValue = displayValue,
                ReadOnly = readOnly,
                ValueMapping = valueMapping,
            };
        }

        /// <summary>
        /// EET is the only settable control; the mailbox lock, EIST and TDP are read-only. The
        /// boundary ratio is added only on non-client processors.
        /// </summary>
        private void InitializeMsrControlMaps()
        {
            _readOnlyControlList.Add(ControlIdHelper.LOCK_OCKMAILBOX_CONTROLID);

            _settableControlList.Add(ControlIdHelper.ENABLE_EET_CONTROLID);

            if (!_platformInfo.ProcessorConstants.IsClient)
            {
                _readOnlyControlList.Add(ControlIdHelper.EIST_BOUNDARY_RATIO_CONTROLID);
            }

            _readOnlyControlList.Add(ControlIdHelper.ENABLE_EIST_CONTROLID);
            _readOnlyControlList.Add(ControlIdHelper.ENABLE_TDP_CONTROLID);
        }

        /// <summary>
        /// Boolean settings become 1 or 0. Any exception yields false with value left at 0. An id
        /// without a case returns true with 0.
        /// </summary>
        private bool TryReadIpfValue(uint controlId, out ulong value)
        {
            value = 0;
            try
            {
                switch (controlId)
                {
                    case ControlIdHelper.ENABLE_EIST_CONTROLID:
                        {
                            var eistValue = _ipfService.GetBoolValue("Platform.SOC.Info.EISTEnable", true);
                            value = (ulong)(eistValue ? 1 : 0);
                            return true;
                        }
                    case ControlIdHelper.ENABLE_EET_CONTROLID:
                        {
                            value = _ipfService.GetUintValue("Platform.SOC.Overclocking.Performance.EnergyEfficiencyTurboEnable", true);
                            return true;
                        }
                    case ControlIdHelper.LOCK_OCKMAILBOX_CONTROLID:
                        {
                            value = _ipfService.GetUintValue("Platform.SOC.Overclocking.Info.OverclockingLockEnabled", true);
                            return true;
                        }
                    case ControlIdHelper.ENABLE_TDP_CONTROLID:
                        {
                            var tdpValue = _ipfService.GetBoolValue("Platform.SOC.Info.TurboModeDisable", true);
                            value = (ulong)(tdpValue ? 1 : 0);
                            return true;
                        }
                    case ControlIdHelper.EIST_BOUNDARY_RATIO_CONTROLID:
                        {
                            value = _ipfService.GetUintValue("Platform.SOC.Info.MaxNonTurboRatio", true);
                            return true;
                        }
                    default:
                        {
                            return true;
                        }
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Failed to read controlId {0}", ControlIdHelper.ControlIdToString(controlId));
                Log.LogWarning(e);
                return false;
            }
        }

        /// <summary>
        /// Builds every value representable in the control's bit width, with display and write
        /// values identical.
        /// </summary>
        private List<SupportedValue> GetSupportedValues(uint controlId)
        {
            List<SupportedValue> supportedValues = new List<SupportedValue>();
            double bitWidth = 0;

            switch (controlId)
            {
                case ControlIdHelper.ENABLE_TDP_CONTROLID:
                case ControlIdHelper.ENABLE_EIST_CONTROLID:
                case ControlIdHelper.LOCK_OCKMAILBOX_CONTROLID:
                case ControlIdHelper.ENABLE_EET_CONTROLID:
                    {
                        bitWidth = 1;
                        break;
                    }

                case ControlIdHelper.EIST_BOUNDARY_RATIO_CONTROLID:
                    {
                        bitWidth = 8;
                        break;
                    }
            }

            // The loop runs from 0 to 2^bitWidth − 1: bit width 1 gives {0, 1}, bit width 8 gives
            // 0 through 255. An id outside the switch keeps width 0 and gets the single value 0.
            for (decimal value = 0; value <= (decimal)(Math.Pow(2, bitWidth) - 1); value++)
            {
                supportedValues.Add(new SupportedValue { DisplayValue = value, WriteValue = (ulong)value });
            }

            return supportedValues;
        }

        internal class SupportedValue
        {
            public decimal DisplayValue { get; set; }
            public ulong WriteValue { get; set; }
        }

        /// <summary>
        /// MappedValues holds the raw readings that select this entry; InitializeMsrControl always
        /// sets it to just WriteValue.
        /// </summary>
        internal class MsrValueMapping
        {
            public decimal DisplayValue { get; set; }
            public ulong WriteValue { get; set; }
            public IEnumerable<ulong> MappedValues { get; set; }
        }

        /// <summary>
        /// Per-control state. ActiveValue holds a display value, or the raw reading when no mapping
        /// matched.
        /// </summary>
        internal class MsrTuningControl
        {
            public uint ControlId { get; set; }

            public bool ReadOnly { get; set; }

            public decimal ActiveValue { get; set; }

            public IEnumerable<MsrValueMapping> ValueMapping { get; set; }
        }

        #endregion

        /// <summary>
        /// Each call returns the same dictionary instance with its contents replaced, so a
        /// reference kept from an earlier call changes too. Controls whose read fails are simply
        /// absent.
        /// </summary>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            // clear _activeValues collection and repopulate.
            if (_activeValues.Count > 0)
            {
                _activeValues.Clear();
            }

            PopulateHardwareAccessInfo(false);
            return _activeValues;
        }
    }

    /// <summary>
    /// Compares integer sequences as multisets: the order is ignored, but the number of times each
    /// value appears must match.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1034")]
    internal class ListComparer : IEqualityComparer<IEnumerable<int>>
    {
        public bool Equals(IEnumerable<int> x, IEnumerable<int> y)
        {
            // The length check lets the loop below test only the values in x. For example, {1,2,2}
            // and {2,1,2} are equal, but {1,2,2} and {1,1,2} differ on the count of 2.
            if (x.Count() != y.Count())
            {
                return false;
            }

            foreach (var value in x)
            {
                if (!y.Contains(value) || x.Count(v => v == value) != y.Count(v => v == value))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A sum ignores order, so sequences that Equals treats as equal get the same hash.
        /// Enumerable.Sum over int is checked and throws OverflowException if the total exceeds the
        /// int range.
        /// </summary>
        public int GetHashCode(IEnumerable<int> obj)
        {
            return obj.Sum();
        }
    }
}
