using BravaRex.Common;
using BravaRex.HardwareAccess;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;
using System.Linq;
using Constants = IntelOverclockingSDK.Common.Constants;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Class that represents the additional Per Core Controls necessary
    /// to populate the Per Core Ratio Limit Controls, the Per Core
    /// Voltage Override Controls, the Per Core Voltage Offsets Controls,
    /// and the Per Core Voltage Target Controls.
    /// </summary>
    public class PerCoreRatioControls : IHardwareAccessDevice
    {
        /// <summary>
        /// This pairs the control IDs of one control type with an architecture and the write
        /// delegate. The constructor uses it to bind each ID to a core.
        /// </summary>
        private class ControlIdList
        {
            public List<uint> ControlIds;
            public CoreArchitecture Arch;
            public Func<MailboxTuningControl, Decimal, CoreInformation, List<MailboxWriteValue>, UInt32> WriteAction;

            public ControlIdList(IEnumerable<uint> controlIds, CoreArchitecture arch, 
                Func<MailboxTuningControl, Decimal, CoreInformation, List<MailboxWriteValue>, UInt32> writeAction)
            {
                this.ControlIds = controlIds.ToList();
                this.Arch = arch;
                this.WriteAction = writeAction;
            }
        }
        /// <summary>
        /// This holds the core and delegate used both by Write and when queuing linked controls.
        /// </summary>
        private class ControlIdWriteAction
        {
            public CoreInformation Core;
            public Func<MailboxTuningControl, Decimal, CoreInformation, List<MailboxWriteValue>, UInt32> WriteAction;
        }

        #region Mailbox Value Mapping

        /// <summary>
        /// Represents the mapping between a displayed value and its mailbox write value.
        /// </summary>
        internal class MailboxValueMapping
        {
            /// <summary>
            /// The write functions look up entries by exact decimal equality on this value.
            /// </summary>
            public Decimal DisplayValue { get; set; }
            public uint WriteValue { get; set; }
            /// <summary>
            /// Raw mailbox values that resolve to this entry. It is empty for the inserted zero and
            /// undefined entries.
            /// </summary>
            public IEnumerable<UInt32> MappedValues { get; set; }
        }
        #endregion // Mailbox Value Mapping

        #region Mailbox Tuning Control

        /// <summary>
        /// Represents a Mailbox Tuning Control object.
        /// </summary>
        internal class MailboxTuningControl
        {
            /// <summary>
            /// The ID of the tuning control.
            /// </summary>
            public UInt32 ControlId { get; set; }

            /// <summary>
            /// Indicates whether the tuning control is read only.
            /// </summary>
            public Boolean ReadOnly { get; set; }

            /// <summary>
            /// Indicates whether only changing the control requires a reboot.
            /// </summary>
            public Boolean RebootRequired { get; set; }

            /// <summary>
            /// The active value of the tuning control.
            /// </summary>
            public Decimal ActiveValue { get; set; }

            /// <summary>
            /// Stores a mapped out list of the available values
            /// from a BitField or an Enum format.
            /// </summary>
            public IEnumerable<MailboxValueMapping> ValueMapping { get; set; }

            /// <summary>
            /// Only performance-core ratio controls can have this set.
            /// </summary>
            public Boolean IsFavoredCore { get; set; }
        }

        #endregion // Mailbox Tuning Control

        /// <summary>
        /// Reset and apply are handled by Write directly and never appear in tuningControls.
        /// </summary>
        private const uint AdvancedPerformanceIntentResetControlId = 0xE0000002;
        private const uint AdvancedPerformanceIntentApplyControlId = 0xE0000004;
        private const uint ProcessorVoltageOverrideControlId = 2;
        private const uint ProcessorVoltageOffsetControlId = 34;

        /// <summary>
        /// These are mailbox field IDs, separate from the control IDs above.
        /// </summary>
        private const uint CoreVoltageOverrideFieldId = 1;
        private const uint CoreVoltageOffsetFieldId = 3;
        private const uint CoreRatioLimitFieldId = 18;
        private const uint VfCurveControlFieldId = 183;

        /// <summary>
        /// _writeList holds explicitly written values and _tentativeWriteList the current values of
        /// linked controls. Both are emptied by reset and apply.
        /// </summary>
        private List<MailboxWriteValue> _writeList = new List<MailboxWriteValue>();
        private List<MailboxWriteValue> _tentativeWriteList = new List<MailboxWriteValue>();
        private List<MailboxTuningControl> tuningControls = new List<MailboxTuningControl>();
        private List<MailboxReadRequest> _readRequests = new List<MailboxReadRequest>();
        private UInt32 completionCode = 0;
        private Dictionary<uint, decimal> activeValues = new Dictionary<UInt32, Decimal>();
        /// <summary>
        /// This caps how many performance cores are flagged favored at
        /// ProcessorConstants.FavoredCores.
        /// </summary>
        private int favoredCoreCount = 0;
        private IPlatformInformation platformInfo;
        private IOcMailboxAccess mailboxAccess;
        private IIpfService _ipfService;
        private bool supported;
        private bool msrTurboRatioLock;
        private bool settable;
        private bool _usingOcmbFloorValues = false;

        private Dictionary<uint, ControlIdWriteAction> _controlIdToWriteActionMapping;
        /// <summary>
        /// This is filled as writes are queued and never pruned. WritePerCoreValues needs an entry
        /// for every FieldId it gets back.
        /// </summary>
        private Dictionary<UInt32, UInt32> _mailboxIdToControlId = new Dictionary<uint, uint>();


        // Ice lake will need to have a way to fill these with actual values
        // since it isn't populated in the MSR
        private List<UInt32> _granularRatioIndexes = new List<UInt32>();
        private List<UInt32> _activeIntegerRatioValues = new List<UInt32>();
        private List<UInt32> _activeRatioGranularityBinsValues = new List<UInt32>();

        private List<List<uint>> __linkedControlIds = null;

        #region Public Constructor

        /// <summary>
        /// Instantiates a new instance of a <see cref="PerCoreRatioControls"/> object.
        /// </summary>
        public PerCoreRatioControls(IOcMailboxAccess mailboxAccess, IPlatformInformation platformInfo, IIpfService ipfService)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            Contract.Assert(ipfService != null, "ipfService must not be null");

            this.platformInfo = platformInfo;
            this.mailboxAccess = mailboxAccess;
            _ipfService = ipfService;

            List<ControlIdList> controlIdLists = new List<ControlIdList>()
            {
                new ControlIdList(ControlIdHelper.ProcessorCoreRatioLimit, CoreArchitecture.PerformanceCore, AddPerCoreRatioToWriteList),
                new ControlIdList(ControlIdHelper.ProcessorCoreVoltageOverride, CoreArchitecture.PerformanceCore, AddPerCoreVoltageTargetToWriteList),
                new ControlIdList(ControlIdHelper.ProcessorCoreVoltageOffset, CoreArchitecture.PerformanceCore, AddPerCoreVoltageOffsetToWriteList),
                new ControlIdList(ControlIdHelper.ProcessorCoreVoltageMode, CoreArchitecture.PerformanceCore, AddPerCoreVoltageModeToWriteList),
                new ControlIdList(ControlIdHelper.EfficientCoreRatioLimits, CoreArchitecture.EfficiencyCore, AddPerCoreRatioToWriteList),
                new ControlIdList(ControlIdHelper.EfficientCoreVoltageOverrides, CoreArchitecture.EfficiencyCore, AddPerCoreVoltageTargetToWriteList),
                new ControlIdList(ControlIdHelper.EfficientCoreVoltageOffsets, CoreArchitecture.EfficiencyCore, AddPerCoreVoltageOffsetToWriteList),
                new ControlIdList(ControlIdHelper.EfficientCoreVoltageModes, CoreArchitecture.EfficiencyCore, AddPerCoreVoltageModeToWriteList),
            };

            _controlIdToWriteActionMapping = new Dictionary<uint, ControlIdWriteAction>();
            // The i-th core of an architecture gets the i-th control ID of each list. Each list
            // must have at least as many IDs as there are cores of that architecture, or ElementAt
            // throws.
            foreach (ControlIdList controlList in controlIdLists)
            {
                var coresOfArch = platformInfo.Cores.PhysicalCores.Where(x => x.Arch == controlList.Arch).ToList();
                for (int i = 0; i < coresOfArch.Count(); i++)
                {
                    var id = controlList.ControlIds.ElementAt(i);
                    var core = coresOfArch.ElementAt(i);
                    _controlIdToWriteActionMapping[id] = new ControlIdWriteAction()
                    {
                        Core = core,
                        WriteAction = controlList.WriteAction
                    };
                }
            }
        }
        #endregion // Public Constructor

        /// <summary>
        /// Returns the additional Per Core Controls mailbox command values.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // Default mirrors the active value because SuppliesDefaultValue is false. The
                // query is lazy, so each enumeration reflects the current ActiveValue.
                return (from v in this.tuningControls
                        select new TuningControlData()                     // Stream each value to TuningControlValues objects
                        {
                            ControlId = v.ControlId,
                            Settable = this.settable,
                            RebootRequired = v.RebootRequired,
                            Active = v.ActiveValue,
                            Default = v.ActiveValue,
                            SupportedValues = from vm in v.ValueMapping select vm.DisplayValue,
                            IsFavoredCore = v.IsFavoredCore
                        });
            }
        }

        /// <summary>
        /// Indicates whether the HardwareAccess Device supplies a Default value.
        /// If false, the GUI will keep track of default values.
        /// </summary>
        public Boolean SuppliesDefaultValue
        {
            get { return false; }
        }

        /// <summary>
        /// Indicates whether the HardwareAccess Device supports
        /// a hardware auto refresh.
        /// If false, the GUI will grab the values of the controls as soon as the
        /// overclocking software recieves an indication of HW change.
        /// </summary>
        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Indicates whether the HardwareAccess Device reports back changes
        /// made outside the GUI.
        /// This way the GUI won't keep track of 
        /// the current settings of the tuning controls.
        /// </summary>
        public bool PromiscuousListener => false;

        /// <summary>
        /// Writes the value to the control ID.
        /// Values are cached until the apply control is written; the reset control clears the cache.
        /// </summary>
        /// <param name="controlId">The Intel Extreme Tuning Utility Tuning ControlID to Write</param>
        /// <param name="value">The Value To Write</param>
        public TuningResult Write(uint controlId, Decimal value)
        {
            // An unsupported device refuses every control ID, including reset and apply.
            if (!this.supported)
            {
                return new TuningResult(controlId, TuningErrorCode.UnableToWriteToControl);
            }
            else if (controlId == AdvancedPerformanceIntentResetControlId)
            {
                ClearWriteCache();
                return new TuningResult(TuningErrorCode.Ok);
            }

            MailboxTuningControl tuningControl;
            if (controlId == AdvancedPerformanceIntentApplyControlId)
            {
                // The caches are cleared after apply whatever the result, so failed values are not
                // retried on the next apply.
                TuningResult tuningReturn = WritePerCoreValues();
                ClearWriteCache();
                return tuningReturn;
            }
            else if (controlId == ProcessorVoltageOverrideControlId || controlId == ProcessorVoltageOffsetControlId)
            {
                // The overall voltage override and offset are accepted, but nothing is queued for
                // them.
                return new TuningResult(controlId, TuningErrorCode.Ok);
            }

            tuningControl = (from v in this.tuningControls
                             where v.ReadOnly == false && v.ControlId == controlId
                             select v).FirstOrDefault();

            if (tuningControl != null)
            {
                // Every writable control must have a write-action entry, or this lookup throws
                // KeyNotFoundException. The overall voltage controls never reach this line.
                var args = _controlIdToWriteActionMapping[tuningControl.ControlId];
                var retVal = args.WriteAction.Invoke(tuningControl, value, args.Core, _writeList);
                // ActiveValue is updated when the write is queued, before apply. Linked writes
                // queued later carry this value.
                tuningControl.ActiveValue = value;

                // The other controls of the same core are queued with their current values into
                // the linked list.
                AddLinkedControlsToTentativeWriteList(controlId);
                return new TuningResult(controlId, ((MailboxCompletionCode)(int)retVal).ToTuningErrorCode(platformInfo.ProcessorConstants.IsClient));
            }

            return new TuningResult(controlId, TuningErrorCode.UnableToWriteToControl);
        }

        /// <summary>
        /// Clears out the values in the write list
        /// </summary>
        private void ClearWriteCache()
        {
            _tentativeWriteList.Clear();
            _writeList.Clear();
        }

        /// <summary>
        /// Reads the current mailbox value for the overall voltage override and voltage offset controls.
        /// </summary>
        /// <param name="controlId">The Intel Extreme Tuning Utility Control ID</param>
        /// <returns>The mailbox value, or 0 for any other control</returns>
        public decimal GetTuningControlByID(UInt32 controlId)
        {
            switch(controlId)
            {
                case ProcessorVoltageOffsetControlId:
                    // Both overall voltage controls are read straight from the mailbox in
                    // formatted form; any other ID returns zero.
                    return mailboxAccess.ReadFormattedMailboxValue(CoreVoltageOffsetFieldId, true);
                case ProcessorVoltageOverrideControlId:
                    return mailboxAccess.ReadFormattedMailboxValue(CoreVoltageOverrideFieldId, true);
            }

            return Decimal.Zero;
        }

        #region Hardware Access Interface
        /// <summary>
        /// Called when the Service or App starts up.
        /// Will clear and add in all the necessary tuning controls
        /// from the CPU during start up.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Skip Initialize if not supported.
            this.supported = (this.platformInfo.ProcessorConstants.SupportsPerCoreRatios || this.platformInfo.ProcessorConstants.SupportsFavoredCoreRatio || this.platformInfo.ProcessorConstants.SupportsPerCoreVoltage);
            
            if (this.supported)
            {
                // If we are using OCMB Floor Values, we need to GET the Floor Values before we GET the
                // Override/Offset currents. This flag helps us track that. 
                _usingOcmbFloorValues =
                    this.platformInfo.ProcessorConstants.SupportsOCMBVoltageFloorCommand &&
                    this.platformInfo.IsUnderVoltProtectionEnabled;

                // Begin Initialization
                Log.LogImportant("Initializing Per Core Ratio Limit Controls");
                
                PopulateHardwareAccessInfo(true);
            }
        }

        /// <summary>
        /// Clears out all the PerCoreRatioControls TuningControls and re-populates it with data from the CPU
        /// </summary>
        /// <param name="isInit">
        /// Indicates whether or not this method should populate the Tuning Controls for the first time.
        /// </param>
        private void PopulateHardwareAccessInfo(bool isInit)
        {
            // The lock and settable state are computed only at start-up and kept across refreshes.
            if (isInit)
            {
                // A nonzero value means the overclocking lock is set.
                bool overclockingLocked = _ipfService.GetUintValue("Platform.SOC.Overclocking.Info.OverclockingLockEnabled", true) != 0;
                bool isTurboEnabled = platformInfo.TurboIsEnabled;
                // We will want to see if turbo ratio is lock is there so we know whether to prevent setting based on discrepancies about the true
                // all core ratio and the turbo one.
                this.msrTurboRatioLock = overclockingLocked || !_ipfService.GetBoolValue("Platform.SOC.Info.ProgrammableRatioLimit", true);

                // Server parts leave the settable flag unchanged.
                if (platformInfo.ProcessorConstants.IsServer)
                { }
                else
                {
                    // We are now settable even if turbo is off as long as we do not have a turbo ratio lock.
                    this.settable = platformInfo.IsUnlockedPart && !this.msrTurboRatioLock;
                }
            }
            
            ReadAndPopulateAllPerCoreMailboxValues(isInit);
        }

        /// <summary>
        /// Method Used Internally
        /// Generates the supported values between the minimum and maximum value,
        /// limited by the width of the bit field and scaled by the granularity index.
        /// </summary>
        /// <param name="bitFieldWidth">The width of the bit field in bits.</param>
        /// <param name="maxValue">The maximum supported value in this field.</param>
        /// <param name="minValue">The minimum supported value in this field.</param>
        /// <param name="granularityIndex">The number of steps per whole value.</param>
        /// <returns>A list of OcMailboxSupportedValue objects.</returns>
        private static List<OcMailboxSupportedValue> GenerateSupportedValueList(ushort bitFieldWidth, uint maxValue, uint minValue, uint granularityIndex = 1)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            // granularityIndex must be nonzero, or this decimal division throws
            // DivideByZeroException.
            Decimal divisionFactor = 1.0m / granularityIndex;

            var supportedValues = new List<OcMailboxSupportedValue>();
            // The cap is the largest value the bit field holds, then limited to maxValue and
            // scaled by granularity. With width 8, max 45, min 8 and granularity 2, write values
            // run from 16 to 90 and display values from 8.0 to 45.0 in steps of 0.5.
            double maxSupportedValue = (Math.Pow(2, bitFieldWidth) - 1);

            // Either the unsigned int l or MaxSupportedValue whichever one is smaller
            maxSupportedValue = (maxSupportedValue < maxValue) ? maxSupportedValue : maxValue;

            // Set by granularity factor
            maxSupportedValue *= granularityIndex;

            // When minValue times granularity exceeds the scaled cap, the list is empty.
            for (uint i = minValue*granularityIndex; i <= maxSupportedValue; i++)
            {
                supportedValues.Add(new OcMailboxSupportedValue()
                {
                    DisplayValue = Math.Round(i * divisionFactor, 2),
                    WriteValue = i
                });
            }

            return supportedValues;
        }

        /// <summary>
        /// Generates Supported Value List for enum types.
        /// </summary>
        /// <param name="mailboxField"> A reference to the mailbox field in question.</param>
        /// <param name="rawMinValue"> The minimum raw value for this field in mailbox format.</param>
        /// <param name="rawMaxValue"> The maximum raw value for thsi field in mailbox format.</param>
        /// <returns>A list of OcMailboxSupportedValue objects.</returns>
        private List<OcMailboxSupportedValue> GetFormattedValueList(MailboxFieldInfo mailboxField, uint rawMinValue, uint rawMaxValue)
        {
            List<OcMailboxSupportedValue> mailboxValues = new List<OcMailboxSupportedValue>();

            // Get a dictionary containing the write value (in hex) as the key, and the display value as the value.
            var supportedValues = mailboxField.DataFormat.GetValueList(rawMinValue, rawMaxValue);

            // Stick the mapped values in the return list
            foreach (var supportedValue in supportedValues)
            {
                mailboxValues.Add(new OcMailboxSupportedValue()
                {
                    DisplayValue = supportedValue.Value,
                    WriteValue = supportedValue.Key,
                });
            }

            return mailboxValues;
        }
     
        /// <summary>
        /// Converts supported mailbox values into value mappings.
        /// </summary>
        /// <param name="mailboxValues">The supported mailbox values.</param>
        /// <param name="multiplier">Factor applied to each display value; zero leaves it unchanged.</param>
        /// <returns>The list of value mappings.</returns>
        private IEnumerable<MailboxValueMapping> GetMailboxValueMappingList(IEnumerable<OcMailboxSupportedValue> mailboxValues, Decimal multiplier = 0)
        {
            Contract.Assert(mailboxValues != null, "mailboxValues must not be null");

            List<MailboxValueMapping> valueMappings = new List<MailboxValueMapping>();

            foreach (OcMailboxSupportedValue item in mailboxValues)
            {
                valueMappings.Add(new MailboxValueMapping
                {
                    DisplayValue = multiplier.Equals(Decimal.Zero) ? item.DisplayValue : item.DisplayValue * multiplier,
                    WriteValue = item.WriteValue,
                    MappedValues = new List<UInt32>()
                    {
                        item.WriteValue
                    }
                });
            }

            return valueMappings;
        }

        private List<UInt32> GetActiveIntegerRatioValues(IList<MailboxReadOutput> mailboxReadValues)
        {
            var currentActiveValues = new List<UInt32>();
            if (this.platformInfo.FavoredCoreSupported && platformInfo.ProcessorConstants.SupportsPerCoreRatios)
            {
                // Both lists are ordered by FieldId so that position i pairs values of the same
                // core. The result is indexed by PhysicalCoreIndex, so FieldId order must follow
                // core order.
                var ratioLimits = mailboxReadValues
                    .Where(r => MailboxFieldId.ProcessorCoreRatioLimit.Contains(r.FieldId))
                    .OrderBy(r => r.FieldId)
                    .Select(r => r.Value)
                    .ToList();
                var favoredCoreLimits = mailboxReadValues
                    .Where(r => MailboxFieldId.ProcessorFavoredCoreRatio.Contains(r.FieldId))
                    .OrderBy(r => r.FieldId)
                    .Select(r => r.Value)
                    .ToList();

                // Zero means "not set" and the other value is taken; otherwise the lower one wins.
                // For example, (40,42) gives 40, (0,42) gives 42 and (40,0) gives 40. Zip stops at
                // the shorter list.
                currentActiveValues = ratioLimits.Zip(favoredCoreLimits, (x, y) => x == 0 ? y : y==0? x : Math.Min(x, y)).ToList();
            }
            else
            {
                IReadOnlyList<UInt32> fieldIdList = platformInfo.FavoredCoreSupported ? MailboxFieldId.ProcessorFavoredCoreRatio : MailboxFieldId.ProcessorCoreRatioLimit;
                currentActiveValues = mailboxReadValues
                        .Where(r => fieldIdList.Contains(r.FieldId))
                        .OrderBy(r => r.FieldId)
                        .Select(r => r.Value)
                        .ToList();
            }
            return currentActiveValues;
        }

        private void InitializeGranularRatioValues(IList<MailboxReadOutput> mailboxReadValues)
        {
            // MSRs for Processor Ratio/Voltage are generated differently for Icelake.
            if (platformInfo.ProcessorConstants.SupportsGranularRatios)
            {
                _granularRatioIndexes = mailboxReadValues
                    .Where(r => MailboxFieldId.ProcessorCoreGranularRatioIndex.Contains(r.FieldId))
                    .OrderBy(r => r.FieldId)
                    .Select(r => r.Value)
                    .ToList();

                _activeRatioGranularityBinsValues = mailboxReadValues
                    .Where(r => MailboxFieldId.ProcessorCoreGranularRatioBins.Contains(r.FieldId))
                    .OrderBy(r => r.FieldId)
                    .Select(r => r.Value)
                    .ToList();

                _activeIntegerRatioValues = this.GetActiveIntegerRatioValues(mailboxReadValues);
            }
            else
            {
                // Informs the platform to NOT use granular ratios 
                _granularRatioIndexes = Enumerable.Repeat((UInt32)1, (Int32)platformInfo.NumPhysicalCores).ToList();
            }
        }

        /// <summary>
        /// Populate all the per core ratio controls from the CPU information with Mailbox
        /// </summary>
        /// <param name="isInit">
        /// Indicates whether or not this method should populate the Tuning Controls for the first time.
        /// </param>
        private void ReadAndPopulateAllPerCoreMailboxValues(bool isInit)
        {
            IList<MailboxReadOutput> mailboxReadValues;
            if (isInit)
            { 
                // Read requests are built once at start-up and reused unchanged by every refresh.
                this._readRequests.Clear();
                UInt32 fieldId;
                List<IReadOnlyList<UInt32>> fieldIdsToBeReadSingleReadCommandList = new List<IReadOnlyList<UInt32>>();
                List<IReadOnlyList<UInt32>> fieldIdsToBeReadBatchAccessList = new List<IReadOnlyList<UInt32>>();

                if (platformInfo.FavoredCoreSupported)
                {
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorFavoredCoreRatio);
                    if (platformInfo.ProcessorConstants.FavoredCores != 0)
                    {
                        fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorFavoredCoreFusedRatio);
                    }

                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorFavoredCoreRatio);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorFavoredCoreFusedRatio);
                }

                /// Explicitly constructing a matrix of what to read out so we use the batch command (if possible)
                if (platformInfo.ProcessorConstants.SupportsPerCoreRatios)
                {
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreRatioLimit);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreRatioLimit);
                }

                if (platformInfo.ProcessorConstants.SupportsPerCoreVoltage)
                {
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreVoltageMode);
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreVoltageOverride);
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreVoltageOffset);
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreVoltageOverrideFloor);
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreVoltageOffsetFloor);
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorVoltageOverrideMaximum);

                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreVoltageMode);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreVoltageOverride);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreVoltageOffset);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreVoltageOverrideFloor);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreVoltageOffsetFloor);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorVoltageOverrideMaximum);
                }

                // Consolidating reads for fused values
                if (platformInfo.ProcessorConstants.SupportsPerCoreFusedValues)
                {
                    // Only BDW needs to read the fused voltages and ratios
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreFusedVoltage);
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreFusedRatio);
                }
                
                // If granular ratios support is available, get related mailbox fields before rest of data
                if (platformInfo.ProcessorConstants.SupportsGranularRatios)
                {
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreGranularRatioIndex);
                    fieldIdsToBeReadSingleReadCommandList.Add(MailboxFieldId.ProcessorCoreGranularRatioBins);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreGranularRatioIndex);
                    fieldIdsToBeReadBatchAccessList.Add(MailboxFieldId.ProcessorCoreGranularRatioBins);
                }
                
                foreach (CoreInformation currentCore in platformInfo.Cores.PhysicalCores)
                {
                    // Performance cores use the single-read field set and all other cores the
                    // batch set. The batch set always includes the favored fused ratio when
                    // favored cores are supported, and never the fused voltage or ratio.
                    var fieldIdsAvailable = (currentCore.Arch == CoreArchitecture.PerformanceCore)
                                                ? fieldIdsToBeReadSingleReadCommandList
                                                : fieldIdsToBeReadBatchAccessList;
                    foreach (var currentFieldIdList in fieldIdsAvailable)
                    {
                        // Each field-ID list is indexed by the core's PhysicalCoreIndex. Cores
                        // past a list's length get no read for that field. Reads are addressed to
                        // the core's LogicalCoreIndex.
                        if (currentCore.PhysicalCoreIndex < currentFieldIdList.Count)
                        {
                            fieldId = currentFieldIdList.ElementAt(currentCore.PhysicalCoreIndex);
                            _readRequests.Add(new MailboxReadRequest { FieldId = fieldId, Cores = new List<Int32>() { currentCore.LogicalCoreIndex } });
                        }
                    }
                }
            }

            mailboxReadValues = this.mailboxAccess.ReadMultiMailboxValues(this._readRequests);

            if (isInit)
            {
                // Granularity indexes and tracked active ratios are read only at start-up.
                // Afterwards the tracked values change only through queued writes.
                InitializeGranularRatioValues(mailboxReadValues);
            }

            // *NOTE* IF VFCURVE IS ON THIS IS NOT NEEDED!!
            // If turbo is off, MSR won't be populated, so we won't need to override
            PopulatePerPerformanceCoreRatioControls(mailboxReadValues, isInit);
            PopulatePerEfficientCoreRatioControls(mailboxReadValues, isInit);

            if (this.platformInfo.ProcessorConstants.SupportsPerCoreVoltage)
            {
                IList<UInt32> maxVoltageOverride = this.GetMaximimumVoltageTarget(mailboxReadValues);
                this.PopulatePerCoreVoltageControls(mailboxReadValues, isInit, maxVoltageOverride);
                this.PopulatePerCoreVoltageOffsetsControls(mailboxReadValues, isInit);
                this.PopulatePerCoreVoltageModeControls(mailboxReadValues, isInit);
            }
        }

        private TuningResult WritePerCoreValues()
        {
            TuningResult tuningResult = new TuningResult(TuningErrorCode.Ok);

            Log.LogInformation("PerCoreRatioControls: Writing all cached values.");
            // When nothing was written explicitly, nothing is sent and Ok is returned. Linked
            // entries in _tentativeWriteList are never sent on their own.
            if (_writeList.Count > 0)
            {
                // Get VF Curve
                uint vfCurveEnabled = mailboxAccess.ReadMailboxValue(VfCurveControlFieldId, true);

                // Enable VF Curve when writing to override ratio
                if (vfCurveEnabled != 1)
                {
                    mailboxAccess.WriteMailboxValue(VfCurveControlFieldId, 1u);
                }

                // Send the final list without the command if already scheduled to write
                IEnumerable<MailboxWriteValue> tentativeWriteList = _tentativeWriteList.Where(x => !_writeList.Any(y => x.FieldId == y.FieldId));

                // Explicit writes are sent first in call order, then linked ones. The order inside
                // _writeList carries the bins-versus-integer ordering chosen in
                // AddPerCoreRatioToWriteList.
                var result = mailboxAccess.WriteMultiMailboxValues(_writeList.Concat(tentativeWriteList).ToList());

                // translate to tuningErrorCode and combine into a result
                Dictionary<uint, TuningErrorCode> errors = new Dictionary<uint, TuningErrorCode>();
                foreach (var r in result)
                {
                    // Translate
                    var translatedCode = ((MailboxCompletionCode)(int)r.Value).ToTuningErrorCode(this.platformInfo.ProcessorConstants.IsClient);
                    // Every FieldId in the result must have been registered in
                    // _mailboxIdToControlId when it was queued, or this indexer throws
                    // KeyNotFoundException.
                    var controlId = _mailboxIdToControlId[r.Key];

                    //add error codes where the field Id has been mapped to control id
                    //Note: Generic "Invalid Command" in this context is an issue with selecting the upper Core Ratio Limit.
                    if (translatedCode == TuningErrorCode.CommandNotSupported && ControlIdHelper.ProcessorCoreRatioLimit.Contains(controlId))
                    {
                        translatedCode = TuningErrorCode.Ok;
                    }

                    // An interrupted-by-mode-priority code is reported as Ok only when no
                    // non-ratio member of the same core's linked group was explicitly written.
                    if (translatedCode == TuningErrorCode.CommandInterruptedModePriority && IsVFCurveWriteOnlyForRatio(r.Key, controlId, this._writeList))
                    {
                        translatedCode = TuningErrorCode.Ok;
                    }
                    // Several fields can map to one control: ratio integer part, granular bins and
                    // favored ratio. Their codes are folded into one per control with
                    // SelectMostSpecific.
                    if (!errors.ContainsKey(controlId))
                    {
                        errors[controlId] = translatedCode;
                    }
                    else
                    {
                        errors[controlId] = errors[controlId].SelectMostSpecific(translatedCode);
                    }
                }

                tuningResult = new TuningResult(errors);

                // Disable VFCurve if that's what we had earlier
                if (vfCurveEnabled != 1)
                {
                    mailboxAccess.WriteMailboxValue(VfCurveControlFieldId, vfCurveEnabled);
                }
            }

            return tuningResult;        
        }
        
        /// <summary>
        /// Used for a specific scenario where you try to write a ratio limit while the VF Curve is enabled
        /// In that scenario the ratio limit obviously fails to set because of the VF Curve; however, the 
        /// command also fails to write the voltage offset/target correctly so those should be removed
        /// from the output errors because they really did take
        /// </summary>
        /// <param name="fieldId">The mailbox field ID of the result.</param>
        /// <param name="controlId">The control ID mapped to the field.</param>
        /// <param name="writeList">The values that were written.</param>
        /// <returns>False if a linked control other than the first was written, otherwise true.</returns>
        private bool IsVFCurveWriteOnlyForRatio(uint fieldId, uint controlId, List<MailboxWriteValue> writeList)
        {
            // The groups come from LinkedControlIds, whose first element is always the ratio limit
            // control. A false result means an offset, override or mode of the same core was in
            // the explicit write list. Only writeList is checked, not the linked entries.
            var linkedControls = LinkedControlIds.FirstOrDefault(x => x.Contains(controlId));
            if (linkedControls != null)
            {
                foreach (var command in writeList)
                {
                    var mailboxControlId = _mailboxIdToControlId[command.FieldId];
                    if(mailboxControlId != linkedControls[0] &&
                        linkedControls.Contains(mailboxControlId))
                    {
                        // found an error that should be removed
                        return false;
                    }
                }
            }
            return true;
        }
        private UInt32 GetRatioIntegerPartFromWriteValue(UInt32 writeValue, UInt32 granularityIndex)
        {
            // Rounds up, so a fractional ratio is stored as the next whole ratio minus some bins.
            // With granularity 4 and write value 161 (40.25), ceil(161/4) = 41. A granularity of
            // zero throws DivideByZeroException.
            return (uint)Math.Ceiling((Decimal)writeValue/(Decimal)granularityIndex);
        }

        private UInt32 GetRatioGranularityBinsFromWriteValue(UInt32 writeValue, UInt32 granularityIndex)
        {
            // 0 index is the divisible case
            UInt32 granularBins = 0;
            if (writeValue%granularityIndex != 0)
            {
                // The bins are the steps taken back off the rounded-up integer part. With
                // granularity 4 and write value 161, 161 % 4 = 1, so bins = 3, and 41 - 3/4 =
                // 40.25. A multiple such as 160 gives 40 with 0 bins.
                granularBins = (granularityIndex-(writeValue%granularityIndex));
            }
            return granularBins;
        }

        private void AddRatioIntegerPartToWriteList(MailboxTuningControl control, UInt32 ratioIntegerPart, CoreInformation core, List<MailboxWriteValue> writeValues, UInt32 mappedControlId)
        {
            int fieldIndex = core.PhysicalCoreIndex;
            var cores = new List<int>() { core.LogicalCoreIndex };
            writeValues.Add(new MailboxWriteValue
            {
                FieldId = MailboxFieldId.ProcessorCoreRatioLimit[fieldIndex],
                WriteValue = ratioIntegerPart,
                Cores = cores
            });
            _mailboxIdToControlId[MailboxFieldId.ProcessorCoreRatioLimit[fieldIndex]] = mappedControlId;

            // The favored ratio gets the same whole ratio as the integer part and maps to the same
            // control.
            AddFavoredCoreRatioToWriteList(control, (Decimal)ratioIntegerPart, core, writeValues, mappedControlId);
        }

        // Necessary because granularbins are at index 0
        private void AddRatioGranularityBinsToWriteList(UInt32 ratioGranularityBins, CoreInformation core, List<MailboxWriteValue> writeValues, UInt32 mappedControlId)
        {
            int fieldIndex = core.PhysicalCoreIndex;
            var cores = new List<int>() { core.LogicalCoreIndex };
            // Write Fractional Part of Core Ratio (Granular bins)
            writeValues.Add(new MailboxWriteValue
            {
                FieldId = MailboxFieldId.ProcessorCoreGranularRatioBins[fieldIndex],
                WriteValue = ratioGranularityBins,
                Cores = cores
            });
            _mailboxIdToControlId[MailboxFieldId.ProcessorCoreGranularRatioBins[fieldIndex]] = mappedControlId;
        }

        private UInt32 AddPerCoreRatioToWriteList(MailboxTuningControl control, Decimal value, CoreInformation core, List<MailboxWriteValue> writeValues)
        {
            int fieldIndex = core.PhysicalCoreIndex;
            var cores = new List<int>() { core.LogicalCoreIndex };
            uint granularRatioIndex = _granularRatioIndexes[core.PhysicalCoreIndex];
            // value must equal one of the control's display values exactly, or the mapping is null
            // and the next line throws.
            var valueMapping = control.ValueMapping.FirstOrDefault(v => v.DisplayValue.Equals(value));
            UInt32 writeValue = valueMapping.WriteValue;

            UInt32 integerVal = GetRatioIntegerPartFromWriteValue(writeValue, granularRatioIndex);
            UInt32 granularBins = GetRatioGranularityBinsFromWriteValue(writeValue, granularRatioIndex);

            // ProcessorCoreRatioLimit
            if (platformInfo.ProcessorConstants.SupportsPerCoreRatios)
            {
                var controlId = GetMappedControlId(core, ControlIdHelper.ProcessorCoreRatioLimit, ControlIdHelper.EfficientCoreRatioLimits);
                bool highRatio = false;
                if (platformInfo.ProcessorConstants.SupportsGranularRatios)
                {
                    // Determine whether the ratio integer or ratio Granularity bins need to be written out first
                    highRatio = integerVal > _activeIntegerRatioValues[core.PhysicalCoreIndex] && granularBins > _activeRatioGranularityBinsValues[core.PhysicalCoreIndex];
                    // The tracked values are updated when the write is queued, not when the
                    // mailbox accepts it. The next comparison is made against what was last
                    // queued.
                    _activeIntegerRatioValues[core.PhysicalCoreIndex] = integerVal;
                    _activeRatioGranularityBinsValues[core.PhysicalCoreIndex] = granularBins;
                    _mailboxIdToControlId[MailboxFieldId.ProcessorCoreGranularRatioBins[fieldIndex]] = controlId;
                }

                Log.LogInformation("Do granular bin subtraction first: {0}", highRatio);
                if (highRatio)
                {
                    AddRatioGranularityBinsToWriteList(granularBins, core, writeValues, controlId);
                    AddRatioIntegerPartToWriteList(control, integerVal, core, writeValues, controlId);
                }
                else
                {
                    AddRatioIntegerPartToWriteList(control, integerVal, core, writeValues, controlId);
                    // Write Fractional Part of Core Ratio (Granular bins)
                    if (platformInfo.ProcessorConstants.SupportsGranularRatios)
                    {
                        AddRatioGranularityBinsToWriteList(granularBins, core, writeValues, controlId);
                    }
                }
            }

            // This always reports 0 to Write, even when per-core ratios are unsupported and
            // nothing was queued.
            return 0;
        }

        private UInt32 AddFavoredCoreRatioToWriteList(MailboxTuningControl control, Decimal value, CoreInformation core, List<MailboxWriteValue> writeValues, UInt32 mappedControlId)
        {
            UInt32 completionCode = 0;
            int fieldIndex = core.PhysicalCoreIndex;
            var cores = new List<int>() { core.LogicalCoreIndex };
            
            // Second Priority: Write The Favored Core Ratio Limit (Only if the core supports favored cores).
            if (this.platformInfo.FavoredCoreSupported)
            {
                //ProcessorFavoredCoreRatio
                writeValues.Add(new MailboxWriteValue
                {
                    FieldId = MailboxFieldId.ProcessorFavoredCoreRatio[fieldIndex],
                    WriteValue = (UInt32)value,
                    Cores = cores
                });
                _mailboxIdToControlId[MailboxFieldId.ProcessorFavoredCoreRatio[fieldIndex]] = mappedControlId;
            }

            return completionCode;
        }

        private UInt32 AddPerCoreVoltageTargetToWriteList(MailboxTuningControl control, Decimal value, CoreInformation currentCore, List<MailboxWriteValue> writeValues)
        {
            // Boiler plate
            int corePhysicalIndex = currentCore.PhysicalCoreIndex;
            var cores = new List<int>() { currentCore.LogicalCoreIndex };

            var controlId = GetMappedControlId(currentCore, ControlIdHelper.ProcessorCoreVoltageOverride, ControlIdHelper.EfficientCoreVoltageOverrides);
            // As with ratios, the value must exactly match a display value. The matched write
            // value then replaces it.
            var valueMapping = control.ValueMapping.FirstOrDefault(v => v.DisplayValue.Equals(value));
            value = valueMapping.WriteValue;

            // Perform write for if the Mailbox is a WriteThrough Batch Access
            writeValues.Add(new MailboxWriteValue
            {
                FieldId = MailboxFieldId.ProcessorCoreVoltageOverride[corePhysicalIndex],
                WriteValue = (UInt32)value,
                Cores = cores
            });
            _mailboxIdToControlId[MailboxFieldId.ProcessorCoreVoltageOverride[corePhysicalIndex]] = controlId;

            return 0;
        }

        private UInt32 AddPerCoreVoltageOffsetToWriteList(MailboxTuningControl control, Decimal value, CoreInformation currentCore, List<MailboxWriteValue> writeValues)
        {
            // Boiler plate
            int corePhysicalIndex = currentCore.PhysicalCoreIndex;
            var cores = new List<int>() { currentCore.LogicalCoreIndex };

            var controlId = GetMappedControlId(currentCore, ControlIdHelper.ProcessorCoreVoltageOffset, ControlIdHelper.EfficientCoreVoltageOffsets);

            var valueMapping = control.ValueMapping.FirstOrDefault(v => v.DisplayValue.Equals(value));
            value = valueMapping.WriteValue;

            // Perform write for if the Mailbox is a WriteThrough Batch Access
            writeValues.Add(new MailboxWriteValue
            {
                FieldId = MailboxFieldId.ProcessorCoreVoltageOffset[corePhysicalIndex],
                WriteValue = (UInt32)value,
                Cores = cores
            });
            _mailboxIdToControlId[MailboxFieldId.ProcessorCoreVoltageOffset[corePhysicalIndex]] = controlId;

            return 0;
        }

        private UInt32 AddPerCoreVoltageModeToWriteList(MailboxTuningControl control, Decimal value, CoreInformation currentCore, List<MailboxWriteValue> writeValues)
        {
            // Boiler plate
            int corePhysicalIndex = currentCore.PhysicalCoreIndex;
            var cores = new List<int>() { currentCore.LogicalCoreIndex };

            var controlId = GetMappedControlId(currentCore, ControlIdHelper.ProcessorCoreVoltageMode, ControlIdHelper.EfficientCoreVoltageModes);

            var valueMapping = control.ValueMapping.FirstOrDefault(v => v.DisplayValue.Equals(value));
            value = valueMapping.WriteValue;

            // Perform write for if the Mailbox is a WriteThrough Batch Access
            writeValues.Add(new MailboxWriteValue
            {
                FieldId = MailboxFieldId.ProcessorCoreVoltageMode[corePhysicalIndex],
                WriteValue = (UInt32)value,
                Cores = cores
            });
            _mailboxIdToControlId[MailboxFieldId.ProcessorCoreVoltageMode[corePhysicalIndex]] = controlId;

            return 0;
        }

        /// <summary>
        /// get mapped control ID for performance cores and efficiency cores
        /// </summary>
        /// <param name="core">The core to map.</param>
        /// <param name="pCoreControlIds">Control IDs of the performance cores.</param>
        /// <param name="eCoreControlIds">Control IDs of the efficiency cores.</param>
        /// <returns>The control ID of the core.</returns>
        private UInt32 GetMappedControlId(CoreInformation core, IReadOnlyList<uint> pCoreControlIds, IReadOnlyList<uint> eCoreControlIds)
        {
            UInt32 mappedId;
            if (core.Arch == CoreArchitecture.PerformanceCore)
            {
                // ArchPhysicalCoreIndex must give the same position the constructor used when
                // pairing cores with IDs. Otherwise a queued field maps back to a different
                // control than the one written.
                mappedId = pCoreControlIds[core.ArchPhysicalCoreIndex];
            }
            else
            {
                mappedId = eCoreControlIds[core.ArchPhysicalCoreIndex];
            }

            return mappedId;
        }

        /// <summary>
        /// Checks if fused core is favored core
        /// </summary>
        /// <param name="uniqueFusedCoreValues">True if more than one unique fused core value found</param>
        /// <param name="fusedRatioLimits"> A list of unique fused core values</param>
        /// <param name="mailboxReadValues"> a list ofMailboxReadOutput objects</param>
        /// <param name="physicalCoreIndex">The current core's physical core index</param>
        /// <returns>True if the core is a favored core.</returns>
        private bool CheckIfFavoredCore(Boolean uniqueFusedCoreValues, List<MailboxReadOutput> fusedRatioLimits, IList<MailboxReadOutput> mailboxReadValues, int physicalCoreIndex)
        {
            var isFavoredCore = false;

            // Favored cores are flagged only when fused ratios differ between cores and the
            // FavoredCores quota is not yet used up. The fused-ratio list is sorted highest first.
            if (uniqueFusedCoreValues && platformInfo.ProcessorConstants.FavoredCores > 0 && favoredCoreCount < platformInfo.ProcessorConstants.FavoredCores && completionCode == 0 && fusedRatioLimits.Count > 0)
            {
                var favoredCoreFusedRatioLimits = mailboxReadValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorFavoredCoreFusedRatio[physicalCoreIndex]));
                if (favoredCoreFusedRatioLimits != null)
                {
                    var numberOfFusedValues = (fusedRatioLimits.Count >= (int)platformInfo.ProcessorConstants.FavoredCores) ? (int)platformInfo.ProcessorConstants.FavoredCores : fusedRatioLimits.Count;
                    // A core is favored when its fused-ratio field is among the first FavoredCores
                    // entries. With FavoredCores 2 and fused values 45, 43 and 42, the cores
                    // holding 45 and 43 are flagged. OrderByDescending is stable, so ties keep
                    // read order.
                    for (int fusedCoreIndex = 0; fusedCoreIndex < numberOfFusedValues; fusedCoreIndex++)
                    {
                        if (fusedRatioLimits[fusedCoreIndex].FieldId.Equals(favoredCoreFusedRatioLimits.FieldId))
                        {
                            isFavoredCore = true;
                            ++favoredCoreCount;
                        }
                    }
                }
            }

            return isFavoredCore;
        }

        private void PopulatePerEfficientCoreRatioControls(IList<MailboxReadOutput> mailboxReadValues, bool isInit)
        {
            uint maxNonTurboRatio = _ipfService.GetUintValue("Platform.SOC.Info.MaxNonTurboRatio", true);
            uint maxTurboRatio = mailboxAccess.ReadMailboxValue(CoreRatioLimitFieldId, true);

            uint lowerBound = maxNonTurboRatio;
            uint upperBound = maxTurboRatio;

            // Assuming that Efficiency Cores do not support FusedRatios
            // have not to do any reading specifically for the fused values, since they are read previously for other cores arch
            foreach (CoreInformation currentCore in platformInfo.Cores.PhysicalCores.Where(x => x.Arch == CoreArchitecture.EfficiencyCore))
            {
                uint granularRatioIndex = _granularRatioIndexes[currentCore.PhysicalCoreIndex];
                uint controlId = ControlIdHelper.EfficientCoreRatioLimits[currentCore.ArchPhysicalCoreIndex];
                decimal currentRatio = this.GetCurrentPerCoreRatio(mailboxReadValues, currentCore, granularRatioIndex);
                IEnumerable<MailboxValueMapping> valueMapping = this.GetMailboxValueMappingList(GenerateSupportedValueList(8, upperBound, lowerBound, granularRatioIndex), Decimal.Zero);
                // The current ratio is converted to a write value and matched against the
                // supported list. An out-of-range ratio snaps to an end of the range: with range
                // 8..45, 50 shows as 45 and 0 shows as 8.
                MailboxValueMapping valueFound = valueMapping.FirstOrDefault(m => m.MappedValues.Contains(GetWriteValueFromRatio(currentRatio, granularRatioIndex)));
                decimal correctedCurrentRatio = valueFound != null ? valueFound.DisplayValue : 
                    currentRatio > upperBound ? valueMapping.LastOrDefault().DisplayValue : valueMapping.FirstOrDefault().DisplayValue;

                if (isInit)
                {
                    this.tuningControls.Add(new MailboxTuningControl
                    {
                        ControlId = controlId,
                        ActiveValue = correctedCurrentRatio,
                        ReadOnly = false,
                        ValueMapping = valueMapping,
                        IsFavoredCore = false
                    });
                }
                else
                {
                    MailboxTuningControl tc = this.tuningControls.FirstOrDefault(c => c.ControlId == controlId);
                    if (tc != null)
                        tc.ActiveValue = correctedCurrentRatio;

                    // Add throws if this control ID was already recorded in this pass.
                    this.activeValues.Add(controlId, (correctedCurrentRatio));
                }
            }
        }

        /// <summary>
        /// yes it is simple, but this way we have a consistent function in case we expand the value definition later
        /// </summary>
        /// <param name="ratio">The ratio to convert.</param>
        /// <param name="granularRatioIndex">The number of steps per whole ratio.</param>
        /// <returns>The write value of the ratio.</returns>
        private uint GetWriteValueFromRatio(decimal ratio, uint granularRatioIndex)
        {
            // Decimal Math.Round uses banker's rounding by default. For example, 40.25 at
            // granularity 4 gives 161.
            return (uint)Math.Round(ratio * granularRatioIndex);
        }
        private void PopulatePerPerformanceCoreRatioControls(IList<MailboxReadOutput> mailboxReadValues, bool isInit)
        {
            // Get Defaults
            uint maxNonTurboRatio = _ipfService.GetUintValue("Platform.SOC.Info.MaxNonTurboRatio", true);
            uint maxEfficiencyRatio = _ipfService.GetUintValue("Platform.SOC.Info.MaxEfficiencyRatio", true);
            uint maxTurboRatio = mailboxAccess.ReadMailboxValue(CoreRatioLimitFieldId, true);

            // Get Fused Favored Core Ratio Limits
            var fusedRatioLimits = mailboxReadValues
                .Where(v => MailboxFieldId.ProcessorFavoredCoreFusedRatio.Contains(v.FieldId))
                .OrderByDescending(v => v.Value)
                .ToList();

            // The count is reset on each pass so that the FavoredCores cap in CheckIfFavoredCore
            // applies per population.
            this.favoredCoreCount = 0; // Counter for favored cores of a processor. 
            bool uniqueFusedCoreValues = false;

            // For Cannonlake check if we have two unique values for favored core fusing.
            // Check if parts like X300 has more than 1 value for favored core fusing
            // Check if number of fused values is greater than 1
            // If Count is equal to 1 then either parts like Cannon Lake U D3 or BDW
            // If all fused value are unique like in the case of X300 then set uniqueFusedCoreValues = true
            // NOTE: This logic is not applicable to core where multiple favored cores are not supported
            if (fusedRatioLimits != null && fusedRatioLimits.Count() > 1 && fusedRatioLimits.Any(x => x.Value != fusedRatioLimits[0].Value))
            {
                uniqueFusedCoreValues = true;
            }

            // Populate Performance Cores
            foreach (CoreInformation currentCore in platformInfo.Cores.PhysicalCores.Where(x => x.Arch == CoreArchitecture.PerformanceCore))
            {
                uint granularRatioIndex = _granularRatioIndexes[currentCore.PhysicalCoreIndex];
                uint controlId = ControlIdHelper.ProcessorCoreRatioLimit[currentCore.ArchPhysicalCoreIndex];

                decimal currentRatio = this.GetCurrentPerCoreRatio(mailboxReadValues, currentCore, granularRatioIndex);
                uint lowerBound = maxNonTurboRatio;
                uint upperBound = maxTurboRatio;
                IEnumerable<MailboxValueMapping> valueMapping = this.GetMailboxValueMappingList(GenerateSupportedValueList(8, upperBound, lowerBound, granularRatioIndex), Decimal.Zero);
                MailboxValueMapping valueFound = valueMapping.FirstOrDefault(m => m.MappedValues.Contains(GetWriteValueFromRatio(currentRatio, granularRatioIndex)));
                decimal correctedCurrentRatio = valueFound != null ? valueFound.DisplayValue :
                    currentRatio > upperBound ? valueMapping.LastOrDefault().DisplayValue : valueMapping.FirstOrDefault().DisplayValue;

                var isFavoredCore = this.CheckIfFavoredCore(uniqueFusedCoreValues, fusedRatioLimits, mailboxReadValues, currentCore.PhysicalCoreIndex);

                if (isInit)
                {
                    this.tuningControls.Add(new MailboxTuningControl
                    {
                        ControlId = controlId, // Extreme Tuning Utility - Intel Extreme Tuning Utility Tuning Control ID
                        ActiveValue = correctedCurrentRatio,
                        ReadOnly = false,
                        ValueMapping = valueMapping,
                        IsFavoredCore = isFavoredCore
                    });
                }
                else
                {
                    MailboxTuningControl tc = this.tuningControls.FirstOrDefault(c => c.ControlId == controlId);
                    if (tc != null)
                        tc.ActiveValue = correctedCurrentRatio;

                    this.activeValues.Add(controlId, (correctedCurrentRatio));
                }
            }
        }

        // Subtracting the granular bins, if applicable, from the integer part of the ratio
        private decimal GetCurrentPerCoreRatio(IList<MailboxReadOutput> mailboxReadValues, CoreInformation core, uint granularRatioIndex)
        {
            decimal ratio;
            ratio = default(decimal);

            if (platformInfo.ProcessorConstants.SupportsFavoredCoreRatio)
            {
                var favoredCoreRatio = mailboxReadValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorFavoredCoreRatio[core.PhysicalCoreIndex]))?.Value ?? 0;
                if (platformInfo.ProcessorConstants.SupportsPerCoreRatios)
                {
                    var coreRatio = mailboxReadValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreRatioLimit[core.PhysicalCoreIndex]))?.Value ?? 0;
                    // The core ratio is used when it is set and not above the favored ratio, or
                    // when no favored ratio is set. Otherwise the favored ratio is used. Core 42
                    // with favored 45 gives 42, core 0 gives 45, and core 46 gives 45. A missing
                    // read counts as 0.
                    if (coreRatio > 0 && (coreRatio <= favoredCoreRatio || favoredCoreRatio == 0))
                    {
                        ratio = (decimal)coreRatio;
                    }
                    else
                    {
                        ratio = (decimal)favoredCoreRatio;
                    }
                }
                else
                {
                    ratio = (decimal)favoredCoreRatio;
                }
            }
            else
            {
                var ratioRead = mailboxReadValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreRatioLimit[core.PhysicalCoreIndex]))?.Value ?? 0;
                ratio = (decimal)ratioRead;

                // Note: Added this to contain CLURelease(was Whiskey lake). This may need to be changed if we made it to contain other cpus that have WCL as well
                //       In the past at some point in time the fused ratios for Whiskey Lake stopped working because they started returning zeroes
                //       Fused voltages returns the correct values whereas Fused values returns zero. 
                if (platformInfo.ProcessorConstants.SupportsPerCoreFusedValues && ratio == Decimal.Zero)
                {
                    ratio = (decimal)(mailboxReadValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreFusedRatio[core.PhysicalCoreIndex]))?.Value ?? 0);
                }
            }

            if (platformInfo.ProcessorConstants.SupportsGranularRatios)
            {
                // When granular ratios are supported, a bins read must be present for every core
                // reaching this line. This lookup does not null-check the FirstOrDefault result.
                UInt32 granularRatioBinValue = mailboxReadValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreGranularRatioBins[core.PhysicalCoreIndex])).Value;

                Decimal oneOverGranularity = Decimal.One / granularRatioIndex;
                // This undoes the write-side split: bins 3 at granularity 4 become 0.75, so a read
                // integer ratio of 41 yields 40.25. The result is rounded to two places to match
                // the display values built by GenerateSupportedValueList.
                Decimal convertedValue = Math.Round((Decimal)granularRatioBinValue * oneOverGranularity, 2);

                ratio -= convertedValue;
            }

            return ratio;
        }

        private IList<UInt32> GetMaximimumVoltageTarget(IEnumerable<MailboxReadOutput> mailboxReadValues)
        {

            // The result is indexed by PhysicalCoreIndex in PopulatePerCoreVoltageControls. It
            // must hold one entry per core, in core order.
            return mailboxReadValues.Where(v => MailboxFieldId.ProcessorVoltageOverrideMaximum.Contains(v.FieldId)).Select(v => v.Value).ToList();
        }

        private void PopulatePerCoreVoltageControls(IList<MailboxReadOutput> mailboxReadValues, bool isInit, IList<UInt32> maxVoltageOverride)
        {
            UInt32 overallMinimumValue = 512;
            UInt32 overallMaximumValue = 2048;
            // This Decimal constructor gives Decimal.MinValue. It serves as a "no core seen yet"
            // marker that no display value can equal.
            Decimal activeValue = new Decimal(-1, -1, -1, true, 0);

            var mailboxVoltageOverrides = mailboxReadValues.Where(v => MailboxFieldId.ProcessorCoreVoltageOverride.Contains(v.FieldId)).ToList();

            List<MailboxReadOutput> floorValues = null;

            floorValues = mailboxReadValues.Where(x => MailboxFieldId.ProcessorCoreVoltageOverrideFloor.Contains(x.FieldId)).ToList();            

            // Iterate Through All Physical Cores Once
            // Read Voltage Targets First As They Need To Be Used For Voltage Offsets
            foreach (CoreInformation core in platformInfo.Cores.PhysicalCores)
            {
                var physicalCoreIndex = core.PhysicalCoreIndex;

                // Highest possible in hex won't be needed to be -1
                maxVoltageOverride[physicalCoreIndex] = maxVoltageOverride[physicalCoreIndex] - 1;

                uint controlId;
                if (core.Arch == CoreArchitecture.PerformanceCore)
                {
                    controlId = ControlIdHelper.ProcessorCoreVoltageOverride[core.ArchPhysicalCoreIndex];
                }
                else
                {
                    controlId = ControlIdHelper.EfficientCoreVoltageOverrides[core.ArchPhysicalCoreIndex];
                }

                var currentVoltage = this.PopulatePerCoreVoltageControl(controlId, core.PhysicalCoreIndex, maxVoltageOverride[physicalCoreIndex], isInit, mailboxVoltageOverrides, floorValues);
                if (currentVoltage != null)
                {
                    // if the data was all zeros then remove all other values since those are invalid
                    // NOTE: This is a hack for TPM, would be better instead to log errors but for a single TPM side
                    //       effect (which is a warning) it is much much safer not to do that
                    if (currentVoltage.ValueMapping.Count() == 1 && currentVoltage.ValueMapping.First().WriteValue == 0)
                    {
                        overallMinimumValue = currentVoltage.ValueMapping.First().WriteValue;
                        overallMaximumValue = currentVoltage.ValueMapping.First().WriteValue;
                    }
                    else if (!(overallMinimumValue == 0 && overallMaximumValue == 0))
                    {
                        // Voltage Offsets Need To Be Using Minimum Allowable Value Amongst All Target Cores
                        // Find Minimum Non Zero One For Write Functionality
                        overallMinimumValue = Math.Max(overallMinimumValue, currentVoltage.ValueMapping.Where(x => !x.WriteValue.Equals((UInt32)0)).Select(x => x.WriteValue).Min());
                        overallMaximumValue = Math.Min(overallMaximumValue, currentVoltage.ValueMapping.Select(x => x.WriteValue).Max());
                    }

                    // Getting last known currentVoltage (obviously assumes that all cores are the same)
                    activeValue = (activeValue.Equals(new Decimal(-1, -1, -1, true, 0)) || activeValue.Equals(currentVoltage.ActiveValue)) ? currentVoltage.ActiveValue : (decimal)Constants.TuningControlUndefinedValue;
                }
            }

            if (isInit)
            {
                var mappings = this.GetMailboxValueMappingList(this.GetFormattedValueList(this.mailboxAccess.GetFieldInfo(CoreVoltageOverrideFieldId), overallMinimumValue, overallMaximumValue), Decimal.Zero).ToList();
               
                // The zero entry is placed first and the undefined entry last. Both have empty
                // MappedValues, so a raw read never resolves to either of them.
                mappings.Insert(0, new MailboxValueMapping()
                {
                    DisplayValue = Decimal.Zero,
                    WriteValue = 0,
                    MappedValues = new List<uint>()
                });

                // Add in Undefined Offset
                var undefinedCoreVoltageOverride = new MailboxValueMapping()
                {
                    DisplayValue = (decimal)Constants.TuningControlUndefinedValue,
                    WriteValue = 0,
                    MappedValues = new List<uint>()
                };
                mappings.Add(undefinedCoreVoltageOverride);


                var voltageTarget = new MailboxTuningControl
                {
                    ControlId = ProcessorVoltageOverrideControlId,
                    ActiveValue = activeValue,
                    ReadOnly = false,
                    ValueMapping = mappings
                };
                this.tuningControls.Add(voltageTarget);
            }
            else
            {
                this.activeValues.Add(ProcessorVoltageOverrideControlId, (activeValue));
            }
        }

        private MailboxTuningControl PopulatePerCoreVoltageControl(uint controlId, Int32 physicalCoreIndex, UInt32 maxVoltageOverride, Boolean isInit, IEnumerable<MailboxReadOutput> mailboxVoltageOverrides, IEnumerable<MailboxReadOutput> floorValues)
        {
            uint readValue;
            UInt32 minVoltageOverride = 0;

            if (floorValues != null)
            {
                var floorValue = floorValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreVoltageOverrideFloor[physicalCoreIndex]));
                if (floorValue != null)
                {
                    minVoltageOverride = floorValue.Value;
                }
                else
                {
                    Log.LogError("Could not retrieve floor value for the per core voltage override for core {0}", physicalCoreIndex);
                    // A null result leaves this core out of the overall override range and active
                    // value.
                    return null;
                }
                
            }
            else
            {
                Log.LogError("Could not retrieve floor values for the per core voltage override for core {0}", physicalCoreIndex);
                return null;
            }

            var voltageTarget = mailboxVoltageOverrides.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreVoltageOverride[physicalCoreIndex]));
            if (voltageTarget == null)
            {
                Log.LogError("Could not retrieve data for the per core voltage override for core {0}", physicalCoreIndex);
                return null;
            }
            else
            {
                // A zero override read is shown as the core's floor value.
                readValue = voltageTarget.Value > 0 ? voltageTarget.Value : minVoltageOverride;
               
                if (isInit)
                {
                    UInt32 lowerBound = 512;
                    // The lower bound of 512 is raised to the core's floor only when OCMB floor
                    // values are in use. Otherwise the floor affects only how a zero read is
                    // shown.
                    if (_usingOcmbFloorValues)
                    {
                        //The min voltage voltage offset could be changed by floor setting in UI, so we need to set the highest floor value among OCMB floor values and minVoltageOverride.
                        lowerBound = Math.Max(lowerBound, minVoltageOverride);
                    }

                    List<MailboxValueMapping> mappings = this.GetMailboxValueMappingList(this.GetFormattedValueList(this.mailboxAccess.GetFieldInfo(MailboxFieldId.ProcessorCoreVoltageOverride[physicalCoreIndex]), lowerBound, maxVoltageOverride), Decimal.Zero).ToList();                    

                    // Try to find the index of the core's voltage within the supported mapping values.
                    var currentCoreMapping = mappings.FirstOrDefault(m => m.MappedValues.Contains(readValue));

                    var perCoreVoltage = new MailboxTuningControl
                    {
                        ControlId = controlId, // Extreme Tuning Utility - Intel Extreme Tuning Utility Tuning Control ID
                        ActiveValue = currentCoreMapping != null ? currentCoreMapping.DisplayValue :  mappings.FirstOrDefault().DisplayValue,
                        ReadOnly = false,
                        ValueMapping = mappings
                    };

                    this.tuningControls.Add(perCoreVoltage);
                    return perCoreVoltage;
                }
                else
                {
                    // Refreshes reuse the value list built at start-up. Bounds are not recomputed
                    // after the first population.
                    MailboxTuningControl tc = tuningControls.FirstOrDefault(x => x.ControlId == controlId);

                    if (tc != null)
                    {
                        // Try to find the index of the cores voltage within the supported mapping values.
                        var currentCoreMapping = tc.ValueMapping.FirstOrDefault(m => m.MappedValues.Contains(readValue));

                        // If the current core has a supported value, set it appropriately.
                        var currentValue = currentCoreMapping != null ? currentCoreMapping.DisplayValue : tc.ValueMapping.FirstOrDefault().DisplayValue;
                        
                        // Now that we finally have the current value, set the tc active voltage
                        tc.ActiveValue = currentValue;
                        this.activeValues.Add(controlId, currentValue);
                    }

                    return tc;
                }
            }
        }

        private void PopulatePerCoreVoltageOffsetsControls(IList<MailboxReadOutput> mailboxReadValues, bool isInit)
        {
            var mailboxOffsetFieldInfo = mailboxAccess.GetFieldInfo(CoreVoltageOffsetFieldId);
            UInt32 overallMinimumValue = mailboxOffsetFieldInfo.DataFormat.ValueToBytes(999);
            UInt32 overallMaximumValue = mailboxOffsetFieldInfo.DataFormat.ValueToBytes(-1000);
            Decimal activeValue = new Decimal(-1, -1, -1, true, 0);

            var mailboxVoltageOffsets = mailboxReadValues.Where(v => MailboxFieldId.ProcessorCoreVoltageOffset.Contains(v.FieldId)).ToList();
            List<MailboxReadOutput> floorValues = null;

            floorValues = mailboxReadValues.Where(x => MailboxFieldId.ProcessorCoreVoltageOffsetFloor.Contains(x.FieldId)).ToList();            

            // Iterate Through All Physical Cores Once.
            foreach (CoreInformation core in platformInfo.Cores.PhysicalCores)
            {
                var physicalCoreIndex = core.PhysicalCoreIndex;

                uint controlId;
                if (core.Arch == CoreArchitecture.PerformanceCore)
                {
                    controlId = ControlIdHelper.ProcessorCoreVoltageOffset[core.ArchPhysicalCoreIndex];
                }
                else
                {
                    controlId = ControlIdHelper.EfficientCoreVoltageOffsets[core.ArchPhysicalCoreIndex];
                }

                MailboxFieldInfo offsetField = this.mailboxAccess.GetFieldInfo(MailboxFieldId.ProcessorCoreVoltageOffset[physicalCoreIndex]);
                
                var voltageOffset = this.PopulatePerCoreVoltageOffsetControl(controlId, core.PhysicalCoreIndex, isInit, mailboxVoltageOffsets, floorValues);
                if (voltageOffset != null)
                {
                    // Voltage Offsets Need To Be Using Minimum Allowable Value Amongst All Target Cores
                    overallMaximumValue = offsetField.DataFormat.Max(overallMaximumValue, offsetField.DataFormat.Min(voltageOffset.ValueMapping.Select(x => x.WriteValue)));
                    overallMinimumValue = offsetField.DataFormat.Min(overallMinimumValue, offsetField.DataFormat.Max(voltageOffset.ValueMapping.Select(x => x.WriteValue)));
                    activeValue = (activeValue.Equals(new Decimal(-1, -1, -1, true, 0)) || activeValue.Equals(voltageOffset.ActiveValue)) ? voltageOffset.ActiveValue : (decimal)Constants.TuningControlUndefinedValue;
                }
            }

            // Per-core offset display values are scaled by 0.001, while the overall control is
            // not. Multiplying by 1000 brings an agreed per-core value back to the overall
            // control's unit, so -0.050 becomes -50. No core, or disagreeing cores, yield the
            // undefined value.
            activeValue = activeValue.Equals(new Decimal(-1, -1, -1, true, 0)) || activeValue == Constants.TuningControlUndefinedValue ? Constants.TuningControlUndefinedValue : activeValue * 1000.0m;

            if (isInit)
            {
                // The raw bounds are passed crossed, overallMaximumValue as the minimum and
                // overallMinimumValue as the maximum. A multiplier of 1.0 is nonzero and so leaves
                // display values as formatted.
                var voltageOffsetMappings = this.GetMailboxValueMappingList(this.GetFormattedValueList(mailboxOffsetFieldInfo, overallMaximumValue, overallMinimumValue), 1.0m).ToList();


                var undefinedPerCoreOffsetMapping = new MailboxValueMapping()
                {
                    DisplayValue = (decimal)Constants.TuningControlUndefinedValue,
                    WriteValue = 0,
                    MappedValues = new List<uint>()
                };
                voltageOffsetMappings.Add(undefinedPerCoreOffsetMapping);

                // Populate Overall Voltage Offset
                var voltageOffset = new MailboxTuningControl
                {
                    ControlId = ProcessorVoltageOffsetControlId,
                    ActiveValue = activeValue,
                    ReadOnly = false,
                    ValueMapping = voltageOffsetMappings
                };

                this.tuningControls.Add(voltageOffset);
            }
            else
            {
                this.activeValues.Add(ProcessorVoltageOffsetControlId, activeValue);
            }
        }

        private MailboxTuningControl PopulatePerCoreVoltageOffsetControl(uint controlId, Int32 physicalCoreIndex, Boolean isInit, IEnumerable<MailboxReadOutput> mailboxVoltageOffsets, IEnumerable<MailboxReadOutput> floorValues)       
        {
            UInt32 voltageOffset;
            var currentOffset = mailboxVoltageOffsets.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreVoltageOffset[physicalCoreIndex]));
            
            if (currentOffset == null)
            {
                Log.LogError("Could not retrieve data for the per core voltage offset for core {0}", physicalCoreIndex);
                // A null result leaves this core out of the overall offset range and active value.
                return null;
            }
            else
            {
                voltageOffset = currentOffset.Value;

                var offsetField = mailboxAccess.GetFieldInfo(MailboxFieldId.ProcessorCoreVoltageOffset[physicalCoreIndex]);

                // These are the per-core starting bounds. They are passed to GetFormattedValueList
                // in the order max-variable, min-variable.
                UInt32 minVoltageOffset = offsetField.DataFormat.ValueToBytes(999);
                UInt32 maxVoltageOffset = offsetField.DataFormat.ValueToBytes(-1000);

                // Check if we have an OCMB Floor Value, and use it as the limit if so.
                if (floorValues != null && _usingOcmbFloorValues)
                {
                    var floorValue = floorValues.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreVoltageOffsetFloor[physicalCoreIndex]));
                    if (floorValue != null)
                    {
                        // The OCMB floor replaces the bound passed as the raw minimum below. The
                        // floor therefore becomes the lower end of this core's offset list.
                        maxVoltageOffset = floorValue.Value;
                    }
                }


                // The new decimal(1, 0, 0, false, 3) is 0.001. Per-core offset display values are
                // the formatted values times 0.001.
                IEnumerable<MailboxValueMapping> mappings = this.GetMailboxValueMappingList(this.GetFormattedValueList(offsetField, maxVoltageOffset, minVoltageOffset), new decimal(1, 0, 0, false, 3)).ToList();
                var currentCoreMapping = mappings.FirstOrDefault(m => m.MappedValues.Contains(currentOffset.Value));

                if (isInit)
                {
                    var perCoreVoltageOffset = new MailboxTuningControl
                    {
                        ControlId = controlId, // IETU - Intel Extreme Tuning Utility Tuning Control ID
                        ActiveValue = currentCoreMapping != null ? currentCoreMapping.DisplayValue : mappings.FirstOrDefault().DisplayValue,
                        ReadOnly = false,
                        ValueMapping = mappings
                    };

                    this.tuningControls.Add(perCoreVoltageOffset);
                    return perCoreVoltageOffset;
                }
                else
                {
                    MailboxTuningControl tc = this.tuningControls.FirstOrDefault(x => x.ControlId == controlId);
                    if (tc != null)
                    {
                        // Try to find the index of the cores voltage within the supported mapping values.
                        var currentCoreOffset = tc.ValueMapping.FirstOrDefault(m => m.MappedValues.Contains(voltageOffset));

                        // If the current core has a supported value, set it appropriately.
                        var currentValue = currentCoreOffset != null ? currentCoreOffset.DisplayValue : tc.ValueMapping.FirstOrDefault().DisplayValue;

                        // Now that we finally have the current value, set the tc active voltage
                        tc.ActiveValue = currentValue;
                        this.activeValues.Add(controlId, currentValue);
                    }

                    return tc;
                }
            }
        }

        private void PopulatePerCoreVoltageModeControls(IList<MailboxReadOutput> mailboxReadValues, bool isInit)
        {
            var mailboxVoltageModes = mailboxReadValues.Where(v => MailboxFieldId.ProcessorCoreVoltageMode.Contains(v.FieldId)).ToList();

            // Iterate Through All Physical Cores Once.
            foreach (CoreInformation core in this.platformInfo.Cores)
            {
                uint controlId;
                if (core.Arch == CoreArchitecture.PerformanceCore)
                {
                    controlId = ControlIdHelper.ProcessorCoreVoltageMode[core.ArchPhysicalCoreIndex];
                }
                else
                {
                    controlId = ControlIdHelper.EfficientCoreVoltageModes[core.ArchPhysicalCoreIndex];
                }

                this.PopulatePerCoreVoltageModeControl(controlId, core.PhysicalCoreIndex, isInit, mailboxVoltageModes);
            }
        }

        private void PopulatePerCoreVoltageModeControl(uint controlId, Int32 physicalCoreIndex, Boolean isInit, IEnumerable<MailboxReadOutput> mailboxVoltageModes)
        {
            var voltageMode = mailboxVoltageModes.FirstOrDefault(r => r.FieldId.Equals(MailboxFieldId.ProcessorCoreVoltageMode[physicalCoreIndex]));
            // A missing read leaves this core without a mode control and without an active value.
            if (voltageMode == null)
            {
                Log.LogError("Could not retrieve data for the per core voltage mode for core {0}", physicalCoreIndex);
            }
            else
            {
                // With granularity 1 the list holds display values 0 and 1. An unmatched read
                // shows as 0.
                UInt32 overallMinimumValue = 0;
                UInt32 overallMaximumValue = 1;
                IEnumerable<MailboxValueMapping> mappings = this.GetMailboxValueMappingList(GenerateSupportedValueList(8, overallMaximumValue, overallMinimumValue), Decimal.Zero);
                MailboxValueMapping valueFound = mappings.FirstOrDefault(m => m.MappedValues.Contains(voltageMode.Value));

                Decimal currentVoltageMode = valueFound != null ? valueFound.DisplayValue : mappings.FirstOrDefault().DisplayValue;

                if (isInit)
                {
                    this.tuningControls.Add(new MailboxTuningControl
                    {
                        ControlId = controlId,
                        ActiveValue = currentVoltageMode,
                        ReadOnly = false,
                        ValueMapping = mappings
                    });
                }
                else
                {
                    MailboxTuningControl tc = this.tuningControls.FirstOrDefault(x => x.ControlId == controlId);
                    if (tc != null)
                        tc.ActiveValue = currentVoltageMode;

                    this.activeValues.Add(controlId, currentVoltageMode);
                }
            }
        }

        /// <summary>
        /// Returns a Dictionary of all the available active command IDs
        /// with their corresponding Active Values.
        /// </summary>
        /// <returns> A dictionary containing the Control ID's and active values</returns>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            // Without support or with turbo off, the last map is returned unchanged, which may be
            // empty. The caller receives the live dictionary, which later calls refresh in place.
            if (this.supported && platformInfo.TurboIsEnabled)
            {
                if (activeValues.Count() > 0)
                {
                    // Dictionary.Add throws on a duplicate key, so the map is emptied before every
                    // refresh. Each control ID may be added only once per pass.
                    activeValues.Clear();
                }

                PopulateHardwareAccessInfo(false);
            }

            return this.activeValues;
        }
        #endregion // Hardware Access Interface

        #region Favored Core Write Helpers

        // Which control IDs all map to a single mailbox area
        // e.g. Even though there are 6 lists of ratio limits
        // on different mailbox areas, they all map to one (for now)
        private List<List<uint>> LinkedControlIds
        {
            get
            {
                // The groups are built once per instance. Index 0 is always the ratio limit,
                // followed by offset, override and mode for the same core. The voltage lists must
                // be at least as long as the ratio lists.
                if (__linkedControlIds == null)
                {
                    __linkedControlIds = new List<List<uint>>();
                    int index = 0;
                    foreach (var id in ControlIdHelper.ProcessorCoreRatioLimit)
                    {
                        List<uint> controlIdsOnOneCore = new List<uint>()
                    {
                        id, 
                        ControlIdHelper.ProcessorCoreVoltageOffset.ElementAt(index),
                        ControlIdHelper.ProcessorCoreVoltageOverride.ElementAt(index),
                        ControlIdHelper.ProcessorCoreVoltageMode.ElementAt(index)
                    };
                        this.__linkedControlIds.Add(controlIdsOnOneCore);
                        index++;
                    }

                    index = 0;
                    foreach (var id in ControlIdHelper.EfficientCoreRatioLimits)
                    {
                        List<uint> controlIdsOnOneCore = new List<uint>()
                    {
                        id,
                        ControlIdHelper.EfficientCoreVoltageOffsets.ElementAt(index),
                        ControlIdHelper.EfficientCoreVoltageOverrides.ElementAt(index),
                        ControlIdHelper.EfficientCoreVoltageModes.ElementAt(index)
                    };
                        this.__linkedControlIds.Add(controlIdsOnOneCore);
                        index++;
                    }
                }
                return __linkedControlIds;
            }
        }

        /// <summary>
        /// This is to add extra information to write for favored core and non-favored core ratio limits
        /// It includes the extra is all other corresponding ratios for all cores and currently other voltage control IDs
        /// </summary>
        /// <param name="controlId">The control ID being written.</param>
        private void AddLinkedControlsToTentativeWriteList(uint controlId)
        {
            // If we are writing one of these then we need to include others from the list
            foreach (var idList in this.LinkedControlIds)
            {
                // For each group holding controlId, the other members are queued with their
                // current ActiveValue. Controls without a tuning control are skipped. Linked
                // entries build up until apply or reset, and each one also updates
                // _mailboxIdToControlId.
                if (idList.Contains(controlId))
                {
                    // Add Linked Control Ratios
                    foreach (var otherId in idList)
                    {
                        if (otherId != controlId)
                        {
                            var control = this.tuningControls.FirstOrDefault(x => x.ControlId == otherId);
                            if (control != null)
                            {
                                var c = _controlIdToWriteActionMapping[otherId];
                                c.WriteAction(control, control.ActiveValue, c.Core, _tentativeWriteList);

                            }
                        }
                    }
                }
            }
        }
        #endregion // Favored Core Write Helpers
    }
}
