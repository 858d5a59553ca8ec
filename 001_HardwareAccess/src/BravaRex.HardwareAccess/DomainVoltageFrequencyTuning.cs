/*
 * Presents a voltage/frequency domain as a set of tuning controls: ratio, voltage override,
 * voltage offset and mode, plus any extra controls a subclass adds, all backed by overclocking
 * mailbox fields. The controls are built on first access from a single batched live read, and
 * voltage ranges are bounded by configured limits and, when enabled, by floors read from the
 * mailbox. Writes are staged in two phases through Write. The restore control clears both caches
 * and snapshots the live raw values. Ordinary control writes are checked and staged as raw values.
 * The commit control sends the staged values, together with snapshot values for mailboxes that
 * were not staged, in one multi-write and merges the per-mailbox results.
 */
namespace BravaRex.HardwareAccess {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;

    internal abstract class DomainVoltageFrequencyTuning : IHardwareAccessDevice {
        /// <summary>
        /// Pseudo control ids that Write treats as commands rather than controls: restore drops
        /// both caches and snapshots the live values, commit sends what was staged.
        /// </summary>
        private const uint CONTROL_RESTORE_CACHE = 0xE0000002;
        private const uint CONTROL_COMMIT_CACHE = 0xE0000004;

        protected VFDomainInfo _info;
        /// <summary>
        /// _writeCache maps a mailbox field id to the raw value staged by AddToWriteCache.
        /// _tentativeWriteCache holds the raw values captured at the last restore and is used only
        /// to fill in mailboxes that were not staged at commit.
        /// </summary>
        protected Dictionary<uint, uint> _writeCache = new Dictionary<uint, uint>();
        protected Dictionary<uint, uint> _tentativeWriteCache = new Dictionary<uint, uint>();
        protected Dictionary<uint, TuningControlData> _controls;
        protected IOcMailboxAccess _ocmb;
        protected IPlatformInformation _platformInfo;
        /// <summary>
        /// Passed as the core list of every mailbox read and write request built here; this class
        /// never adds to it.
        /// </summary>
        protected static List<int> ALL_CORE_LIST = new List<int>();
        protected bool _settable;
        protected bool _useUvpFloors;

        public DomainVoltageFrequencyTuning(VFDomainInfo domainInfo, IOcMailboxAccess ocmb, IPlatformInformation platformInfo) {
            _info = domainInfo;
            _controls = null;
            _ocmb = ocmb;
            _platformInfo = platformInfo;
            _settable = platformInfo.OverclockingIsEnabled;
            // Floors read from the mailbox apply only when the processor supports the voltage
            // floor command and under-voltage protection is on. Otherwise the configured minimums
            // alone set the lower bound of the voltage lists.
            _useUvpFloors = platformInfo.ProcessorConstants.SupportsOCMBVoltageFloorCommand &&
                            platformInfo.IsUnderVoltProtectionEnabled;
        }

        public bool SuppliesDefaultValue {
            get {
                return false;
            }
        }

        public bool IsRealTimeDevice {
            get {
                return true;
            }
        }

        public bool PromiscuousListener {
            get {
                return false;
            }
        }

        /// <summary>
        /// Controls are built on the first read and reused afterwards. Write looks controls up in
        /// _controls, so this property has to be read before the first ordinary write.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls {
            get {
                if (_controls == null) {
                    InitializeControls();
                }

                return _controls.Values;
            }
        }

        /// <summary>
        /// Subclass hooks: an alternative ratio source merged in GetActiveValuesMap, an alternative
        /// ratio write run after a successful mailbox ratio write, extra controls and their live
        /// values, and a write intercept that skips staging when it returns true.
        /// </summary>
        protected abstract bool IsSupported();
        protected abstract decimal AlternativeRatioReadMethod();
        protected abstract TuningErrorCode AlternativeRatioWriteMethod(decimal writeValue);
        protected abstract Dictionary<uint, TuningControlData> CreateAdditionalControls();
        protected abstract void GetActiveValuesMapForAdditionalControls(Dictionary<uint, decimal> values);
        protected abstract bool WriteCacheOverride(uint controlId, decimal value);

        /// <summary>
        /// Uses one live read of all mapped mailboxes and takes each current value as Active,
        /// AtBoot and Default. An unsupported domain gets an empty set. Any exception is logged and
        /// keeps whatever controls were added before it, so the set can be partial.
        /// </summary>
        private void InitializeControls() {
            if (IsSupported()) {
                try {
                    _controls = new Dictionary<uint, TuningControlData>();

                    Dictionary<uint, decimal> valMap = GetActiveValuesMap();

                    // Ratio choices come from the mailbox format's value list between the raw
                    // encodings of the domain's current min and max ratio delegates.
                    MailboxFieldInfo mailboxInfoRatio = _ocmb.GetFieldInfo(_info.RatioMailboxId);
                    TuningControlData controlInfoRatio = new TuningControlData() {
                        Active = valMap[_info.RatioControlId],
                        AtBoot = valMap[_info.RatioControlId],
                        ControlId = _info.RatioControlId,
                        Default = valMap[_info.RatioControlId],
                        Settable = _settable,
                        SupportedValues = mailboxInfoRatio.DataFormat.GetValueList(
                            minBytes: mailboxInfoRatio.DataFormat.ValueToBytes(_info.MinRatio.Invoke()),
                            maxBytes: mailboxInfoRatio.DataFormat.ValueToBytes(_info.MaxRatio.Invoke())).Values
                                                                           .ToArray()
                    };
                    _controls.Add(key: controlInfoRatio.ControlId, value: controlInfoRatio);

                    decimal[] voltageOverrideValues = GetVoltageSupportedValues(
                        voltageMailboxId: _info.OverrideMailboxId,
                        voltageFloorMailboxId: _info.OverrideFloorMailboxId,
                        voltageTargetMaxMailboxId: _info.OverrideMaximumMailboxId,
                        minValue: _info.MinimumVoltageOverride,
                        maxValue: _info.MaximumVoltageOverride);

                    // Clamps the live value into the supported list so the reported value is one
                    // the list holds. For example, a live 0.5 against a list of 0.6..1.5 gives Max
                    // 0.6, then Min 0.6. An empty list makes First throw, which the catch below
                    // logs.
                    decimal boundedVoltageOverride = Math.Max(valMap[_info.OverrideControlId], voltageOverrideValues.First());

                    boundedVoltageOverride = Math.Min(boundedVoltageOverride, voltageOverrideValues.Last());

                    TuningControlData controlInfoVoltageOverride = new TuningControlData() {
                        Active = boundedVoltageOverride,
                        AtBoot = boundedVoltageOverride,
                        ControlId = _info.OverrideControlId,
                        Default = boundedVoltageOverride,
                        Settable = _settable,
                        SupportedValues = voltageOverrideValues
                    };
                    _controls.Add(key: controlInfoVoltageOverride.ControlId, value: controlInfoVoltageOverride);

                    // The offset list uses the overload that takes the configured maximum as its
                    // upper bound instead of reading a limit from the mailbox.
                    decimal[] voltageOffsetValues = GetVoltageSupportedValues(
                        voltageMailboxId: _info.OffsetMailboxId,
                        voltageFloorMailboxId: _info.OffsetFloorMailboxId,
                        minValue: _info.MinimumVoltageOffset,
                        maxValue: _info.MaximumVoltageOffset);

                    decimal boundedVoltageOffset = Math.Max(valMap[_info.OffsetControlId], voltageOffsetValues.First());

                    boundedVoltageOffset = Math.Min(boundedVoltageOffset, voltageOffsetValues.Last());

                    TuningControlData controlInfoVoltageOffset = new TuningControlData() {
                        Active = boundedVoltageOffset,
                        AtBoot = boundedVoltageOffset,
                        ControlId = _info.OffsetControlId,
                        Default = boundedVoltageOffset,
                        Settable = _settable,
                        SupportedValues = voltageOffsetValues
                    };
                    _controls.Add(key: controlInfoVoltageOffset.ControlId, value: controlInfoVoltageOffset);

                    // Mode is a two-state control that accepts only 0 and 1.
                    TuningControlData controlInfoMode = new TuningControlData() {
                        Active = valMap[_info.ModeControlId],
                        AtBoot = valMap[_info.ModeControlId],
                        ControlId = _info.ModeControlId,
                        Default = valMap[_info.ModeControlId],
                        Settable = _settable,
                        SupportedValues = new[] { 0M, 1M }
                    };
                    _controls.Add(key: controlInfoMode.ControlId, value: controlInfoMode);

                    Dictionary<uint, TuningControlData> additionalControls = CreateAdditionalControls();

                    // Dictionary.Add throws when a subclass key repeats one of the four base
                    // control ids, which ends in the catch below.
                    foreach (KeyValuePair<uint, TuningControlData> p in additionalControls) {
                        _controls.Add(key: p.Key, value: p.Value);
                    }
                } catch (Exception ex) {
                    Log.LogError(
                        "Failed to create V/F control set that includes {0}:",
                        _info.RatioControlId.ControlIdToString());
                    Log.LogError(ex.StackTrace);
                }
            } else {
                _controls = new Dictionary<uint, TuningControlData>();
            }
        }

        /// <summary>
        /// Reads the raw maximum-target field, steps it down by one raw unit and converts the
        /// result to volts. A raw 0 stays 0, and the zero guard keeps the checked subtraction from
        /// underflowing. A converted limit that is not above zero falls back to 2.0.
        /// </summary>
        private decimal GetMaxTargetVoltageLimit(uint maxTargetVoltageMailboxId) {
            MailboxFieldInfo mailboxInfoTargetMaxV = _ocmb.GetFieldInfo(targetFieldId: maxTargetVoltageMailboxId);
            uint overclockMaxTargetWriteValue = _ocmb.ReadMailboxValue(targetFieldId: maxTargetVoltageMailboxId);
            overclockMaxTargetWriteValue = overclockMaxTargetWriteValue <= 0 ? 0 : checked(overclockMaxTargetWriteValue - 1);
            decimal overclockMaxTargetVoltageLimit =
                mailboxInfoTargetMaxV.DataFormat.BytesToValue(bytes: overclockMaxTargetWriteValue);

            decimal defaultMaxVoltage = 2.0M;
            decimal maxVoltage = overclockMaxTargetVoltageLimit > decimal.Zero
                                     ? overclockMaxTargetVoltageLimit
                                     : defaultMaxVoltage;
            return maxVoltage;
        }

        /// <summary>
        /// Lower bound: the mailbox floor is used when floors apply and it is at least minValue;
        /// otherwise minValue is used. For example, a floor of 0.7 with a minValue of 0.5 uses the
        /// floor, while a minValue of 0.8 uses 0.8. The upper bound is read through
        /// GetMaxTargetVoltageLimit. Values are rounded to three decimals, and AddToWriteCache
        /// accepts only exact matches against them.
        /// </summary>
        private decimal[] GetVoltageSupportedValues(uint voltageMailboxId, uint voltageFloorMailboxId,
                                                    uint voltageTargetMaxMailboxId,
                                                    decimal minValue, decimal maxValue) {
            MailboxFieldInfo mailboxInfoVoltage = _ocmb.GetFieldInfo(targetFieldId: voltageMailboxId);
            uint actualFloor =
                _useUvpFloors
                           ? _ocmb.ReadMailboxValue(targetFieldId: voltageFloorMailboxId)
                           : 0;
            decimal actualMinV = mailboxInfoVoltage.DataFormat.BytesToValue(bytes: actualFloor);

            uint minValueBytes = actualFloor;

            // With floors off the raw floor is 0 and is always replaced. With floors on, a
            // configured minimum above the floor replaces it.
            if (!_useUvpFloors || (minValue > actualMinV)) {
                minValueBytes =
                    mailboxInfoVoltage.DataFormat.ValueToBytes(value: minValue);
            }

            maxValue = GetMaxTargetVoltageLimit(maxTargetVoltageMailboxId: voltageTargetMaxMailboxId);
            uint maxValueBytes = mailboxInfoVoltage.DataFormat.ValueToBytes(value: maxValue);

            decimal[] supportedValues =
                mailboxInfoVoltage.DataFormat.GetValueList(minBytes: minValueBytes, maxBytes: maxValueBytes)
                                  .Select(selector: x => Math.Round(d: x.Value, decimals: 3))
                                  .ToArray();

            return supportedValues;
        }

        /// <summary>
        /// Applies the same lower-bound rule as the overload above, but the upper bound is the
        /// caller's maxValue.
        /// </summary>
        private decimal[] GetVoltageSupportedValues(uint voltageMailboxId, uint voltageFloorMailboxId, decimal minValue,
                                                    decimal maxValue) {
            MailboxFieldInfo mailboxInfoVoltage = _ocmb.GetFieldInfo(targetFieldId: voltageMailboxId);
            uint actualFloor =
                _useUvpFloors
                           ? _ocmb.ReadMailboxValue(targetFieldId: voltageFloorMailboxId)
                           : 0;
            decimal actualMinV = mailboxInfoVoltage.DataFormat.BytesToValue(bytes: actualFloor);

            uint minValueBytes = actualFloor;

            if (!_useUvpFloors || (minValue > actualMinV)) {
                minValueBytes = mailboxInfoVoltage.DataFormat.ValueToBytes(value: minValue);
            }

            uint maxValueBytes = mailboxInfoVoltage.DataFormat.ValueToBytes(value: maxValue);
            decimal[] supportedValues = mailboxInfoVoltage.DataFormat.GetValueList(minBytes: minValueBytes, maxBytes: maxValueBytes)
                                                          .Select(selector: x => Math.Round(d: x.Value, decimals: 3))
                                                          .ToArray();

            return supportedValues;
        }

        /// <summary>
        /// Reads every mapped mailbox in one batched request, keys the results by control id, then
        /// lets the subclass add its own controls' values. Every call goes to the hardware; nothing
        /// is cached.
        /// </summary>
        public Dictionary<uint, decimal> GetActiveValuesMap() {
            Dictionary<uint, decimal> values = new Dictionary<uint, decimal>();

            List<MailboxReadRequest> mailboxReadRequests =
                _info.ControlIdToMailboxIdMap.Select(x => new MailboxReadRequest {
                                                                  Cores = ALL_CORE_LIST,
                                                                  FieldId = x.Value
                                                              })
                     .ToList();
            IList<FormattedMailboxReadOutput> mailboxValues = _ocmb.ReadFormattedMultiMailboxValues(
                requests: mailboxReadRequests);

            foreach (FormattedMailboxReadOutput mailboxValue in mailboxValues) {
                decimal value = mailboxValue.Value;

                // Ratio merge: mailbox 0 with alternative 42 gives 42; mailbox 40 with alternative
                // 0 keeps 40; 40 with 42 takes the smaller value, 40; both 0 stay 0.
                if (mailboxValue.FieldId == _info.RatioMailboxId) {
                    decimal altValue = AlternativeRatioReadMethod();

                    if ((value == decimal.Zero) && (altValue != decimal.Zero)) {
                        value = altValue;
                    } else if ((value != decimal.Zero) && (altValue == decimal.Zero)) {
                        // do nothing
                    } else {
                        value = Math.Min(val1: value, val2: altValue);
                    }
                }
                // When the override value is 0, report the override floor voltage instead.
                else if ((mailboxValue.FieldId == _info.OverrideMailboxId) && (value == decimal.Zero)) {
                    value = _ocmb.ReadFormattedMailboxValue(fieldId: _info.OverrideFloorMailboxId);
                }

                // A field id that is missing from MailboxIdToControlIdMap throws
                // KeyNotFoundException.
                values[_info.MailboxIdToControlIdMap[mailboxValue.FieldId]] = value;
            }

            GetActiveValuesMapForAdditionalControls(values: values);

            return values;
        }

        /// <summary>
        /// Performs a full live read to get one control's value. An id absent from the resulting
        /// map returns 0 instead of failing.
        /// </summary>
        public decimal GetTuningControlByID(uint controlID) {
            Dictionary<uint, decimal> values = GetActiveValuesMap();

            if (values.TryGetValue(key: controlID, value: out decimal theValue)) {
                return theValue;
            }

            return decimal.Zero;
        }

        /// <summary>
        /// With nothing staged it returns NoChange and sends nothing, even when a snapshot exists.
        /// Neither cache is cleared, so a later commit without a restore sends the same values
        /// again.
        /// </summary>
        private TuningResult CommitWriteCache() {
            TuningResult result = new TuningResult(code: TuningErrorCode.NoChange);

            if (_writeCache.Count > 0) {
                // Snapshot entries whose mailbox is not staged. For example, with a snapshot of
                // ratio, override, offset and mode and only override staged, the request holds the
                // staged override plus the snapshot ratio, offset and mode.
                IEnumerable<KeyValuePair<uint, uint>> readback =
                    _tentativeWriteCache.Where(x => !_writeCache.Any(y => x.Key == y.Key));

                IEnumerable<MailboxWriteValue> requests =
                    _writeCache.Concat(second: readback)
                               .Select(
                                selector: v => new MailboxWriteValue {
                                                     FieldId = v.Key,
                                                     WriteValue = v.Value,
                                                     Cores = ALL_CORE_LIST
                                                 });

                Dictionary<uint, uint> ocmbResults = _ocmb.WriteMultiMailboxValues(requests: requests.ToList());

                foreach (KeyValuePair<uint, uint> ocmbResult in ocmbResults) {
                    uint mboxId = ocmbResult.Key;
                    uint ctrlId = _info.MailboxIdToControlIdMap[mboxId];
                    // The returned status is cast to MailboxCompletionCode. A value above
                    // int.MaxValue throws from the checked cast.
                    TuningErrorCode resultCode = ((MailboxCompletionCode)checked((int)ocmbResult.Value)).ToTuningErrorCode(
                        isClient: _platformInfo.ProcessorConstants.IsClient);

                    // After a successful ratio mailbox write, the alternative ratio write runs
                    // with the same raw value. Its result is merged before the mailbox result.
                    if ((ocmbResult.Key == _info.RatioMailboxId) && resultCode.IsSuccess()) {
                        MailboxWriteValue request = requests.FirstOrDefault(
                            x => x.FieldId == _info.RatioMailboxId);

                        if (request != null) {
                            TuningErrorCode alternativeWriteResult = AlternativeRatioWriteMethod((decimal)request.WriteValue);
                            result = TuningResult.Merge(
                                control1: result,
                                control2: new TuningResult(
                                    controlId: ctrlId,
                                    code: alternativeWriteResult));
                        }
                    }

                    result = TuningResult.Merge(
                        control1: result,
                        control2: new TuningResult(
                            controlId: ctrlId,
                            code: resultCode));
                }
            }

            return result;
        }

        /// <summary>
        /// Checks a value against the control's rounded supported list and stages its raw encoding
        /// under the control's mailbox. This replaces any value staged earlier for that mailbox.
        /// Nothing reaches the hardware until commit.
        /// </summary>
        private TuningResult AddToWriteCache(uint controlId, decimal value) {
            // When the subclass hook returns true the value is not staged and NoChange is
            // reported.
            if (WriteCacheOverride(controlId: controlId, value: value)) {
                return new TuningResult(
                    controlId: controlId,
                    code: TuningErrorCode.NoChange);
            }

            if (_controls[controlId].SupportedValues.Contains(item: value)) {
                uint mailboxId = _info.ControlIdToMailboxIdMap[controlId];
                MailboxFieldInfo mailboxInfo = _ocmb.GetFieldInfo(targetFieldId: mailboxId);
                uint byteValue = mailboxInfo.DataFormat.ValueToBytes(value: value);

                _writeCache[mailboxId] = byteValue;

                return new TuningResult(
                    controlId: controlId,
                    code: TuningErrorCode.Success);
            }

            return new TuningResult(
                controlId: controlId,
                code: TuningErrorCode.UnsupportedValue);
        }

        /// <summary>
        /// Dispatches on control id: restore, commit, or staging for a known control. The expected
        /// order is restore, then one or more staged writes, then commit, so that the snapshot
        /// covers the mailboxes left untouched.
        /// </summary>
        public TuningResult Write(uint controlId, decimal value) {
            TuningResult result = new TuningResult(code: TuningErrorCode.Success);

            if (controlId == CONTROL_RESTORE_CACHE) {
                _writeCache.Clear();
                _tentativeWriteCache.Clear();
                Dictionary<uint, decimal> valueMap = GetActiveValuesMap();

                foreach (KeyValuePair<uint, decimal> control in valueMap) {
                    // Only controls with a mailbox mapping are captured; subclass values without
                    // one are skipped.
                    if (_info.ControlIdToMailboxIdMap.TryGetValue(key: control.Key, value: out uint mailboxId)) {
                        MailboxFieldInfo mailboxInfo = _ocmb.GetFieldInfo(targetFieldId: mailboxId);
                        uint byteValue = mailboxInfo.DataFormat.ValueToBytes(value: control.Value);
                        _tentativeWriteCache.Add(key: mailboxId, value: byteValue);
                    }
                }
            } else if (controlId == CONTROL_COMMIT_CACHE) {
                result = CommitWriteCache();
            } else if (_controls.ContainsKey(key: controlId)) {
                result = AddToWriteCache(controlId: controlId, value: value);
            }

            return result;
        }
    }
}
