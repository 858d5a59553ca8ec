namespace BravaRex.HardwareAccess
{
    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;
    using Microsoft.Practices.Unity;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    /// <summary>
    /// This class provides support for the SMI Tunings
    /// </summary>
    public class SmiTuning : IHardwareAccessDevice
    {
        /// <summary>
        /// An SMI hardware service instance
        /// </summary>
        private readonly ISmiHardwareService smiHardwareService;

        /// <summary>
        /// An ACPI tuning init object
        /// </summary>
        private readonly IAcpiHwInit acpiHardwareInit;

        /// <summary>
        /// An MSR access instance
        /// </summary>
        private readonly IMsrAccess msrAccess;

        /// <summary>
        /// A shutdown notification object
        /// </summary>
        private readonly IServiceStateNotification serviceStateNotifier;

        /// <summary>
        /// Watchdog timer
        /// </summary>
        private readonly IWatchdogAccess watchdogAccess;

        /// <summary>
        /// Provides information about the platform where this instance is running
        /// </summary>
        private IPlatformInformation platformInfo;

        /// <summary>
        /// A queue for holding defered SMI operations prior to performing the SMI write
        /// </summary>
        private Dictionary<uint, uint> writeCache = new Dictionary<uint, uint>();

        /// <summary>
        /// External control IDs that represents Core Turbo ratios.
        /// </summary>
        private Dictionary<uint, MsrFieldId> turboControlList = new Dictionary<uint, MsrFieldId>();

        /// <summary>
        /// Storage object for the tuning controls
        /// initialized from the BIOS settings.
        /// </summary>
        private List<TuningControlData> tuningControls = new List<TuningControlData>();

        /// <summary>
        /// Initializes a new instance of the <see cref="SmiTuning"/> class with the provided service instance.
        /// </summary>
        /// <param name="smiService">An SMI hardware service object.</param>
        /// <param name="acpiHwInit">An ACPI HW Init object.</param>
        /// <param name="msraccess">An MSR access object.</param>
        /// <param name="stateNotifier">A shutdown notification object.</param>
        /// <param name="watchdogAccess">The watchdog timer object.</param>
        /// <param name="platformInfo">The platform information</param>
        public SmiTuning(ISmiHardwareService smiService, IAcpiHwInit acpiHwInit, IMsrAccess msraccess, IServiceStateNotification stateNotifier, IWatchdogAccess watchdogAccess, IPlatformInformation platformInfo)
        {
            // All six dependencies are used later without null checks, so each one is asserted
            // here.
            Contract.Assert(smiService != null, "Provided smiService must not be null");
            Contract.Assert(acpiHwInit != null, "Provided acpiHwInit must not be null");
            Contract.Assert(msraccess != null, "Provided msrAccess must not be null");
            Contract.Assert(stateNotifier != null, "Provided stateNotifier must not be null");
            Contract.Assert(watchdogAccess != null, "Provided watchdogAccess must not be null");
            Contract.Assert(platformInfo != null, "platformInfo must not be null");

            this.smiHardwareService = smiService;
            this.acpiHardwareInit = acpiHwInit;
            this.msrAccess = msraccess;
            this.serviceStateNotifier = stateNotifier;
            this.watchdogAccess = watchdogAccess;
            this.platformInfo = platformInfo;

            // RawValues is created empty here so it exists even when Initialize returns early or
            // reads no SMI data.
            RawValues = new Dictionary<uint, uint>();

            // Cached writes reach the hardware only through this handler. Write itself never
            // touches SMI.
            serviceStateNotifier.OnServiceShutDown += OnServiceShutdown;

            // The turbo map must be filled before Initialize runs, because Initialize checks it
            // for every SMI entry. Dictionary.Add throws on a repeated control id, so each id may
            // appear only once in that list.
            SetUpTurboControlList();
        }

        /// <summary>
        /// Gets a value indicating whether the device
        /// provides real-time data.
        /// </summary>
        public bool IsRealTimeDevice
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device
        /// provides a default value for the tuning controls
        /// supported by the class.
        /// </summary>
        public bool SuppliesDefaultValue
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the device is a listener
        /// and supports an alternate interface
        /// </summary>
        public bool PromiscuousListener
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Gets a collection of TuningControlData objects.
        /// This property shall return null for devices that do not support this capability.
        /// </summary>
        /// <returns>An enumerable collection of TuningControlObjects representing the supported tuning controls.</returns>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                return this.tuningControls;
            }
        }

        /// <summary>
        /// Gets the list of raw values from the structure.
        /// </summary>
        public Dictionary<uint, uint> RawValues
        {
            get;
            private set;
        }

        /// <summary>
        /// Unity initialization method.
        /// Once Unity has instantiated a copy of this class, it will call this method before anything
        /// else in the class is called. This will give us the opportunity to get our hardware set
        /// up for operation and to query for required data.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "can not avoid adding one more condition to this category")]
        [InjectionMethod]
        public void Initialize()
        {
            Log.LogImportant("Initializing SMI Tuning");

            // Without ACPI control definitions no SMI entry could be matched. In that case the SMI
            // addresses are never set and TuningControls stays empty.
            if (!this.acpiHardwareInit.AvailableControls.Any())
            {
                Log.LogInformation("No ACPI controls defined - skipping initialization of SMI tuning subsystem");
                return;
            }

            // Pull in the BIOS data from the platform.
            IEnumerable<SmiSettingEntry> settingEntryList = new List<SmiSettingEntry>();
            try
            {
                // Both SMI addresses come from the ACPI init data and are set on the service
                // before the buffer is read.
                uint smiAddress = this.acpiHardwareInit.SmiAddress;
                this.smiHardwareService.SetSmiAddress(smiAddress);

                uint smiPhysAddress = this.acpiHardwareInit.SmiPhysicalAddress;
                this.smiHardwareService.SetSmiPhysicalAddress(smiPhysAddress);

                // Read the entire buffer such that we have current values available.
                byte[] buffer = this.smiHardwareService.ReadValues();
                // A null buffer, or any exception in this block, leaves settingEntryList empty.
                // The loop below then adds no controls, and Initialize still completes.
                if (buffer == null)
                {
                    Log.LogError("Unable to retrieve SMI data from SMI service");
                }
                else
                {

                    // Parse the data into a list of SMI entries 
                    settingEntryList = SmiHardwareSerialization.FromReadValues(buffer);
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("Failed to complete an SMI read");
                Log.LogWarning(ex);

            }

            // each entry is a control/value pair. The control id and value need to be looked up in the composite
            // ACPI Init structure that was obtained from the HW service.
            // If there is a matching control details entry, we'll be able to get the associated
            // min, max, stepping, and supported values for that specific entry.
            this.platformInfo.IsRealTimeMemoryEnabled = false;

            // The real-time memory flag was cleared just above. It ends up true only if this read
            // contains the toggle entry, so an empty list leaves it false.
            foreach (SmiSettingEntry entry in settingEntryList)
            {
                // SPECIAL HANDLING: check for RTM Enable/Disable toggle
                // Its presence marks real time memory as enabled on this platform.
                if (entry.ControlId == (uint)XtuControlIds.RealTimeMemorySystemAgentEnable)
                {
                    this.platformInfo.IsRealTimeMemoryEnabled = true;
                    Log.LogInformation(
                        "Real Time Memory Enable/Disable toggle control data received from BIOS. control id - {0}, Value - {1}",
                        entry.ControlId.ToString(),
                        entry.SettingValue.ToString());
                }

                // Raw values are recorded before any validation, so RawValues also holds entries
                // that are skipped below. For a repeated control id, the last value wins.
                this.RawValues[entry.ControlId] = entry.SettingValue;

                // FirstOrDefault takes the first ACPI definition for the id. Entries with no
                // definition are logged and skipped.
                AcpiHardwareControlData initData = this.acpiHardwareInit.AvailableControls.FirstOrDefault(v => v.ControlId == entry.ControlId);
                if (initData == null)
                {
                    Log.LogWarning(
                        "- Setting entry defined for control id {0}, but valid initialization data could not be found for it.",
                        ControlIdHelper.ControlIdToString(entry.ControlId));

                    // No further processing for this entry can occur because we don't know anything about it.
                    continue;
                }

                // A turbo ratio control whose MSR field is not valid on this platform is dropped
                // entirely, not just made read-only.
                if (this.turboControlList.ContainsKey(initData.ControlId) && !this.msrAccess.IsMsrValidForThisPlatform(this.turboControlList[initData.ControlId]))
                {
                    Log.LogError("Found invalid turbo ratio control that is unsupported on this platform: {0}", ControlIdHelper.ControlIdToString(initData.ControlId));
                    continue;
                }

                Contract.Assert(initData.SupportedValues != null, "Supported values collection must not be null");

                // Every SMI control is reported as settable and reboot-required. Write only caches
                // the value, and the SMI write happens at service shutdown.
                TuningControlData tuningData = new TuningControlData
                {
                    ControlId = entry.ControlId,
                    RebootRequired = true,
                    Settable = true,
                    SupportsDynamicMode = initData.SupportsDynamicMode,
                    SupportedValues = initData.SupportedValues.Select(v => v.DisplayValue)
                };

                // The default is matched by hardware value against DefaultBiosValue. If that value
                // is not in the supported set, the control is reported to ControlValidationManager
                // and not exposed at all.
                AcpiHardwareControlSetting defaultSetting = initData.SupportedValues.FirstOrDefault(v => v.HardwareValue == initData.DefaultBiosValue);
                if (defaultSetting == null)
                {
                    ControlValidationManager.Add(entry.ControlId, ValidationErrorType.ValueNotSupported, "Default value is not in the supported value set");
                    Log.LogWarning("- Default value for control id {0} of 0x{1:X8} could not be found in the supported values list", ControlIdHelper.ControlIdToString(entry.ControlId), initData.DefaultBiosValue);

                    // No further processing for this entry can occur because we don't know anything about it.
                    continue;
                }

                // lookupValue starts as the SMI value. Only the dynamic-mode marker 0xFFFFFFFE on
                // a control without dynamic mode support is replaced by DefaultBiosValue. On a
                // dynamic-mode control the marker is looked up unchanged, so it must appear in
                // SupportedValues.
                uint lookupValue = entry.SettingValue;

                // Check for the dynamic mode value, and check for it
                // on the control as well as what was provided. If they are not the same, 
                // back down to the default
                if (lookupValue == 0xFFFFFFFEU)
                {
                    if (tuningData.SupportsDynamicMode == false)
                    {
                        Log.LogError("Legacy HW Control mode value found on SMI for control and the control is not marked as supporting dynamic mode: {0}", ControlIdHelper.ControlIdToString(tuningData.ControlId));
                        lookupValue = initData.DefaultBiosValue;
                    }
                }

                AcpiHardwareControlSetting activeSetting = initData.SupportedValues.FirstOrDefault(v => v.HardwareValue == lookupValue);

                if (activeSetting == null)
                {
                    // Special case: We used to allow DMI significant ratio and flex ratio settings in 0.05 step.  
                    // In later bios revisions, we adjusted to 1.0 interval. However, 0.05 step values could be 
                    // from saved bios profile in SMI. To prevent savedef crash during updating FW scenario, we will 
                    // ignore 0.05 step value and set it to normal int type value here.
                    if (entry.ControlId == 47U || entry.ControlId == 48U)
                    {
                        // With Precision 0 the stored value is divided by 1000 and truncated:
                        // 25000 becomes 25, and 25050 also becomes 25. With any other precision
                        // the same value is simply retried.
                        uint newValue = (initData.Precision == 0) ? (lookupValue / 1000) : lookupValue;

                        activeSetting = initData.SupportedValues.FirstOrDefault(v => v.HardwareValue == newValue);
                    }

                    if (activeSetting == null)
                    {
                        // The validation message reports the original SMI value, not the rescaled
                        // one.
                        ControlValidationManager.Add(entry.ControlId, ValidationErrorType.ActiveValueNotSupported, string.Format("SMI Active value ({0:x}h - {0}) is not supported", entry.SettingValue));
                        Log.LogWarning("- Setting value for control id {0} of 0x{1:X8} could not be found in the supported values list", ControlIdHelper.ControlIdToString(entry.ControlId), entry.SettingValue);

                        // No further processing for this entry can occur because we don't know anything about it.
                        continue;
                    }
                }

                tuningData.Default = defaultSetting.DisplayValue;
                tuningData.Active = activeSetting.DisplayValue;

                Log.LogImportant("+ SMI setting for control id {0} initialized, Default = {1}, Active = {2}", ControlIdHelper.ControlIdToString(entry.ControlId), tuningData.Default, tuningData.Active);

                // Control 80 stays visible but read-only when the EnRegLinkSmbus field reads zero.
                // An unsigned value cannot be below zero, so this test is an equality check.
                if (tuningData.ControlId == 80U && this.msrAccess.ReadMsr(MsrFieldId.EnRegLinkSmbus) <= 0UL)
                {
                    tuningData.Settable = false;
                }

                // Only entries that passed every check above are added here, each with a matched
                // default and active display value.
                this.tuningControls.Add(tuningData);
            }

            Log.LogImportant("SMI Tuning Initialized");
        }

        /// <summary>
        /// Cache a write request in the write cache.
        /// </summary>
        /// <param name="controlId">The control to write</param>
        /// <param name="value">The value to write</param>
        /// <returns>A write result indicating success</returns>
        public TuningResult Write(uint controlId, decimal value)
        {
            // don't cache controls that don't exist
            TuningControlData tuningControl = this.tuningControls.FirstOrDefault(v => v.ControlId == controlId);
            // Only controls exposed by Initialize can be cached. Anything else returns
            // NotSupported and leaves the cache unchanged.
            if (tuningControl == null)
            {
                return new TuningResult(controlId, TuningErrorCode.NotSupported);
            }

            // get the control meta data for the incoming valu
            AcpiHardwareControlData controlData = this.acpiHardwareInit.AvailableControls.Single(v => v.ControlId == controlId);
            // The display value must equal a supported DisplayValue exactly, as a decimal, with no
            // rounding to the nearest step. The Single call above throws if AvailableControls
            // lists this id more than once.
            AcpiHardwareControlSetting valueData = controlData.SupportedValues.FirstOrDefault(v => v.DisplayValue == value);
            if (valueData == null)
            {
                Log.LogError("- Write cache failure for {0}: no supported value found for associated value of {1}", ControlIdHelper.ControlIdToString(controlId), value);
                return new TuningResult(controlId, TuningErrorCode.NotSupported);
            }

            Log.LogImportant("SMI Write Cached {0} -> 0x{1:X8}", ControlIdHelper.ControlIdToString(controlId), valueData.HardwareValue);
            // Writing the same control again replaces its cached value, so only the last value per
            // control is sent at shutdown.
            this.writeCache[controlId] = valueData.HardwareValue;
            // Success only means the value was cached. The hardware write happens later in
            // OnServiceShutdown.
            return new TuningResult(controlId, TuningErrorCode.Success);
        }

        /// <summary>
        /// Display result from tuning control.
        /// </summary>
        /// <param name="controlID">Tuning control id.</param>
        /// <returns>The value for the requested control from the device.</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        /// <summary>
        /// An event handler that performs the cache to SMI write operation.
        /// </summary>
        /// <param name="sender">The event publisher. Not used here.</param>
        /// <param name="e">The payload our caller provided. Not used here.</param>
        internal void OnServiceShutdown(object sender, EventArgs e)
        {
            Log.LogImportant("SMI Write Cache received service shutdown notification");

            // SMI write
            if (this.writeCache.Count > 0)
            {
                Log.LogImportant("SMI Write Cache contains {0} changes. Performing SMI write.", this.writeCache.Count);
                try
                {
                    // All cached controls go out as one serialized buffer in a single WriteValues
                    // call. The cache is not cleared afterwards.
                    IEnumerable<SmiSettingEntry> writeList = this.writeCache.Select(v => new SmiSettingEntry { ControlId = v.Key, SettingValue = v.Value });
                    byte[] buffer = SmiHardwareSerialization.ToReadValues(writeList);
                    this.smiHardwareService.WriteValues(buffer);
                }
                catch (Exception ex)
                {
                    Log.LogError(ex + "Unexpected failure performing an SMI write.");
                }

                // The watchdog is armed for the next boot whenever the cache held changes, even
                // when the write above threw.
                this.watchdogAccess.StartWatchdogTimerDuringNextBoot();
            }
            else
            {
                Log.LogInformation("No changes in SMI Write Cache. No SMI write will be performed.");
            }
        }

        /// <summary>
        /// A method that configures the list of "Turbo" controls that are unsupported
        /// on individual SKUs.
        /// </summary>
        private void SetUpTurboControlList()
        {
            // These controls make a direct assignment of the entire MSR field that they
            // are applied to and match the controls in the SMI list that indicate they
            // are turbo controls that we need to check for inclusion on this platform.
            this.turboControlList.Add(29U, MsrFieldId.TargetRatioClk3Increment1);
            this.turboControlList.Add(30U, MsrFieldId.TargetRatioClk3Increment2);
            this.turboControlList.Add(31U, MsrFieldId.TargetRatioClk3Increment3);
            this.turboControlList.Add(32U, MsrFieldId.TargetRatioClk3Increment4);
            this.turboControlList.Add(42U, MsrFieldId.TargetRatioClk4Increment1);
            this.turboControlList.Add(43U, MsrFieldId.TargetRatioClk4Increment2);
            this.turboControlList.Add(96U, MsrFieldId.TargetRatioClkSecondbInc1);
            this.turboControlList.Add(97U, MsrFieldId.TargetRatioClkSecondbInc2);
            this.turboControlList.Add(107U, MsrFieldId.TargetRatioClk13Increment);

            // These fields do not make a direct assignment of the entire MSR field and are
            // therefore not able to be serviced by the base SMI Tuning class.
            // We map them all to the TAR_LLCVIRMIN_VMIN092_RATIO field.
            this.turboControlList.Add(108U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            // Ids 108 and 218 to 225 all share one MSR field, so their platform check rests on
            // that single field.
            this.turboControlList.Add(218U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            this.turboControlList.Add(219U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            this.turboControlList.Add(220U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            this.turboControlList.Add(221U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            this.turboControlList.Add(222U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            this.turboControlList.Add(223U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            this.turboControlList.Add(224U, MsrFieldId.TarLlcVirMinVmin092Ratio);
            this.turboControlList.Add(225U, MsrFieldId.TarLlcVirMinVmin092Ratio);
        }
    }
}
