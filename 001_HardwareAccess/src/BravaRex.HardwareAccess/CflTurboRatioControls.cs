/*
 * Presents processor turbo ratio limits and TVB ratio-offset and temperature settings as tuning
 * controls, built from platform info, IPF values, MSR reads and OC mailbox reads. Unity calls
 * Initialize, which builds the TVB field tables and then calls PopulateHardwareAccessInfo with
 * isInit true. That pass adds one max-turbo-ratio control per core, then one aggregate
 * processor-core-ratio control, then the TVB controls from TVBInitialize. Writes to turbo ratio
 * controls go to the MSRs at once. TVB writes are queued and sent in one batch when the commit
 * control id arrives, or dropped when the clear id arrives. GetActiveValuesMap reruns the same
 * read path with isInit false to refresh activeValues.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using BravaRex.HardwareServices.PlatformDetection;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    public class CflTurboRatioControls : TurboRatioControlsBase, IHardwareAccessDevice
    {
        /// <summary>
        /// Holds every control built during Initialize: per-core ratios, the aggregate ratio and
        /// the TVB controls. Write and CacheTVBWrite look controls up here, and Write updates
        /// Active in place after a write succeeds.
        /// </summary>
        private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
        /// <summary>
        /// Pending TVB mailbox writes, queued by CacheTVBWrite and sent or discarded as a batch by
        /// the commit and clear control ids in Write.
        /// </summary>
        private readonly List<MailboxWriteValue> tvbControlsWriteList = new List<MailboxWriteValue>();
        /// <summary>
        /// Maps a queued mailbox field id back to its control id, so CommitTvbWrite can report
        /// results by control. Two queued writes to the same field keep only the last control id.
        /// </summary>
        private readonly Dictionary<uint, uint> writeListIdsToControlIds = new Dictionary<uint, uint>();
        /// <summary>
        /// Filled only by AddTvbControl at init. CacheTVBWrite uses it to find the mailbox field
        /// for a TVB control.
        /// </summary>
        private readonly Dictionary<uint, uint> controlIdsToMailboxIds = new Dictionary<uint, uint>();

        /// <summary>
        /// Every TVB control uses an 8-bit field, and 2^8-1 = 255 is larger than both maxima.
        /// GenerateSupportedValueList therefore yields 0..100 for temperatures and 0..20 for ratio
        /// offsets.
        /// </summary>
        private static uint tvbMinTemperature = 0; // tjmax min len = 1+log2(100) = 8bits
        private static uint tvbMaxTemperature = 100; // tjmax max value is set to 100
        private static uint tvbMinRatioOffset = 0; // tvbRatioOffset min len = 1+log2(20) = 5 bits
        private static uint tvbMaxRatioOffset = 20; // tvbRatioOffset is set to 20

        /// <summary>
        /// Only recomputed when the processor supports P-core bucketing. It is then true for the
        /// Linear bucketing style, and it is passed to the base-class bucketed MSR read and write
        /// helpers.
        /// </summary>
        private bool oneCorePerBucket = true;
        private bool _supportsBucketing = false;
        /// <summary>
        /// Control id to current value. Both init and refresh fill it with Add, which throws on a
        /// duplicate key, so it must be emptied before each refresh, as GetActiveValuesMap does.
        /// </summary>
        private readonly Dictionary<uint, decimal> activeValues = new Dictionary<uint, decimal>();

        /// <summary>
        /// TVB field sets repeated per turbo ratio bucket: each ControlIds and MailboxIds table is
        /// indexed by bucket number in TVBInitialize.
        /// </summary>
        private readonly List<TvbControlSet> _activeCoreTvbControls = new List<TvbControlSet>();
        /// <summary>
        /// TVB field sets for P-cores. Mailbox ids are indexed by tile and control ids by the
        /// core's architecture-relative index.
        /// </summary>
        private readonly List<TvbControlSet> _perCoreTvbControls = new List<TvbControlSet>();
        /// <summary>
        /// E-core sets share the P-core mailbox field tables but have their own control ids, so
        /// P-cores and E-cores on the same tile read the same mailbox field.
        /// </summary>
        private readonly List<TvbControlSet> _perECoreTvbControls = new List<TvbControlSet>();

        public CflTurboRatioControls(
            IOcMailboxAccess mailboxAccess,
            IPlatformInformation platformInfo,
            HardwareServices.IIpfService ipfService)
            : base(mailboxAccess, platformInfo, ipfService)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            Contract.Assert(ipfService != null, "ipfService must not be null");
        }

        public bool SuppliesDefaultValue => false;

        public bool IsRealTimeDevice => true;

        public bool PromiscuousListener => false;

        public IEnumerable<TuningControlData> TuningControls => tuningControls;

        /// <summary>
        /// Unity calls this after construction. Nothing is built unless the platform reports a
        /// client processor, so on other platforms TuningControls stays empty and every write
        /// returns InvalidLocationError.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            supported = _platformInfo.ProcessorConstants.IsClient;
            if (supported)
            {

                _activeCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.TVBRatioOffset,
                        MailboxIds = MailboxFieldId.TVBRatioOffset,
                        FieldWidth = 8,
                        MaxValue = tvbMaxRatioOffset,
                        MinValue = tvbMinRatioOffset});

                _activeCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.TVBRatioOffset2,
                        MailboxIds = MailboxFieldId.TVBRatioOffset2,
                        FieldWidth = 8,
                        MaxValue = tvbMaxRatioOffset,
                        MinValue = tvbMinRatioOffset});

                _activeCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.TVBTemperature,
                        MailboxIds = MailboxFieldId.TVBTemperature,
                        FieldWidth = 8,
                        MaxValue = tvbMaxTemperature,
                        MinValue = tvbMinTemperature});

                _activeCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.TVBTemperature2,
                        MailboxIds = MailboxFieldId.TVBTemperature2,
                        FieldWidth = 8,
                        MaxValue = tvbMaxTemperature,
                        MinValue = tvbMinTemperature});

                _perCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorCoreTVBRatioOffset,
                        MailboxIds = MailboxFieldId.PerCCPTVBRatioOffset,
                        FieldWidth = 8,
                        MaxValue = tvbMaxRatioOffset,
                        MinValue = tvbMinRatioOffset});

                _perCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorCoreTVBRatioOffset2,
                        MailboxIds = MailboxFieldId.PerCCPTVBRatioOffset2,
                        FieldWidth = 8,
                        MaxValue = tvbMaxRatioOffset,
                        MinValue = tvbMinRatioOffset});

                _perCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorCoreTVBTemperature,
                        MailboxIds = MailboxFieldId.PerCCPTVBTemperature,
                        FieldWidth = 8,
                        MaxValue = tvbMaxTemperature,
                        MinValue = tvbMinTemperature});

                _perCoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorCoreTVBTemperature2,
                        MailboxIds = MailboxFieldId.PerCCPTVBTemperature2,
                        FieldWidth = 8,
                        MaxValue = tvbMaxTemperature,
                        MinValue = tvbMinTemperature});

                _perECoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorECoreTVBRatioOffset,
                        MailboxIds = MailboxFieldId.PerCCPTVBRatioOffset,
                        FieldWidth = 8,
                        MaxValue = tvbMaxRatioOffset,
                        MinValue = tvbMinRatioOffset});

                _perECoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorECoreTVBRatioOffset2,
                        MailboxIds = MailboxFieldId.PerCCPTVBRatioOffset2,
                        FieldWidth = 8,
                        MaxValue = tvbMaxRatioOffset,
                        MinValue = tvbMinRatioOffset});

                _perECoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorECoreTVBTemperature,
                        MailboxIds = MailboxFieldId.PerCCPTVBTemperature,
                        FieldWidth = 8,
                        MaxValue = tvbMaxTemperature,
                        MinValue = tvbMinTemperature});

                _perECoreTvbControls.Add(
                    new TvbControlSet {
                        ControlIds = ControlIdHelper.ProcessorECoreTVBTemperature2,
                        MailboxIds = MailboxFieldId.PerCCPTVBTemperature2,
                        FieldWidth = 8,
                        MaxValue = tvbMaxTemperature,
                        MinValue = tvbMinTemperature});

                Log.LogImportant("Initializing {0}-Based Turbo Ratio Limit Controls", _platformInfo.ProcessorFamily);
                // Must run after the four TVB tables are filled, because TVBInitialize, called at
                // the end of this pass, iterates them.
                PopulateHardwareAccessInfo(isInit: true);
                Log.LogImportant("{0}-Based Turbo Ratio Limit Controls Initialized", _platformInfo.ProcessorFamily);
            }
        }

        /// <summary>
        /// Shared by init and refresh. With isInit true it adds TuningControlData entries and the
        /// base-class aggregate fields. With isInit false it only recomputes active values into
        /// activeValues and the aggregate active ratio.
        /// </summary>
        private void PopulateHardwareAccessInfo(bool isInit)
        {
            // Read current OC lock status
            bool OcLockStatus = (_ipfService.GetUintValue("Platform.SOC.Overclocking.Info.OverclockingLockEnabled", true) != 0);

            // Check if Turbo is enabled and set boolean
            bool turboIsEnabled = _platformInfo.TurboIsEnabled;
            // Ratios count as locked when overclocking is locked or the platform reports that
            // ratio limits are not programmable. WriteMsrValue then writes nothing.
            msrTurboRatioLock = OcLockStatus || !_ipfService.GetBoolValue("Platform.SOC.Info.ProgrammableRatioLimit", true);

            _supportsBucketing = _platformInfo.ProcessorConstants.SupportsPCoreBucketing;
            if (_supportsBucketing)
            {
                // Recomputed on every pass, so a refresh uses the same bucketing mode that
                // MsrReadValues and WriteMsrValue use.
                oneCorePerBucket = _platformInfo.ProcessorConstants.PCoreBucketingStyle == BucketingStyle.Linear;
            }
            Dictionary<uint, ulong> msrPerCoreRatios = MsrReadValues();
            uint mailboxValue = 0;
            uint maxNonTurboRatio = _ipfService.GetUintValue("Platform.SOC.Info.MaxNonTurboRatio", true);
            uint maxEfficiencyRatio = _ipfService.GetUintValue("Platform.SOC.Info.MaxEfficiencyRatio", true);
            // mailboxValue comes back as zero from ReadMailboxValues, and ocmbSupported reflects
            // only whether the probe read returned nonzero.
            bool ocmbSupported = ReadMailboxValues(out mailboxValue);
            List<uint> fusedMaxMbValues = GetFusedMailboxLimits();
            // A core's control is settable only on an unlocked part with turbo enabled and no
            // ratio or OC lock. A later zero bins count can still clear this flag.
            bool controlIsSettable = _platformInfo.IsUnlockedPart && turboIsEnabled && !msrTurboRatioLock && !OcLockStatus;
            // Cores are numbered from 1 up to the number of entries read. If MsrReadValues returns
            // nothing, for example when unsupported, no per-core controls are made, though the
            // aggregate and TVB controls still are.
            for (uint core = 1; core <= msrPerCoreRatios.Count; ++core)
            {
                ulong value = mailboxValue;
                if (msrPerCoreRatios.TryGetValue(core, out value) && ocmbSupported && mailboxValue != 0)
                {
                    msrPerCoreRatios[core] = Math.Min(value, mailboxValue);
                }

                // Zero-based index into the per-core control id table and, divided by four, into
                // the fused limit list.
                int id = (int) core - 1;
                uint controlId = ControlIdHelper.CoreMaxTurboRatio[id];
                // The bins count is re-read on every core and decides how the ceiling maxMbValue
                // is found.
                int overclockingBinsSupported = _ipfService.GetIntValue("Platform.SOC.Overclocking.Info.OverclockingBinsSupported", true);
                uint maxMbValue;
                switch (overclockingBinsSupported)
                {
                    // With zero bins, settable is cleared for this core and for every later core,
                    // and also for the TVB controls that take the flag after the loop.
                    case 0:
                        controlIsSettable = false;
                        maxMbValue = _mailboxAccess.ReadMailboxValue(MailboxFieldId.ProcessorMaxRatio, true);
                        break;
                    case 1:
                    case 2:
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                        // Each fused mailbox value covers a group of four cores: core 6 has id 5
                        // and uses entry 1. The ceiling is the fused max plus the bins count, so a
                        // fused max of 50 with 3 bins gives 53.
                        maxMbValue = (GetFusedMaxMailboxValue(controlId, fusedMaxMbValues[id / 4]) + (uint) overclockingBinsSupported);
                        break;
                    case 7:
                        maxMbValue = _mailboxAccess.ReadMailboxValue(MailboxFieldId.ProcessorMaxRatio, true);
                        break;
                    default:
                        maxMbValue = _mailboxAccess.ReadMailboxValue(MailboxFieldId.ProcessorMaxRatio, true);
                        break;
                }

                // If the core has no entry, TryGetValue resets active to zero, so the initial
                // assignment never survives a miss.
                ulong active = mailboxValue;
                msrPerCoreRatios.TryGetValue(core, out active);

                if (isInit)
                {
                    ulong defaultValue = active;
                    uint maxValue = maxMbValue;
                    // From RaptorLake on, the floor is the max non-turbo ratio. Earlier families
                    // take the lower of non-turbo and efficiency ratios, so 40 and 8 give 8.
                    uint minValue = _platformInfo.ProcessorFamily >= IntelProcessorFamily.RaptorLake
                        ? maxNonTurboRatio
                        : Math.Min(maxNonTurboRatio, maxEfficiencyRatio);
                    // When ratios are locked, the range shrinks to the current per-core value as
                    // ceiling and the efficiency ratio as floor. The checked cast throws
                    // OverflowException for values above uint.MaxValue.
                    if (msrTurboRatioLock)
                    {
                        maxValue = Math.Min(maxValue, checked((uint)value));
                        minValue = maxEfficiencyRatio;
                    }

                    // These fold every core into the base-class aggregate: default, boot, active
                    // and max take the lowest core value, and min takes the highest. The aggregate
                    // range is therefore what all cores share. For example, ceilings 53 and 51
                    // with floors 8 and 10 give 10..51.
                    processorRatioDefault = Math.Min(processorRatioDefault, defaultValue);
                    processorRatioAtBoot = Math.Min(processorRatioAtBoot, active);
                    processorRatioActive = Math.Min(processorRatioActive, active);
                    processorRatioMaxValue = Math.Min(processorRatioMaxValue, maxValue);
                    processorRatioMinValue = Math.Max(processorRatioMinValue, minValue);

                    // Only ever sets the aggregate settable flag to true, so one settable core is
                    // enough.
                    if (controlIsSettable)
                    {
                        processorRatioSettable = controlIsSettable;
                    }

                    tuningControls.Add(
                        new TuningControlData
                        {
                            ControlId = controlId,
                            Active = active,
                            Default = defaultValue,
                            AtBoot = active,
                            Settable = controlIsSettable,
                            SupportedValues =
                                GenerateSupportedValueList(8, maxValue, minValue)
                        });
                }
                else
                {
                    // On refresh the first core resets the aggregate active value and later cores
                    // lower it, so ratios 47, 45 and 45 give 45.
                    processorRatioActive = core == 1 ? active : Math.Min(processorRatioActive, active);
                    activeValues.Add(controlId, active);
                }
            }

            // The aggregate control is added only after the loop, so it sees the min and max over
            // all cores.
            if (isInit)
            {
                ProcessorCoreRatioIntialize();
            }
            else
            {
                activeValues.Add(TuningControlDataContainers.ProcessorCoreRatio.ControlId, processorRatioActive);
            }

            // TVB controls take the settable flag as it stands after the last core.
            TVBInitialize(isInit, controlIsSettable);
        }

        /// <summary>
        /// The bucket tables are read for every bucket index below MaxTurboRatioBuckets, so each
        /// ControlIds and MailboxIds table must have at least that many entries. Every value is
        /// read from the mailbox and recorded in activeValues on both init and refresh. Controls
        /// are added only on init.
        /// </summary>
        private void TVBInitialize(bool isInit, bool settable)
        {
            for (var i = 0; i < _platformInfo.ProcessorConstants.MaxTurboRatioBuckets; ++i)
            {
                foreach (TvbControlSet activeCoreTvbControl in _activeCoreTvbControls)
                {
                    var mailboxId = activeCoreTvbControl.MailboxIds[i];
                    var controlId = activeCoreTvbControl.ControlIds[i];
                    var activeValue = _mailboxAccess.ReadMailboxValue(mailboxId, true);
                    if (isInit)
                    {
                        AddTvbControl(controlId,
                                      mailboxId,
                                      activeValue,
                                      activeCoreTvbControl.FieldWidth,
                                      activeCoreTvbControl.MinValue,
                                      activeCoreTvbControl.MaxValue,
                                      settable);
                    }

                    activeValues.Add(controlId, activeValue);
                }
            }

            // With interstitial cores disabled, no per-core or per-E-core TVB controls or active
            // values are produced, only the bucket ones.
            if (_platformInfo.Cores.AreInterstitialCoresDisabled) return;

            foreach (CoreInformation pCore in _platformInfo.Cores.PhysicalCores.Where(x => x.Arch == CoreArchitecture.Core))
            {
                foreach (TvbControlSet perCoreTvbControl in _perCoreTvbControls)
                {
                    // Each core reads the field for its tile, so cores on one tile read the same
                    // mailbox value but report it under their own control ids.
                    var mailboxId = perCoreTvbControl.MailboxIds[pCore.Tile];
                    var controlId = perCoreTvbControl.ControlIds[pCore.ArchPhysicalCoreIndex];
                    var activeValue = _mailboxAccess.ReadMailboxValue(mailboxId, true);
                    if (isInit)
                    {
                        AddTvbControl(controlId,
                                      mailboxId,
                                      activeValue,
                                      perCoreTvbControl.FieldWidth,
                                      perCoreTvbControl.MinValue,
                                      perCoreTvbControl.MaxValue,
                                      settable);
                    }

                    activeValues.Add(controlId, activeValue);
                }
            }

            foreach (CoreInformation pCore in _platformInfo.Cores.PhysicalCores.Where(x => x.Arch == CoreArchitecture.Atom))
            {
                foreach (TvbControlSet perCoreTvbControl in _perECoreTvbControls)
                {
                    var mailboxId = perCoreTvbControl.MailboxIds[pCore.Tile];
                    var controlId = perCoreTvbControl.ControlIds[pCore.ArchPhysicalCoreIndex];
                    var activeValue = _mailboxAccess.ReadMailboxValue(mailboxId, true);
                    if (isInit)
                    {
                        AddTvbControl(controlId,
                                      mailboxId,
                                      activeValue,
                                      perCoreTvbControl.FieldWidth,
                                      perCoreTvbControl.MinValue,
                                      perCoreTvbControl.MaxValue,
                                      settable);
                    }

                    activeValues.Add(controlId, activeValue);
                }
            }
        }

        /// <summary>
        /// Every TVB control reports its read value as active, default and boot, and records which
        /// mailbox field CacheTVBWrite must target for it.
        /// </summary>
        private void AddTvbControl(uint controlId,
                                   uint mailboxId,
                                   uint activeValue,
                                   ushort fieldWidth,
                                   uint minValue,
                                   uint maxVal,
                                   bool settable)
        {
            tuningControls.Add(
                new TuningControlData
                {
                    ControlId = controlId,
                    Active = activeValue,
                    Default = activeValue,
                    AtBoot = activeValue,
                    Settable = settable,
                    SupportedValues =
                        GenerateSupportedValueList(fieldWidth, maxVal, minValue)
                });

            // Dictionary.Add throws if a control id repeats, so each control id may appear only
            // once across the bucket and per-core tables.
            controlIdsToMailboxIds.Add(controlId, mailboxId);
        }

        /// <summary>
        /// Sends every queued TVB write in one mailbox call and converts each field's completion
        /// code into a per-control error. With nothing queued it returns Success without touching
        /// hardware.
        /// </summary>
        public TuningResult CommitTvbWrite()
        {
            var returnResult = new TuningResult(TuningErrorCode.Success);
            if (tvbControlsWriteList.Count() != 0)
            {
                var result = _mailboxAccess.WriteMultiMailboxValues(tvbControlsWriteList);
                // Each key in the result must be a field id queued by CacheTVBWrite, because the
                // reverse lookup throws KeyNotFoundException otherwise.
                var errorResult = result.ToDictionary(
                                          x => writeListIdsToControlIds[x.Key],
                                          x => ((MailboxCompletionCode)x.Value).ToTuningErrorCode(
                                              _platformInfo.ProcessorConstants.IsClient));
                returnResult = new TuningResult(errorResult);
                // The queue and the reverse map are cleared together only after a non-empty
                // commit, so they always describe the same batch.
                tvbControlsWriteList.Clear();
                writeListIdsToControlIds.Clear();
            }

            return returnResult;
        }

        /// <summary>
        /// Queues one TVB write without touching hardware. The control must exist, be settable and
        /// list the exact value, so 21 for a ratio offset limited to 0..20 returns
        /// InvalidValueError.
        /// </summary>
        public TuningResult CacheTVBWrite(uint controlId, decimal value)
        {
            TuningControlData tvbControl = tuningControls.FirstOrDefault(v => v.ControlId == controlId);
            if (tvbControl == null || !tvbControl.Settable || !tvbControl.SupportedValues.Contains(value))
            {
                Log.LogWarning(
                    "CflTurboRatioControls -> TVB write failed: control {0} does not exist, is not settable or does not contain the value {1}",
                    ControlIdHelper.ControlIdToString(controlId), value);
                return new TuningResult(controlId, TuningErrorCode.InvalidValueError);
            }

            var mailboxId = controlIdsToMailboxIds[controlId];
            // Supported values are whole numbers, so the uint cast loses nothing. The empty Cores
            // list is passed as is with every queued write.
            tvbControlsWriteList.Add(new MailboxWriteValue {
                FieldId = mailboxId,
                WriteValue = (uint)value,
                Cores = new List<int> { }
            });
            writeListIdsToControlIds[mailboxId] = controlId;
            return new TuningResult(TuningErrorCode.Success);
        }

        /// <summary>
        /// Adds the aggregate control from the min and max folded over the per-core loop, so it
        /// must run after that loop on init.
        /// </summary>
        public void ProcessorCoreRatioIntialize()
        {
            tuningControls.Add(
                new TuningControlData()
                {
                    ControlId = TuningControlDataContainers.ProcessorCoreRatio.ControlId,
                    Active = processorRatioActive,
                    Default = processorRatioDefault,
                    AtBoot = processorRatioAtBoot,
                    Settable = processorRatioSettable,
                    SupportedValues =
                    GenerateSupportedValueList(8, processorRatioMaxValue, processorRatioMinValue)
                });
        }

        /// <summary>
        /// Dispatch order matters: the clear and commit control ids and TVB controls are checked
        /// first, then turbo ratio controls. An id matching none of them returns
        /// InvalidLocationError.
        /// </summary>
        public TuningResult Write(uint controlId, decimal value)
        {
            var result = new TuningResult(TuningErrorCode.InvalidLocationError);

            // write to TVB limit controls
            if (supported)
            {
                // Discards the pending TVB batch and returns the InvalidLocationError result
                // created above.
                if (controlId == 3758096386u)
                {
                    tvbControlsWriteList.Clear();
                    writeListIdsToControlIds.Clear();
                    return result;
                }

                if (controlId == 3758096388u)
                {
                    return CommitTvbWrite();
                }

                if (ControlIdHelper.IsTvbControl(controlId))
                {
                    // TVB values are only queued here. They reach hardware when the commit control
                    // id is written.
                    return CacheTVBWrite(controlId, value);

                }
            }

            // Write to Turbo Ratio Limit Control (below)
            if (supported && ControlIdHelper.IsTurboRatioControl(controlId))
            {
                TuningControlData tuningControl =
                    tuningControls.FirstOrDefault(v => v.ControlId == controlId);

                if (tuningControl == null || !tuningControl.Settable)
                {
                    Log.LogWarning(
                        "CflTurboRatioControls -> Write operation failed: control {0} does not exist, or is not settable",
                        ControlIdHelper.ControlIdToString(controlId));
                    return new TuningResult(controlId, TuningErrorCode.InvalidLocationError);
                }

                Contract.Assert(tuningControl.SupportedValues != null,
                                "SupportedValues collection must not be null");

                if (!tuningControl.SupportedValues.Contains(value))
                {
                    Log.LogError(
                        "CflTurboRatioControls -> Write operation failure: Control {0} does not contain the requested value {1}",
                        ControlIdHelper.ControlIdToString(controlId), value);
                    return new TuningResult(controlId, TuningErrorCode.InvalidValueError);
                }

                try
                {
                    /**
                     * Write to MSR
                     *
                     * Turbo Ratio Limits set the ceiling on core ratios
                     *
                     */
                    WriteMsrValue(controlId, (ulong)value);


                    // Write performance msr to commit change
                    SetPerformanceMSRs(0xFF);


                    // Active changes only after both MSR writes return without throwing, and any
                    // exception becomes UnspecifiedError with Active unchanged.
                    tuningControl.Active = value;
                    result = new TuningResult(controlId, TuningErrorCode.Success);
                }
                catch (Exception exception)
                {
                    Log.LogError(exception + "CflTurboRatioControls -> Failed during Write Operation");
                    result = new TuningResult(controlId, TuningErrorCode.UnspecifiedError);
                }
            }

            return result;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            return decimal.Zero;
        }

        /// <summary>
        /// Yields every integer from minValue up to the lower of maxValue and the largest value the
        /// field width can hold. Width 8 with max 300 and min 8 gives 8..255. If minValue is above
        /// that ceiling the list is empty, so every write to the control is rejected.
        /// </summary>
        private static IEnumerable<decimal> GenerateSupportedValueList(
            ushort bitFieldWidth, uint maxValue, uint minValue)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            var supportedValues = new List<decimal>();
            double maxRange = Math.Pow(2, bitFieldWidth) - 1;
            maxRange = (maxRange < maxValue) ? maxRange : maxValue;
            for (uint i = minValue; i <= maxRange; ++i)
            {
                supportedValues.Add(i);
            }

            return supportedValues;
        }

        /// <summary>
        /// Reports OC mailbox support when the probe field reads nonzero. A read failure is logged
        /// and treated as unsupported. The out value is always set to zero.
        /// </summary>
        private bool ReadMailboxValues(out uint mailboxValue)
        {
            mailboxValue = 0;
            bool OcMbSupported = false;
            try
            {
                OcMbSupported = _mailboxAccess.ReadMailboxValue(19u, true) != 0;
            }
            catch (Exception ex)
            {
                Log.LogError(ex + "Failed to read the Turbo Ratio Limit value from OC Mailbox");
            }
            return OcMbSupported;
        }

        /// <summary>
        /// Returns per-core ratios keyed from 1, or an empty map when unsupported. With bucketing
        /// the base-class reader is used. Otherwise one packed value is split into a byte per
        /// P-core, lowest byte first, so 0x2D2D2F gives core 1 = 47 and cores 2 and 3 = 45.
        /// </summary>
        private Dictionary<uint, ulong> MsrReadValues()
        {
            var msrValues = new Dictionary<uint, ulong>();
            if (supported)
            {
                if (_supportsBucketing)
                {
                    msrValues = ReadTurboRatioValues(oneCorePerBucket, false);
                }
                else
                {
                    // Read turbo ratio msrs
                    // If fewer than max cores, then some values can be less than maximum
                    // so we do them individually
                    uint coreIndex = 1;
                    ulong tr = _ipfService.GetUlongValue("Platform.SOC.Overclocking.Performance.TurboRatio", true);
                    while (coreIndex <= _platformInfo.NumPhysicalPCores)
                    {
                        msrValues.Add(coreIndex, tr & 0xFF);
                        tr >>= 8;
                        ++coreIndex;
                    }
                }
            }

            return msrValues;
        }

        /// <summary>
        /// Writes nothing and raises nothing when unsupported or when ratios are locked. Otherwise
        /// it picks the bucketed or single-MSR base-class writer to match how MsrReadValues read
        /// the ratios.
        /// </summary>
        private void WriteMsrValue(uint controlId, ulong value)
        {
            if (supported && !msrTurboRatioLock)
            {
                if (_supportsBucketing)
                {
                    WriteBucketedTurboRatioMsrs(controlId, value, oneCorePerBucket, false, false);
                }
                else
                {
                    WriteTurboRatioMsr(controlId, value);
                }
            }
        }

        /// <summary>
        /// Reads the processor max ratio from the mailbox on every call and hands it with the fused
        /// data to the base-class helper to get the core's fused ceiling.
        /// </summary>
        private uint GetFusedMaxMailboxValue(uint controlId, uint mailboxData)
        {
            uint ocMailboxValue = _mailboxAccess.ReadMailboxValue(MailboxFieldId.ProcessorMaxRatio, true);
            return GetFusedMaxMailboxValueOrDefault(controlId, mailboxData, ocMailboxValue);
        }

        /// <summary>
        /// Refreshes only when supported and turbo is enabled. Otherwise it returns the map as last
        /// filled. The same dictionary instance is returned each time, so a caller's reference
        /// changes on the next refresh.
        /// </summary>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            if (supported && _platformInfo.TurboIsEnabled)
            {
                if (activeValues.Count > 0)
                {
                    activeValues.Clear();
                }

                PopulateHardwareAccessInfo(isInit: false);
            }
            return activeValues;
        }
    }
}
