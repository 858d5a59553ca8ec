namespace BravaRex.HardwareAccess
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using BravaRex.Common;
    using BravaRex.HardwareAccessInterfaces;
    using BravaRex.HardwareServices;

    using Microsoft.Practices.Unity;

    /// <summary>
    /// This class provides Hardware Access to Turbo Ratio Limit Controls, which are used to configure the Maximum Turbo
    /// Processor core ratio value for various active core counts.
    /// </summary>
    public class HswTurboRatioControls : IHardwareAccessDevice
    {
        /// <summary>
        /// Writes to the MMIO register touch only its low byte, while reads fetch the full 32-bit
        /// register.
        /// </summary>
        private const uint TurboDataWidthInBytes = 1;
        private const uint RegDataWidthInBytes = 4;
        /// <summary>
        /// The ratio sits in the low 8 bits of the MMIO register. A value of 0xFF there means no
        /// limit.
        /// </summary>
        private const uint MchBarDataMask = 0xFF;

        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IOcMailboxAccess mailboxAccess;
        private readonly IMchBarService mmioService;

        private bool supported;

        private bool msrTurboRatioLock;

        private bool mmioTurboRatioLock;

        private bool processorRatioSettable;

        private readonly List<TuningControlData> tuningControls = new List<TuningControlData>();
        /// <summary>
        /// These start at 0xFFFFFFFF so that the first Math.Min in the core loop takes that core's
        /// value. If the loop runs zero times, the processor core ratio control is published with
        /// these starting values.
        /// </summary>
        private decimal processorRatioActive = 0xFFFFFFFF;
        private decimal processorRatioDefault = 0xFFFFFFFF;
        private decimal processorRatioAtBoot = 0xFFFFFFFF;
        /// <summary>
        /// This starts at 0 so that the first Math.Max takes the first core's minimum.
        /// </summary>
        private uint processorRatioMinValue;
        private uint processorRatioMaxValue = 0xFFFFFFFF;

        /// <summary>
        /// Initializes a new instance of the <see cref="HswTurboRatioControls"/> class.
        /// </summary>
        /// <param name="msrAccess">An MSR Access interface</param>
        /// <param name="mailboxAccess">An OC Mailbox Access interface</param>
        /// <param name="platformInfo">A platform information interface</param>
        /// <param name="mmioService">An MMIO Service interface</param>
        public HswTurboRatioControls(IMsrAccess msrAccess, IOcMailboxAccess mailboxAccess, IPlatformInformation platformInfo, IMchBarService mmioService)
        {
            // All four services are required. Initialize and Write use them without further null
            // checks.
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            Contract.Assert(mmioService != null, "mmioService must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            this.mailboxAccess = mailboxAccess;
            this.mmioService = mmioService;
        }

        #region IHardwareAccessDevice implementation
        /// <summary>
        /// Gets a value indicating whether or not this device supplies default tuning control values
        /// </summary>
        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether or not this device is capable of processing commands
        /// and quickly returning results
        /// </summary>
        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether or not this device supports promiscuous listening.
        /// </summary>
        /// <remarks>
        /// A promiscuous listener accepts write requests for controls that
        /// it doesn't own. This is used for hardware accesses with implicit dependencies.
        /// </remarks>
        public bool PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a collection of TuningControlData objects, indicating the controls
        /// that this device supports.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                return this.tuningControls;
            }
        }

        /// <summary>
        /// Initialize this component after construction.
        /// </summary>
        [InjectionMethod]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Turbo ratio controls need to be done differently than this")]
        public void Initialize()
        {
            // Only these four families get controls. For any other family the list stays empty and
            // Write returns NotMine.
            this.supported = this.platformInfo.ProcessorFamily == ProcessorFamily.Core_HaswellClient ||
                             this.platformInfo.ProcessorFamily == ProcessorFamily.Core_HaswellULT ||
                             this.platformInfo.ProcessorFamily == ProcessorFamily.Core_BroadwellClient ||
                             this.platformInfo.ProcessorFamily == ProcessorFamily.Core_BroadwellULT;

            if (this.supported)
            {
                // Returning here leaves the control list empty and skips the "Initialized" log
                // line.
                if (!this.platformInfo.TurboIsEnabled)
                {
                    Log.LogInformation("Turbo-less CPU detected. No Turbo Ratio Limit Controls will be generated.");
                    return;
                }

                Log.LogImportant("Initializing HSW-Based Turbo Ratio Limit Controls");

                // Determine if the Turbo Ratio Limit value is locked
                bool msrPowerRegisterLockFlag = this.msrAccess.ReadMsr(MsrFieldId.Fiadac_CoreTemperature) != 0;
                bool turboIsEnabled = this.platformInfo.IsTurboCapable && this.platformInfo.TurboIsEnabled;
                // The MSR path counts as locked if the lock field reads nonzero or the platform
                // info field reads zero.
                this.msrTurboRatioLock = msrPowerRegisterLockFlag || this.msrAccess.ReadMsr(MsrFieldId.PlatformInfo) == 0;
                // This is cleared before ReadMmioValue, which sets it only when the register read
                // succeeds.
                this.mmioTurboRatioLock = false;

                // Obtain MMIO TURBO_RATIO_LIMIT value
                uint mmioValue = MchBarDataMask;
                this.ReadMmioValue(ref mmioValue);

                // Obtain MSR TURBO_RATIO_LIMIT values for each core
                // Core data keys are 1 based, not 0 based
                Dictionary<uint, ulong> coreRatioLimits = this.MsrReadValues();

                // Read MSR limit values to establish capability max the MSR value
                uint maxMsrValue = (uint)this.msrAccess.ReadMsr(MsrFieldId.Fiadac_CurrentConfigCpu);
                uint minMsrValue = (uint)this.msrAccess.ReadMsr(MsrFieldId.Fiadac_CurrentVoltageCpu);

                // Obtain the mailbox MAX_NON_TURBO_LIM_RATIO value
                uint mailboxActiveValue;
                bool overclockLockFlag = this.ReadMailboxValues(out mailboxActiveValue);

                // Obtain the OcMailboxReadMaxTurboRatioLim() Fused Max value
                uint maxRatio = this.mailboxAccess.ReadMailboxValue(MailboxFieldId.ProcConfigRatio);
                uint bigMailboxData = this.mailboxAccess.ReadWholeMailboxValue(MailboxFieldId.Reserved1);

                // Check to see if it's possible to set the active value adjustable
                // For this to be true we not only need the unlocked flag, but also the MSR/MMIO values need to be unlocked
                bool isSettable = this.platformInfo.IsUnlockedPart && turboIsEnabled && (!this.msrTurboRatioLock || !this.mmioTurboRatioLock);

                // Loop over the number of cores in the system and create a TuningControl for each one
                // It is assumed that the number of cores on the processor will always be 1/0 based
                Dictionary<uint, ulong>.KeyCollection sortedKeys = coreRatioLimits.Keys;

                // The default to start when constructing the control
                uint controlId = TurboRatioLimitControlIds.TurboRatioLimit1Default;

                for (uint currentCoreNum = 1; currentCoreNum <= sortedKeys.Count; currentCoreNum++)
                {
                    // Get the current Turbo Ratio Limit value for this core
                    // It is possible that the requested core will not exist in the dictionary
                    // If this occurs, just use zero as the current value
                    ulong currentValue = mailboxActiveValue;
                    // The keys run from 1 to N without gaps, so each lookup here finds its core.
                    // currentValue keeps the raw MSR value, because the clamps below write only to
                    // the dictionary.
                    if (coreRatioLimits.TryGetValue(currentCoreNum, out currentValue))
                    {
                        // If Mailbox value is != 0, use it as an upper limit for each core ratio value
                        if (overclockLockFlag && mailboxActiveValue != 0)
                        {
                            // The clamped value is stored back into the dictionary so that the
                            // lookup for activeValue picks it up.
                            coreRatioLimits[currentCoreNum] = Math.Min(currentValue, mailboxActiveValue);
                        }

                        // If MMIO value is != 0, use it as an upper limit for each core ratio value
                        if (mmioValue != 0)
                        {
                            // Example: a core ratio of 40 with an MMIO value of 38 becomes 38. An
                            // MMIO value of 0 skips this clamp.
                            if (coreRatioLimits[currentCoreNum] > mmioValue)
                            {
                                coreRatioLimits[currentCoreNum] = mmioValue;
                            }
                        }
                    }

                    // Assign proper control ID
                    switch (currentCoreNum)
                    {
                        case 1:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit1Default;
                            break;
                        case 2:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit2Default;
                            break;
                        case 3:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit3Default;
                            break;
                        case 4:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit4Default;
                            break;
                        case 5:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit5Default;
                            break;
                        case 6:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit6Default;
                            break;
                        case 7:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit7Default;
                            break;
                        case 8:
                            controlId = TurboRatioLimitControlIds.TurboRatioLimit8Default;
                            break;
                    }

                    // Identify the maximum value to allow
                    uint maxValue = Math.Min(GetFusedMaxMailboxValue(controlId, bigMailboxData), maxRatio);

                    // Retrieve the currently set (clamped) value for this core, that will be the active value for this control.
                    // The default value is the active value, unless ConfigTDP changes are allowed, in which case it is
                    // based off of the fused max value minus the ConfigTDP levels.
                    ulong activeValue = mailboxActiveValue;
                    // This rereads the value after the mailbox and MMIO clamps above.
                    coreRatioLimits.TryGetValue(currentCoreNum, out activeValue);
                    ulong defaultValue = activeValue;
                    // When NumAllowedOCTurboBins is not -1, the default is derived from the fused
                    // field instead of the active value. Example: a fused ratio of 39 with 2
                    // ConfigTDP levels gives a default of 37.
                    if (this.platformInfo.NumAllowedOCTurboBins != -1)
                    {
                        // Get the ConfigTDP Num Levels
                        int configTdpLevel = (int)this.msrAccess.ReadMsr(MsrFieldId.FiadacConfig1);

                        // Get the fused value from the Overclocking Mailbox
                        uint fusedRatio = this.GetFusedMaxMailboxValue(controlId, bigMailboxData);

                        // In order to calculate the difference between the highest fused ratio and the @n_cores VID based on
                        // the number of levels of Overclocking done with ConfigTDP here is the formula:
                        //     Highest fused Ratio - NUM_CONFIG_LEVELS
                        defaultValue = fusedRatio - (ulong)configTdpLevel;
                    }

                    // Identify Supported Range
                    // Max = fused mailbox maximum
                    // Min = MIN(MSR max value, MSR min value)
                    // If MMIO is locked, Max = MIN(Max, MMIO value)
                    uint activeMax = maxValue;
                    // Example: an MSR max of 35 and an MSR min of 8 give a min of 8.
                    uint activeMin = Math.Min(maxMsrValue, minMsrValue);

                    // This uses the raw MSR value for this core, before the clamps, as the upper
                    // bound.
                    if (!this.mmioTurboRatioLock && this.msrTurboRatioLock)
                    {
                        // If MSR is locked, but MMIO is not, allow MMIO to adjust values
                        activeMax = Math.Min(activeMax, (uint)currentValue);
                        activeMin = minMsrValue;
                    }
                    else if (this.mmioTurboRatioLock)
                    {
                        // MMIO locking trumps MSR locks
                        activeMin = maxMsrValue;
                        if (!this.msrTurboRatioLock)
                        {
                            // Only perform clamping if MSR isn't also providing clamping
                            activeMax = (activeMax < mmioValue || mmioValue == 0) ? activeMax : mmioValue;
                        }
                    }

                    // Set the global maximum value
                    this.processorRatioDefault = Math.Min(this.processorRatioDefault, (decimal)defaultValue);
                    this.processorRatioActive = Math.Min(this.processorRatioActive, (decimal)activeValue);
                    this.processorRatioAtBoot = Math.Min(this.processorRatioAtBoot, (decimal)activeValue);

                    // Set Max/minum supported value
                    this.processorRatioMaxValue = Math.Min(this.processorRatioMaxValue, activeMax);
                    this.processorRatioMinValue = Math.Max(this.processorRatioMinValue, activeMin);

                    // Mark the control as adjustable if the value can be changed and is in a proper range
                    if (isSettable)
                    {
                        // isSettable is the same on every pass, so this only records it once at
                        // least one core exists.
                        this.processorRatioSettable = isSettable;
                    }

                    this.tuningControls.Add(new TuningControlData
                                            {
                                                ControlId = controlId,
                                                Active = (decimal)activeValue,
                                                Default = (decimal)defaultValue,
                                                AtBoot = (decimal)activeValue,
                                                Settable = isSettable,
                                                SupportedValues =
                                                    GenerateSupportedValueList(8, activeMax, activeMin)
                                            });
                }

                // This must run after the core loop because it reads the aggregates built there.
                // Its control is added after the per-core controls.
                ProcessorCoreRatioIntialize();
            }

            // This is logged even when the family is not supported.
            Log.LogImportant("HSW-Based Turbo Ratio Limit Controls Initialized");
        }

        /// <summary>
        /// Installs the "Processor Core Ratio" control
        /// </summary>
        public void ProcessorCoreRatioIntialize()
        {
            this.tuningControls.Add(new TuningControlData
                                {
                                    ControlId = TurboRatioLimitControlIds.ProcessorCoreRatio,
                                    Active = this.processorRatioActive,
                                    Default = this.processorRatioDefault,
                                    AtBoot = this.processorRatioAtBoot,
                                    Settable = this.processorRatioSettable,
                                    SupportedValues =
                                        GenerateSupportedValueList(8, this.processorRatioMaxValue, this.processorRatioMinValue)
                                });
        }

        /// <summary>
        /// Writes the given value to the specified hardware control field
        /// </summary>
        /// <param name="controlId">The target control</param>
        /// <param name="value">The value to write</param>
        /// <returns>A WriteResult value</returns>
        public WriteResult Write(uint controlId, decimal value)
        {
            // Is this control the turbo ratio limit control?
            if (!controlId.IsTurboRatioControl())
            {
                // NotMine lets other devices handle IDs that are not turbo ratio controls.
                return WriteResult.NotMine;
            }

            WriteResult result;
            if (this.supported)
            {
                TuningControlData data = this.tuningControls.FirstOrDefault(v => v.ControlId == controlId);
                // A missing or read-only control is reported as NotMine rather than Failure.
                if (data == null || data.Settable == false)
                {
                    Log.LogWarning("HswTurboRatioControls -> Write operation failed: control {0} does not exist, or is not settable", controlId.ControlIdToString());
                    return WriteResult.NotMine;
                }

                Contract.Assert(data.SupportedValues != null, "SupportedValues collection must not be null");

                // Decimal equality ignores scale, so 38.0 matches 38, but a fractional value such
                // as 38.5 is rejected.
                if (!data.SupportedValues.Contains(value))
                {
                    Log.LogError("HswTurboRatioControls -> Write operation failure: Control {0} does not contain the requested value {1}", controlId.ControlIdToString(), value);
                    return WriteResult.Failure;
                }

                try
                {
                    // Write an MMIO-based value, representing the new Turbo Ratio Limit value
                    if (controlId == TurboRatioLimitControlIds.TurboRatioLimit1Default && this.platformInfo.ProcessorFamily != ProcessorFamily.Core_BroadwellClient && this.platformInfo.ProcessorFamily != ProcessorFamily.Core_BroadwellULT)
                    {
                        // Get the MMIO Turbo Ratio Limit register lock status
                        uint readData = this.mmioService.ReadMchBarOffset(MchBarOffset.TurboRatioLimitValue, RegDataWidthInBytes);

                        // Check to see if MMIO is locked
                        if ((readData >> 31) == 0)
                        {
                            // Only one byte is written, so the lock bit in the upper part of the
                            // register is left untouched.
                            this.mmioService.WriteMchBarOffset(MchBarOffset.TurboRatioLimitValue, (uint)value, TurboDataWidthInBytes);
                        }
                    }

                    // Order depends on if we are trying to increase/decrease the current value
                    if (data.Active > value)
                    {
                        this.WriteMailboxValue(controlId, value);
                        this.WriteMsrValue(controlId, value);
                    }
                    else
                    {
                        this.WriteMsrValue(controlId, value);
                        this.WriteMailboxValue(controlId, value);
                    }

                    // This relies on the enum ordering of ProcessorFamily. Families at or after
                    // BroadwellClient with HWP enabled take this branch.
                    if (this.platformInfo.ProcessorFamily >= ProcessorFamily.Core_BroadwellClient && this.platformInfo.HwpEnabled)
                    {
                        // Update the HWP request and energy performance bias fields on all cores
                        this.msrAccess.WriteMultiCoreMsr(MsrFieldId.IA32_HWP_REQUEST, 0xFFFFFFFFFFFFFFFF, 0x10000FF00, 0xFF00);
                        this.msrAccess.WriteMultiCoreMsr(MsrFieldId.IA32_ENERGY_PERF_BIAS, 0xFFFFFFFFFFFFFFFF, 0x100FF0000, 0xFF0000);
                    }
                    else
                    {
                        // The queried value is moved up one byte before it is written. Example:
                        // 0x24 becomes 0x2400.
                        ulong msrQuerriedValue = this.msrAccess.ReadMsr(MsrFieldId.Fiadac_CoreCount1) << 8;

                        // Write the queried value across all cores
                        this.msrAccess.WriteMultiCoreMsr(MsrFieldId.Fiadac_Name, 0xFFFFFFFFFFFFFFFF, 0x10000FF00, msrQuerriedValue);
                    }

                    // Active changes only after every hardware write has returned. If any write
                    // throws, Active keeps the old value, even though some registers may already
                    // hold the new one.
                    data.Active = value;
                    result = WriteResult.Success;
                }
                catch (Exception e)
                {
                    Log.LogError(e + "HswTurboRatioControls -> Failed during Write Operation");
                    result = WriteResult.Failure;
                }
            }
            else
            {
                return WriteResult.NotMine;
            }

            return result;
        }

        /// <summary>
        /// Returns a TuningControl Value Object for the given ControlID if this hardware service supports reading the requested value
        /// </summary>
        /// <param name="controlID">The target control</param>
        /// <returns>The value of the control</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            // This always returns 0 for every control ID.
            return 0;
        }
        #endregion

        /// <summary>
        /// Generates a list of values supported with the given parameters
        /// </summary>
        /// <param name="bitFieldWidth">Width of the data in bits</param>
        /// <param name="maxValue">Maximum allowed value to be written to this control</param>
        /// <param name="minValue">Minimum allowed value to be written to this control</param>
        /// <returns>List of supported values</returns>
        private static IEnumerable<decimal> GenerateSupportedValueList(ushort bitFieldWidth, uint maxValue, uint minValue)
        {
            Contract.Assert(bitFieldWidth > 0, "bitFieldWidth must be greater than zero");

            List<decimal> supportedValues = new List<decimal>();
            // With the 8-bit width used by every caller, this is 2^8 - 1 = 255.
            double maxPossibleValue = Math.Pow(2, bitFieldWidth) - 1;

            // Determine if the allowed range is restricted
            maxPossibleValue = maxPossibleValue < maxValue ? maxPossibleValue : maxValue;

            // Both bounds are inclusive, so min 8 and max 40 give 33 values. If minValue is above
            // the cap, the list is empty.
            for (uint validValue = minValue; validValue <= maxPossibleValue; validValue++)
            {
                supportedValues.Add(validValue);
            }

            return supportedValues;
        }

        /// <summary>
        /// Reads the TURBO_RATIO_LIMIT value through MMIO
        /// </summary>
        /// <param name="mmioValue">The integer location to read into. This parameter is passed by reference.</param>
        private void ReadMmioValue(ref uint mmioValue)
        {
            try
            {
                // Get the TURBO_RATIO_LIMIT register from MMIO
                uint readData = this.mmioService.ReadMchBarOffset(MchBarOffset.TurboRatioLimitValue, RegDataWidthInBytes);

                // Check to see if the system has MMIO locked (Bit 31 OVERCLOCK_LIMIT_MMIO_LOCK)
                this.mmioTurboRatioLock = (readData >> 31) != 0;

                // Get the [7:0] TURBO_RATIO_LIMIT_VALUE byte
                mmioValue = readData & MchBarDataMask;
                // An all-ones byte is mapped to 0. Callers treat 0 as "no MMIO limit" and skip the
                // clamp.
                mmioValue = mmioValue == MchBarDataMask ? 0 : mmioValue;
            }
            catch (Exception e)
            {
                // On failure, mmioValue and the lock flag keep the values the caller set before
                // the call.
                Log.LogError(e + "Failed to read the Turbo Ratio Limit value from MMIO");
            }
        }

        /// <summary>
        /// Reads the Turbo Ratio Limit lock state from the OC Mailbox
        /// </summary>
        /// <param name="mailboxValue">The mailbox value, always set to zero.</param>
        /// <returns>True if mailbox writing is locked, false otherwise</returns>
        private bool ReadMailboxValues(out uint mailboxValue)
        {
            bool lockFlag = false;
            // The out value is always 0. Only the returned lock flag carries information, and it
            // is false if the read throws.
            mailboxValue = 0;

            try
            {
                // Get the MAX_NON_TURBO_LIM_RATIO value from the OC Mailbox interface
                lockFlag = this.mailboxAccess.ReadMailboxValue(MailboxFieldId.MaxNonTurboLimRatio) != 0;
            }
            catch (Exception e)
            {
                Log.LogError(e + "Failed to read the Turbo Ratio Limit value from OC Mailbox");
            }

            return lockFlag;
        }

        /// <summary>
        /// Build a new dictionary of Msr TURBO_RATIO_LIMIT values. One value for each physical core count
        /// </summary>
        /// <returns>Constructed dictionary</returns>
        private Dictionary<uint, ulong> MsrReadValues()
        {
            Dictionary<uint, ulong> coreRatioLimits = new Dictionary<uint, ulong>();

            // Hardware limitation, only 8 cores are supported
            MsrFieldId msrField = MsrFieldId.Fiadac_CoreCount1;
            // Keys run from 1 to NumPhysicalCpuCores. With zero cores the dictionary is empty and
            // no per-core controls are created.
            for (uint coreCount = 1; coreCount <= this.platformInfo.NumPhysicalCpuCores; coreCount++)
            {
                // Determine which MSR field to read, based off of the core count
                switch (coreCount)
                {
                    case 1:
                        msrField = MsrFieldId.Fiadac_CoreCount1;
                        break;
                    case 2:
                        msrField = MsrFieldId.Fiadac_CoreCount2;
                        break;
                    case 3:
                        msrField = MsrFieldId.Fiadac_CoreCount3;
                        break;
                    case 4:
                        msrField = MsrFieldId.Fiadac_CoreCount4;
                        break;
                    case 5:
                        msrField = MsrFieldId.Fiadac_CoreCount5;
                        break;
                    case 6:
                        msrField = MsrFieldId.Fiadac_CoreCount6;
                        break;
                    case 7:
                        msrField = MsrFieldId.Fiadac_CoreCount7;
                        break;
                    case 8:
                        msrField = MsrFieldId.Fiadac_CoreCount8;
                        break;
                }

                // Add throws on a duplicate key, but each core count is added exactly once.
                coreRatioLimits.Add(coreCount, this.msrAccess.ReadMsr(msrField));
            }

            return coreRatioLimits;
        }

        /// <summary>
        /// Write a value to the OC Mailbox
        /// </summary>
        /// <param name="controlId">The target control</param>
        /// <param name="value">The value to write</param>
        private void WriteMailboxValue(uint controlId, decimal value)
        {
            if (controlId == TurboRatioLimitControlIds.TurboRatioLimit1Default)
            {
                // We only want to perform this override if the OC_Mailbox Turbo Ratio Limits are already saying we're overclocking
                uint readData = this.mailboxAccess.ReadMailboxValue(MailboxFieldId.MaxNonTurboLimRatio);

                // Write the Turbo Ratio Limit value in the OC Mailbox interface
                if (readData > 0)
                {
                    this.mailboxAccess.WriteMailboxValue(MailboxFieldId.RatioDomain, (uint)value);
                }
            }
        }

        private void WriteMsrValue(uint controlId, decimal value)
        {
            // Ensure that the TURBO_RATIO_LIMIT is indeed unlocked
            if (!this.msrTurboRatioLock)
            {
                // Based off of the control ID - we address a different MSR
                MsrFieldId msrField = MsrFieldId.Fiadac_CoreCount1;
                switch (controlId)
                {
                    case TurboRatioLimitControlIds.TurboRatioLimit1Default:
                        msrField = MsrFieldId.Fiadac_CoreCount1;
                        break;
                    case TurboRatioLimitControlIds.TurboRatioLimit2Default:
                        msrField = MsrFieldId.Fiadac_CoreCount2;
                        break;
                    case TurboRatioLimitControlIds.TurboRatioLimit3Default:
                        msrField = MsrFieldId.Fiadac_CoreCount3;
                        break;
                    case TurboRatioLimitControlIds.TurboRatioLimit4Default:
                        msrField = MsrFieldId.Fiadac_CoreCount4;
                        break;
                    case TurboRatioLimitControlIds.TurboRatioLimit5Default:
                        msrField = MsrFieldId.Fiadac_CoreCount5;
                        break;
                    case TurboRatioLimitControlIds.TurboRatioLimit6Default:
                        msrField = MsrFieldId.Fiadac_CoreCount6;
                        break;
                    case TurboRatioLimitControlIds.TurboRatioLimit7Default:
                        msrField = MsrFieldId.Fiadac_CoreCount7;
                        break;
                    case TurboRatioLimitControlIds.TurboRatioLimit8Default:
                        msrField = MsrFieldId.Fiadac_CoreCount8;
                        break;
                }

                Log.LogImportant("Writing MSR for turbo ratio control {0} with value: {1}", controlId, value);

                // Write MSR TURBO_RATIO_LIMIT value
                this.msrAccess.WriteMsr(msrField, (ulong)value);
            }
        }

        /// <summary>
        /// This helper method reads the mailbox data for a different control field id
        /// </summary>
        /// <param name="controlId">The control ID to use for the query</param>
        /// <param name="mailboxData">The mailbox data to check for</param>
        /// <returns>The value in the data mask from the Overclocking mailbox for the control</returns>
        private uint GetFusedMaxMailboxValue(uint controlId, uint mailboxData)
        {
            // The default value in the mailbox (fused value)
            // This is the result of calling OcMailboxReadMaxTurboRatioLim()
            uint maxRatio = this.mailboxAccess.ReadMailboxValue(MailboxFieldId.ProcConfigRatio);

            MailboxFieldInfo info = new MailboxFieldInfo();
            switch (controlId)
            {
                default:
                    return maxRatio;
                case TurboRatioLimitControlIds.TurboRatioLimit1Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.Reserved1);
                    break;
                case TurboRatioLimitControlIds.TurboRatioLimit2Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.PllRatio);
                    break;
                case TurboRatioLimitControlIds.TurboRatioLimit3Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.IccSatAttrCore);
                    break;
                case TurboRatioLimitControlIds.TurboRatioLimit4Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.VfPointOffsetPreMarginCore);
                    break;
                case TurboRatioLimitControlIds.TurboRatioLimit5Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.Reserved3);
                    break;
                case TurboRatioLimitControlIds.TurboRatioLimit6Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.Reserved4);
                    break;
                case TurboRatioLimitControlIds.TurboRatioLimit7Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.CapidCp);
                    break;
                case TurboRatioLimitControlIds.TurboRatioLimit8Default:
                    info = this.mailboxAccess.GetFieldInfo(MailboxFieldId.CapidSys);
                    break;
            }

            // The field is extracted by shifting right by its offset and masking to its length.
            // Example: offset 8 and length 8 turn 0x00002A00 into 0x2A. C# uses only the low five
            // bits of a uint shift count.
            uint data32 = (uint)(mailboxData >> (byte)info.Offset);
            maxRatio = (uint)(data32 & (uint)(Math.Pow(2, info.Length) - 1));

            // Some field lengths are masked differently
            if (info.Length == 0x3F)
            {
                maxRatio = (uint)(data32 & 0x7FFFFFFF);
            }
            else if (info.Length > 0x3F)
            {
                maxRatio = (uint)(data32 & 0xFFFFFFFF);
            }

            return maxRatio;
        }
    }
}
