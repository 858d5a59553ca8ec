/*
 * Exposes the XMP memory-profile values read through the SPD accessor as tuning controls and
 * writes changes back in batches. At construction, when the platform reports XMP read support,
 * each slot's profiles are scanned, and each value that the profile's XMP revision supports
 * becomes a control with a generated list of allowed values. Write stages values in a sorted
 * proposal cache and applies them only when the commit control ID arrives. A commit sets values
 * per profile, writes each touched profile once and updates the cached active values on success.
 * ValidateProposal checks frequency and frequency-dependent timings against each other.
 */
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using Microsoft.Practices.Unity.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using static BravaRex.Common.ControlIdHelper;

namespace BravaRex.HardwareAccess
{
    public class XmpAccess : IHardwareAccessDevice
    {
        /// <summary>
        /// SPD accessor that supplies the slots, their XMP profiles and the profile objects that
        /// values are set and written through.
        /// </summary>
        private ISPDAccess _spdAccess;
        /// <summary>
        /// Built once by InitializeControls; CommitXmpWrite updates Active values on these objects
        /// in place after a successful profile write.
        /// </summary>
        private List<TuningControlData> _controls = new List<TuningControlData>();
        /// <summary>
        /// Staged writes keyed by control ID. Because the dictionary is sorted, a commit applies
        /// them in ascending ID order. Holds int.MaxValue where the caller passed the undefined
        /// constant.
        /// </summary>
        private SortedDictionary<uint, decimal> _proposals = new SortedDictionary<uint, decimal>();
        private bool _supported;
        private bool _writeSupported;

        /// <summary>
        /// Resolves both dependencies from the IoC container and hands them to the injecting
        /// constructor.
        /// </summary>
        public XmpAccess()
            : this(IoC.Resolve<IPlatformInformation>(), IoC.Resolve<ISPDAccess>())
        {
        }

        public XmpAccess(IPlatformInformation platformInfo, ISPDAccess spdAccess)
        {
            _spdAccess = spdAccess;
            _supported = platformInfo.ProcessorConstants.SupportsXMPRead;
            // Write support is only true when read support is also reported, so a platform
            // reporting write but not read gets neither.
            _writeSupported = _supported && platformInfo.ProcessorConstants.SupportsXMPWrite;
            // Runs after both flags are set, because InitializeControls reads _supported and
            // IsProfileSettable reads _writeSupported.
            InitializeControls();
        }

        /// <summary>
        /// Builds one control per supported value, per profile, per slot. Does nothing when read is
        /// unsupported, which leaves TuningControls empty.
        /// </summary>
        private void InitializeControls()
        {
            if (_supported)
            {
                Log.LogInformation("Getting XMP controls...");
                foreach (IXMPSlot xmpSlot in _spdAccess.XmpSlots)
                {
                    // Controls are collected per DIMM first, so that a single bad value range can
                    // drop the whole DIMM.
                    List<TuningControlData> tempDimmList = new List<TuningControlData>();
                    bool skipDimm = false;
                    Log.LogInformation($"DIMM {xmpSlot.Index}: XMP Revision {xmpSlot.XMPRevision}");
                    
                    foreach (IXmpProfile profile in xmpSlot.XmpProfiles)
                    {
                        Log.LogInformation($"  Profile: {profile.Name}");
                        // Every member of XmpControls is tried. Only those that the slot's
                        // revision supports and that the profile yields a value for become
                        // controls.
                        foreach (XmpControls xmpControlType in Enum.GetValues(typeof(XmpControls)).Cast<XmpControls>())
                        {
                            if (profile.IsControlSupportedByXMPRevision(xmpSlot.XMPRevision, xmpControlType)
                                && profile.TryGetValue(xmpControlType, out decimal xmpControlValue))
                            {
                                // An int.MaxValue read from a profile is exposed as the undefined
                                // constant; CacheXmpWrite maps it back before writing.
                                if (xmpControlValue == int.MaxValue)
                                {
                                    xmpControlValue = (decimal)Constants.TuningControlUndefinedValue;
                                }

                                // Active, AtBoot and Default all start from the value read from
                                // the profile.
                                TuningControlData controlData = new TuningControlData
                                {
                                    Active = xmpControlValue,
                                    AtBoot = xmpControlValue,
                                    ControlId = GetXmpControlId(xmpControlType, (uint)xmpSlot.Index, profile.Index),
                                    Default = xmpControlValue,
                                    Settable = IsProfileSettable(xmpSlot, profile),
                                    SupportedValues = GetSupportedValuesByControl(xmpControlType, xmpSlot.Index, xmpControlValue)
                                };

                                // A null list means the active value could not be fitted into the
                                // generated range. The control is still added to the temporary
                                // list, but the flag then discards it along with the rest of the
                                // DIMM.
                                if (controlData.SupportedValues == null)
                                {
                                    Log.LogError($"XMP: Failed to supported value range for {controlData.ControlId}");
                                    skipDimm = true;
                                }

                                tempDimmList.Add(controlData);

                                Log.LogInformation($"    {Enum.GetName(typeof(XmpControls), xmpControlType)} {xmpControlValue}");
                            }
                        }
                    }

                    // When any control of the DIMM failed, none of its controls from any of its
                    // profiles are exposed.
                    if (!skipDimm)
                    {
                        _controls.AddRange(tempDimmList);
                    }
                }
            }
        }

        #region IHardwareAccessDevice Implementation
        public bool SuppliesDefaultValue { get { return false; } }
        public bool IsRealTimeDevice { get { return true; } }
        public bool PromiscuousListener { get { return false; } }

        /// <summary>
        /// Returns the list itself, so Active changes made by CommitXmpWrite are visible through
        /// this property.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                return _controls;
            }
        }

        public bool IsProfileSettable(IXMPSlot dimm, IXmpProfile profile)
        {
            // Only profiles with index 3 or above on DDR4 modules are writable, and only when the
            // platform reports write support.
            return dimm.DRAMType == DRAMType.DDR4 && profile.Index >= 3 && _writeSupported;
        }
      
        /// <summary>
        /// Provides a map of active tuning control Ids and values for a power cycle
        /// </summary>
        /// <returns>a map of active tuning controls</returns>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            var values = new Dictionary<uint, decimal>();
            var controls = GetXmpControls();

            // For each ID from GetXmpControls in profile 3 or 4, the current Active value is
            // included if a matching settable control exists. IDs with no matching control are
            // skipped.
            foreach (var xmpControl in controls)
            {
                if (GetProfileFromXmpControlId(xmpControl) == 3 || GetProfileFromXmpControlId(xmpControl) == 4)
                {
                    var control = TuningControls.FirstOrDefault(x => x.ControlId == xmpControl);

                    if (control != null && control.Settable)
                    {
                        values[control.ControlId] = control.Active;
                    }
                }
            }

            return values;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            // Returns the Active value of the first control with this ID, or zero when none
            // matches.
            IEnumerable<TuningControlData> controlSelection = _controls.Where(x => x.ControlId == controlID);

            if (controlSelection.Count() > 0)
            {
                return controlSelection.First().Active;
            }

            return decimal.Zero;
        }

        /// <summary>
        /// Builds the allowed values for a control from a per-type range and generator, then fits
        /// the active value in. A null result makes InitializeControls drop the DIMM.
        /// </summary>
        private List<decimal> GetSupportedValuesByControl(XmpControls control, int slotNumber, decimal activeValue)
        {
            decimal minimumValue, maximumValue;
            // Whole-number steps of one are the default generator; the frequency and voltage cases
            // replace it.
            Func<decimal, decimal, List<decimal>> listGenerator = GenerateSupportedIntegerValuesList;

            // A slot index absent from Slots, like an unlisted control type in the default case,
            // yields the range 0..0, so the list is just [0].
            if (_spdAccess.Slots.Any(x => x.Index == slotNumber))
            {
                var slot = _spdAccess.Slots.First(x => x.Index == slotNumber);

                switch (control)
                {
                    // Example: 4000..30000 through the mega-transfer generator gives 435 values,
                    // from 4000 to 30303.
                    case XmpControls.CoreFrequency:
                        minimumValue = 4000;
                        maximumValue = 30000;
                        listGenerator = GenerateSupportedMegaTransferValuesList;
                        break;
                    // 0.8..2.95 in 0.05 steps gives 44 voltages, plus the undefined constant
                    // appended by the generator.
                    case XmpControls.CoreVoltage:
                    case XmpControls.Vddq:
                        minimumValue = 0.8m;
                        maximumValue = 2.95m;
                        listGenerator = GenerateSupportedVoltageValuesList;
                        break;
                    case XmpControls.SocVoltage:
                        minimumValue = 1.5m;
                        maximumValue = 2.95m;
                        listGenerator = GenerateSupportedVoltageValuesList;
                        break;
                    case XmpControls.Vpp:
                        minimumValue = 0.5m;
                        maximumValue = 2.95m;
                        listGenerator = GenerateSupportedVoltageValuesList;
                        break;
                    // 4..72 gives 69 whole-number values.
                    case XmpControls.tCL:
                        minimumValue = 4;
                        maximumValue = 28 + 32 + 12;
                        break;
                    case XmpControls.tRCD:
                        minimumValue = 8;
                        maximumValue = 59;
                        break;
                    case XmpControls.tRP:
                        minimumValue = 8;
                        maximumValue = 60;
                        break;
                    case XmpControls.tRAS:
                        minimumValue = 28;
                        maximumValue = 200;
                        break;
                    case XmpControls.tWR:
                        minimumValue = 1;
                        maximumValue = 200;
                        break;
                    case XmpControls.tRFC:
                        minimumValue = 1;
                        maximumValue = 240 + 1600 + 560;
                        break;
                    case XmpControls.tRFC1:
                        minimumValue = 1;
                        maximumValue = 240 + 1600 + 560;
                        break;
                    case XmpControls.tRFC2:
                    case XmpControls.tRFC4:
                        minimumValue = 1;
                        maximumValue = 240 + 1600 + 560;
                        break;
                    case XmpControls.tRRD:
                        minimumValue = 16;
                        maximumValue = 88;
                        break;
                    case XmpControls.tRRD_L:
                    case XmpControls.tRRD_S:
                        minimumValue = 4;
                        maximumValue = 32;
                        break;
                    case XmpControls.tRTP:
                        minimumValue = 0;
                        maximumValue = 2 + 1;
                        break;
                    case XmpControls.tFAW:
                        minimumValue = 5;
                        maximumValue = 200;
                        break;
                    case XmpControls.tWTR:
                        minimumValue = 4;
                        maximumValue = 32;
                        break;
                    case XmpControls.tCCD_L:
                    case XmpControls.tCCD_S:
                        minimumValue = 4;
                        maximumValue = 54;
                        break;
                    case XmpControls.tRDRD_sg:
                    case XmpControls.tWRWR_sg:
                        minimumValue = 4;
                        maximumValue = 200;
                        break;
                    case XmpControls.tCKE:
                        minimumValue = 4;
                        maximumValue = 65;
                        break;
                    default:
                        minimumValue = 0;
                        maximumValue = 0;
                        break;
                }
            }
            else
            {
                minimumValue = 0;
                maximumValue = 0;
            }

            List<decimal> valueList = listGenerator(minimumValue, maximumValue);

            // A missing zero goes to the front, and a value above the last entry is appended. Any
            // other missing value, whether between entries or below the minimum, makes the result
            // null. Example: tCL with active value 80 gives 4..72 then 80, while tCL with active
            // value 3 gives null. For voltage lists the last entry is the undefined constant, so
            // the comparison is against that constant rather than 2.95.
            if (!valueList.Contains(activeValue))
            {
                if (activeValue.Equals(decimal.Zero))
                {
                    valueList.Insert(0, decimal.Zero);
                }
                else if (activeValue > valueList.Last())
                {
                    valueList.Add(activeValue);
                }
                else
                {
                    Log.LogError($"XMP: Active value {activeValue} outside of valid range");
                    valueList = null;
                }
            }

            return valueList;
        }
        #endregion

        /// <summary>
        /// Yields every whole number from minimum to maximum inclusive, with the minimum truncated
        /// to int first. Example: 8..59 gives 52 values.
        /// </summary>
        private static List<decimal> GenerateSupportedIntegerValuesList(decimal minimumValue, decimal maximumValue)
        {
            Contract.Assert(minimumValue <= maximumValue, "minimumValue must be less than or equal to maximumValue");

            var list = new List<decimal>();
            for (int i = (int)minimumValue; i <= maximumValue; i++)
            {
                list.Add((decimal)i);
            }

            return list;
        }

        private static List<decimal> GenerateSupportedVoltageValuesList(decimal minimumValue, decimal maximumValue)
        {
            Contract.Assert(minimumValue <= maximumValue, "minimumValue must be less than or equal to maximumValue");

            var list = new List<decimal>();
            // The step count is truncated, so a span not divisible by 0.05 stops at the last full
            // step. Example: 1.5..2.95 gives 29 steps, which is 30 values from 1.50 to 2.95.
            uint numberOfValues = (uint)((maximumValue - minimumValue) / 0.05m);
            decimal currentValue = minimumValue;
            for (uint i = 0; i <= numberOfValues; i++)
            {
                list.Add(currentValue);
                currentValue += 0.05m;
            }

            // The undefined constant always comes last, after the highest voltage.
            list.Add((decimal)Constants.TuningControlUndefinedValue);

            return list;
        }

        /// <summary>
        /// Converts each bound to a count n = 2,000,000 / value, then emits floor(2,000,000 / n)
        /// for every n between them. The values are therefore unevenly spaced, and only those
        /// reachable this way appear.
        /// </summary>
        private static List<decimal> GenerateSupportedMegaTransferValuesList(decimal minimumValue, decimal maximumValue)
        {
            Contract.Assert(minimumValue <= maximumValue, "minimumValue must be less than or equal to maximumValue");

            var list = new List<decimal>();
            decimal frequencyValue;

            // Example: minimum 4000 gives 500, and maximum 30000 gives 66 (66.67 truncated).
            int upperBoundMT = (int)((1m / minimumValue) * 2 * 1000 * 1000);
            int lowerBoundMT = (int)((1m / maximumValue) * 2 * 1000 * 1000);
            int frequenceValueMT;

            for (frequenceValueMT = upperBoundMT; frequenceValueMT >= lowerBoundMT; frequenceValueMT--)
            {
                // n = 500 gives 4000, and n = 66 gives 30303, which is above the maximum passed
                // in.
                frequencyValue = Math.Floor((1m / frequenceValueMT) * 2 * 1000 * 1000);
                list.Add(frequencyValue);
            }

            // The loop runs from large n to small and so produces descending values. Sorting makes
            // them ascending, which is what the Last() comparison in GetSupportedValuesByControl
            // relies on.
            list.Sort();
            return list;
        }

        /// <summary>
        /// Stages a value for commit, turning the undefined constant back into int.MaxValue as read
        /// from profiles. SortedDictionary.Add throws if the ID is already staged, so a second
        /// Write to one ID before a commit or discard fails.
        /// </summary>
        private void CacheXmpWrite(uint controlId, decimal value)
        {
            if (value.Equals((decimal)Constants.TuningControlUndefinedValue))
            {
                value = int.MaxValue;
            }

            _proposals.Add(controlId, value);
        }

        private TuningResult CommitXmpWrite()
        {
            var errors = new Dictionary<uint, TuningErrorCode>();
            // Each staged CoreFrequency triggers restaging of the other values in its profile.
            var frequencies = _proposals.Where(x => ControlIdHelper.GetControlFromXmpControlId(x.Key) == ControlIdHelper.XmpControls.CoreFrequency);

            var discrepancies = new List<TuningControlData>();
            foreach (var frequency in frequencies)
            {
                // Selects controls with the same slot and profile as the frequency, excluding
                // frequency and CoreVoltage and anything already staged. These are restaged at
                // their current Active value.
                var dependentControls = _controls.Where((x) => ControlIdHelper.GetControlFromXmpControlId(x.ControlId) != ControlIdHelper.XmpControls.CoreFrequency
                                                               && ControlIdHelper.GetControlFromXmpControlId(x.ControlId) != ControlIdHelper.XmpControls.CoreVoltage
                                                               && ControlIdHelper.GetSlotFromXmpControlId(x.ControlId)
                                                               == ControlIdHelper.GetSlotFromXmpControlId(frequency.Key)
                                                               && ControlIdHelper.GetProfileFromXmpControlId(x.ControlId)
                                                               == ControlIdHelper.GetProfileFromXmpControlId(frequency.Key)
                                                               && !_proposals.ContainsKey(x.ControlId));
                foreach (var control in dependentControls)
                {
                    discrepancies.Add(control);
                }
            }

            // Staging happens after the search, because adding to _proposals while the lazy query
            // over it is enumerated would throw InvalidOperationException.
            foreach (TuningControlData control in discrepancies)
            {
                CacheXmpWrite(control.ControlId, control.Active);
            }

            var profileMap = new Dictionary<IXmpProfile, List<uint>>();
            foreach (var xmpValue in _proposals)
            {
                // An ID whose slot or profile is not found is skipped and gets no entry in the
                // result.
                ParseXmpControlId(xmpValue.Key, out uint slot, out uint profile, out XmpControls control);
                var xmpslot = _spdAccess.XmpSlots.FirstOrDefault(x => x.Index == (int)slot);
                var xmpprofile = xmpslot?.XmpProfiles.FirstOrDefault(x => x.Index == profile);
                if (xmpprofile != null)
                {
                    var result = xmpprofile.SetValue(control, xmpValue.Value);
                    // A value the profile rejects is reported as Failure and kept out of
                    // profileMap, so it never gets a second result entry.
                    if (!result)
                    {
                        errors.Add(xmpValue.Key, TuningErrorCode.Failure);
                        continue;
                    }

                    if (profileMap.ContainsKey(xmpprofile))
                    {
                        profileMap[xmpprofile].Add(xmpValue.Key);
                    }
                    else
                    {
                        profileMap[xmpprofile] = new List<uint> { xmpValue.Key };
                    }
                }
            }

            // Each profile is written once. Its result is reported for every control set on it,
            // and Active values are only updated when the write succeeded.
            foreach (var profiles in profileMap)
            {
                var result = profiles.Key.WriteXMPProfile();
                foreach (var controlid in profiles.Value)
                {
                    errors.Add(controlid, result ? TuningErrorCode.Success : TuningErrorCode.Failure);
                    TuningControlData control = _controls.FirstOrDefault(x => x.ControlId == controlid);
                    if (control != null && result)
                    {
                        control.Active = _proposals.FirstOrDefault(x => x.Key == controlid).Value;
                        // Restores the undefined constant for values staged as int.MaxValue,
                        // matching how InitializeControls exposes them.
                        if (control.Active == int.MaxValue)
                        {
                            control.Active = (decimal)Constants.TuningControlUndefinedValue;
                        }
                    }
                }
            }


            // The stage is cleared whether or not the writes succeeded.
            _proposals.Clear();
            return new TuningResult(errors);
        }


        public TuningResult Write(uint controlId, decimal value)
        {
            // The result stays None for the given ID unless a commit runs; when read is
            // unsupported, every call does nothing.
            TuningResult result = new TuningResult(controlId, TuningErrorCode.None);

            if (_supported)
            {
                // This ID discards the stage and 0xE0000004 commits it; both are checked before
                // IsXmpControl.
                if (controlId == 0xE0000002u)
                {
                    // Discard anything we've cached
                    _proposals.Clear();
                }
                else if (controlId == 0xE0000004u)
                {
                    result = CommitXmpWrite();
                }
                else if (IsXmpControl(controlId))
                {
                    // Cache changes until commit
                    CacheXmpWrite(controlId, value);
                }
            }

            return result;
        }

        /// <summary>
        /// Returns one entry per proposed XMP control whose value conflicts with its frequency
        /// relation; an empty list means no conflict was found. Non-XMP IDs are ignored.
        /// </summary>
        public List<Pair<uint, TuningErrorCode>> ValidateProposal(Dictionary<TuningControlData, decimal> controls, Dictionary<uint, decimal> proposal)
        {
            List<Pair<uint, TuningErrorCode>> invalidControlResults = new List<Pair<uint, TuningErrorCode>>();

            foreach (var control in proposal)
            {
                if (BravaRex.Common.ControlIdHelper.IsXmpControl(control.Key))
                {
                    BravaRex.Common.ControlIdHelper.XmpControls xmpControl = BravaRex.Common.ControlIdHelper.GetControlFromXmpControlId(control.Key);
                    // A frequency change is checked against every dependent control and reported
                    // as XMPVoltageSupport. A dependent control is checked against the frequency
                    // and reported as XMPFrequencyDependencyError.
                    if (xmpControl == BravaRex.Common.ControlIdHelper.XmpControls.CoreFrequency
                        && !IsFrequencyChangeValid(controls, control))
                    {
                        invalidControlResults.Add(new Pair<uint, TuningErrorCode>(control.Key, TuningErrorCode.XMPVoltageSupport));
                    }
                    else if (BravaRex.Common.ControlIdHelper.FrequencyDependentXMPControls.Contains(xmpControl)
                             && !IsFrequencyDependentControlChangeValid(controls, control))
                    {
                        invalidControlResults.Add(new Pair<uint, TuningErrorCode>(control.Key, TuningErrorCode.XMPFrequencyDependencyError));
                    }
                }
            }

            return invalidControlResults;
        }

        private bool IsFrequencyChangeValid(Dictionary<TuningControlData, decimal> controls, KeyValuePair<uint, decimal> proposedFrequencyValue)
        {
            // Valid only if every frequency-dependent control accepts the proposed frequency; the
            // loop stops at the first rejection.
            bool frequencyIsValid = true;
            var slot = BravaRex.Common.ControlIdHelper.GetSlotFromXmpControlId(proposedFrequencyValue.Key);
            var profile = BravaRex.Common.ControlIdHelper.GetProfileFromXmpControlId(proposedFrequencyValue.Key);
            // The slot and profile decoded from the ID must exist, since both lookups are
            // dereferenced without a check.
            var xmpProfile = _spdAccess.XmpSlots.FirstOrDefault(x => x.Index == slot).XmpProfiles.FirstOrDefault(x => x.Index == profile);

            foreach (XmpControls controlType in ControlIdHelper.FrequencyDependentXMPControls)
            {
                // When controls has no entry for the ID, FirstOrDefault returns a default pair, so
                // the check runs with a value of zero.
                var controlEntry = controls.FirstOrDefault(x => x.Key.ControlId == ControlIdHelper.GetXmpControlId(controlType, slot, profile));
                if (!xmpProfile.IsProposedValueValid(controlType, controlEntry.Value, proposedFrequencyValue.Value))
                {
                    frequencyIsValid = false;
                    break;
                }
            }

            return frequencyIsValid;
        }

        /// <summary>
        /// Checks one proposed dependent value against the frequency found in controls for the same
        /// slot and profile.
        /// </summary>
        private bool IsFrequencyDependentControlChangeValid(Dictionary<TuningControlData, decimal> controls, KeyValuePair<uint, decimal> prosposedControlValue)
        {
            var slot = ControlIdHelper.GetSlotFromXmpControlId(prosposedControlValue.Key);
            var profile = ControlIdHelper.GetProfileFromXmpControlId(prosposedControlValue.Key);
            var xmpProfile = _spdAccess.XmpSlots.FirstOrDefault(x => x.Index == slot).XmpProfiles.FirstOrDefault(x => x.Index == profile);

            // If controls holds no frequency entry for this slot and profile, the default pair
            // supplies a frequency of zero.
            var frequencyControl = controls.FirstOrDefault(x => x.Key.ControlId == ControlIdHelper.GetXmpControlId(XmpControls.CoreFrequency, slot, profile));
            return xmpProfile.IsProposedValueValid(ControlIdHelper.GetControlFromXmpControlId(prosposedControlValue.Key),
                                                   prosposedControlValue.Value,
                                                   frequencyControl.Value);
        }
    }
}
