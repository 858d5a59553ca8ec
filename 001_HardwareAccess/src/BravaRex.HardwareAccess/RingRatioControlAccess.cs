using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using BravaRex.Common;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Device driver used to get and set ring ratio control values 
    /// </summary>
    public class RingRatioControlAccess : IHardwareAccessDevice
    {
        private readonly IOcMailboxAccess mailboxAccess;
        private readonly IMsrAccess msrAccess;
        private readonly IPlatformInformation platformInfo;
        /// <summary>
        /// This list holds at most one entry, the ring ratio control added during initialization.
        /// </summary>
        private readonly List<TuningControlData> controlData = new List<TuningControlData>();
        private decimal minimumValue;
        private decimal maximumValue;
        private bool controlSupported = false;    // indicates whether the ring ratio control is valid on the processor
        /// <summary>
        /// The same dictionary instance is reused and returned on every GetActiveValuesMap call.
        /// </summary>
        private Dictionary<uint, decimal> activeValues = new Dictionary<uint, decimal>();

        /// <summary>
        /// Initializes a new instance of the <see cref="RingRatioControlAccess" /> class.
        /// </summary>
        /// <param name="mailboxAccess">The mailbox access support to use for accessing mailbox controls</param>
        /// <param name="msrAccess">The MSR access support to use for accessing MSR controls</param>
        /// <param name="platformInfo">The instance of the IPlatformInformation interface to use to retrieve current platform information</param>
        public RingRatioControlAccess(IOcMailboxAccess mailboxAccess, IMsrAccess msrAccess, IPlatformInformation platformInfo)
        {
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(platformInfo != null, "platformInfo must not be null");

            this.mailboxAccess = mailboxAccess;
            this.msrAccess = msrAccess;
            this.platformInfo = platformInfo;
        }

        #region IHardwareAccessDevice Members

        /// <summary>
        /// Gets a value indicating whether the driver has a default value
        /// </summary>
        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether the values maintained by the driver are static or real time 
        /// </summary>
        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether all events are sent to to the device rather than being explicitely targeted at the device
        /// </summary>
        /// <remarks>For overclocking, this value is false since no notifications are ever sent to a notification device</remarks>
        public bool PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// Gets an an enumerable of the tuning controls supported by the driver
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get { return controlData; }
        }

        /// <summary>
        /// Initializes the ring ratio control in the tuning hardware access factory
        /// </summary>
        /// <remarks>
        /// This method uses Unity's InjectionMethodAttribute to set it as the method for Unity
        /// to call after the device is instantiated.  This is done to ensure no construtor / initiailization
        /// sequencing problems created by interdependencies with the overall hardware access factory
        /// </remarks>
        [InjectionMethod]
        public void Initialize()
        {
            try
            {
                Log.LogImportant("Initializing ring ratio control");

                // if mailbox and the maximum efficiency ratio are present on the platform then read settings
                bool supported = mailboxAccess.RatioSupported(MailboxDomain.Ring);
                // When the ring domain is not supported, controlData stays empty and
                // TuningControls yields nothing.
                if (supported)
                {
                    // get the control values and indicate we're suported
                    PopulateHardwareAccessInfo(true);
                    // The flag is set only after PopulateHardwareAccessInfo returns, so a throw
                    // inside it leaves the control unsupported.
                    controlSupported = true;
                }
                else
                {
                    Log.LogInformation("Ring ratio domain / setting is not supported - Skipping initialization of ring ratio controls");
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught during initialization of ring ratio control");
                // With the flag false, Write returns Success without touching hardware and
                // GetActiveValuesMap returns an empty map.
                controlSupported = false;
            }
        }

        /// <summary>
        /// Function used to populate the driver state
        /// </summary>
        /// <remarks>
        /// This function serves 2 main purposes.  First off, it is responsible for creating the initial 
        /// driver control descriptions, however, due to the way the driver design works, it is also used to 
        /// dynamically return the control values since there is no way to receive 'control changed' events 
        ///
        /// The isInit flag is set to true during initialization to cause the controls to be created.  It is
        /// set to false in this method's calling method to simply re-request the control values.
        /// </remarks>
        /// <param name="isInit">Boolean flag used to determine if this method is being called from the Initialize call</param>
        private void PopulateHardwareAccessInfo(bool isInit)
        {
            // Read current active ratio value
            uint apFusedValue = mailboxAccess.ReadMailboxValue((uint)MailboxCommand.RingRatioLimit);
            // The reported ratio is the MSR value capped by the fused mailbox limit, unless the
            // mailbox returns zero, in which case the MSR value is used alone. Example: fused 40
            // and MSR 45 give 40; fused 0 and MSR 45 give 45.
            ulong activeRingRatio = msrAccess.ReadMsr(MsrFieldId.MaxUncoreRatio);

            // Compute the maximum supported value
            // On DT, this will equal AP Fused Max Turbo Ratio
            // On server chipsets, any ratio > AP fused value will cause a failure on Boot
            ulong maxRingRatio = (apFusedValue > 0) ? Math.Min((ulong)apFusedValue, activeRingRatio) : activeRingRatio;

            // Get the value of the unlocked prt
            ulong performanceLimitDisable = msrAccess.ReadMsr(MsrFieldId.PerformanceLimitDisable);

            // The ratio is settable only on an unlocked part whose performance-limit-disable field
            // reads zero.
            bool settable = (platformInfo.IsUnlockedPart) && (0 == performanceLimitDisable);
            
            // Only the init pass builds the control entry and the Write bounds. Later passes just
            // record the ratio in activeValues and never refresh Active in controlData.
            if (isInit)
            {
                // Get Maximum Efficiency Ratio
                uint fusedMaxRatio = mailboxAccess.ReadMailboxValue((uint)MailboxCommand.FusedMaxRatio);
                ulong minRingRatio = msrAccess.ReadMsr(MsrFieldId.MaxEfficiencyRatio);

                // The loop below depends on this ordering. If the minimum is above the fused
                // maximum, the list of supported values comes out empty.
                Contract.Assert(minRingRatio <= fusedMaxRatio, "Maximum efficiency ratio must be less than or equal to fused maximum ratio value");

                List<decimal> supportedRatios = new List<decimal>();

                // The range is inclusive at both ends. For example, a minimum of 8 and a fused
                // maximum of 40 gives 33 supported ratios.
                for (int i = (int)minRingRatio; i <= fusedMaxRatio; i++)
                {
                    supportedRatios.Add(i);
                }

                controlData.Add
                (
                    new TuningControlData
                    {
                        ControlId = (uint)TuningControlId.RingRatio,
                        Active = maxRingRatio,
                        Default = maxRingRatio,
                        AtBoot = maxRingRatio,
                        RebootRequired = false,
                        Settable = settable,
                        SupportedValues = supportedRatios
                    }
                );

                // Write checks requests against these inclusive bounds. They keep their zero
                // defaults unless initialization reaches this point.
                minimumValue = minRingRatio;
                maximumValue = fusedMaxRatio;
            }
            else
            {
                // we already have the activeRatio, and made sure that that is the value we should push back, so add it to the activeValues
                activeValues.Add((uint)TuningControlId.RingRatio, maxRingRatio);
            }
        }

        /// <summary>
        /// Method to perform control write operations for this device
        /// </summary>
        /// <param name="controlId">Id of the control being written</param>
        /// <param name="value">Value being written</param>
        /// <returns>Structure indicating the success or failure of the write request</returns>
        public TuningResult Write(uint controlId, decimal value)
        {
            // For an unsupported device or any other control id, nothing is written and Success is
            // returned.
            if (controlSupported && controlId == (uint)TuningControlId.RingRatio)
            {
                // Both bounds are allowed, so the minimum efficiency ratio and the fused maximum
                // are valid requests.
                if (value > maximumValue || value < minimumValue)
                {
                    Log.LogWarning("Ring ratio write value is outside the allowed range of values - Requested: {0}, Min: {1}, Max: {2}", value, minimumValue, maximumValue);
                    return new TuningResult(controlId, TuningErrorCode.Invalid_Param);
                }

                try
                {
                    TuningControlData currentControl = TuningControls.FirstOrDefault(c => c.ControlId == controlId);
                    // The entry is missing only if initialization did not add it. The range check
                    // above has already passed by this point.
                    if (currentControl == null)
                    {
                        Log.LogWarning("RingRatioControl -> Write operation failed: control {0} does not exist", ControlIdHelper.ControlIdToString(controlId));
                        return new TuningResult(controlId, TuningErrorCode.Invalid_ControlId);
                    }

                    // The OC Mailbox write fails unless active > write value
                    // The MSR write fails unless active < write value
                    // Therefore, need to write in opposite order depending on active value vs. write value
                    // Initialize the write result to success
                    TuningErrorCode result = TuningErrorCode.Success;
                    // This value is captured before any hardware write so a half-completed change
                    // can be backed out to it.
                    decimal priorValue = currentControl.Active;

                    // A value equal to the cached Active takes the MSR-first branch. Active is the
                    // cached value from the last successful write, not a fresh hardware read.
                    if (currentControl.Active > value)
                    {
                        // Write OC Mailbox then MSR
                        result = WriteMailboxValue(value);
                        if (TuningErrorCode.Success == result)
                        {
                            // SelectMostSpecific merges the prior Success with the MSR result, so
                            // an MSR error takes over.
                            result = result.SelectMostSpecific(WriteMsrValue(value));
                            // The result of the rollback write is ignored, and the caller gets the
                            // error from the second write. The cached Active keeps its prior
                            // value.
                            if (TuningErrorCode.Success != result)
                            {
                                // Mailbox was successfully written but the MSR failed so attempt to back out the change
                                WriteMailboxValue(priorValue);
                            }
                        }
                    }
                    else
                    {
                        // Write MSR then OC Mailbox
                        result = WriteMsrValue(value);
                        if (TuningErrorCode.Success == result)
                        {
                            // The mailbox result is combined with the MSR result the same way as
                            // in the other branch.
                            result = result.SelectMostSpecific(WriteMailboxValue(value));
                            if (TuningErrorCode.Success != result)
                            {
                                // MSR was successfully written but the mailbox failed so attempt to back out the change
                                WriteMsrValue(priorValue);
                            }
                        }
                    }

                    // create result after attempting to write the mailbox and the control
                    TuningResult writeResult = new TuningResult(controlId, result);
                    // This uses TuningResult's conversion to bool. The cache changes only on
                    // success, so a failed or rolled-back write leaves the prior Active.
                    if (writeResult)
                    {
                        // update local cache state
                        currentControl.Active = value;
                    }

                    return writeResult;
                }
                catch (Exception e)
                {
                    Log.LogError(e + "Exception caught attempting to write ring ratio value");
                    // If an exception occurs after one register was written, Write_Error is
                    // returned and the cached Active stays at its prior value.
                    return new TuningResult(controlId, TuningErrorCode.Write_Error);
                }
            }

            return new TuningResult(controlId, TuningErrorCode.Success);
        }

        /// <summary>
        /// Obtain the register display for the given control id
        /// </summary>
        /// <param name="controlID">ControlIdFlags type referencing target register</param>
        /// <returns>Always zero</returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            // This device reports no per-control register display and always returns zero.
            return 0;
        }

        /// <summary>
        /// Write a value to the OC Mailbox
        /// </summary>
        /// <remarks>
        /// The ring ratio field will be updated to the new value when the new bclk is set.
        /// This may occur in BIOS after a reset,or ME Firmware after RAPL and ring ratio controls are restored from the ME NVM.
        /// When accessing the mailbox from the SPA the platform will immediately be placed in a state in which it cannot reboot.
        /// The reason why is because at least one turbo ratio field is now greater than the fused ratio. The BSP cannot handle
        /// this condition and will indefinitely fail until a motherboard cmos clear is performed. For this reason neither a value
        /// is written to nor shall a bit be set in the RING_RATIO_LIMIT field. The OC mailbox read functionality will however return
        /// the ring ratio from the limit field. The mailbox command code field in the command register for the ring ratio is 0x08
        /// with a sub-command data value of zero.
        /// </remarks>
        /// <param name="value">Value to be written</param>
        /// <returns>Structure containing the status of the request</returns>
        private TuningErrorCode WriteMailboxValue(decimal value)
        {
            // Casting decimal to uint drops any fractional part, so a request of 20.5 is written
            // as 20.
            MailboxCompletionCode cmpltnCode = (MailboxCompletionCode)mailboxAccess.WriteMailboxValue((uint)MailboxCommand.RingRatioLimit, (uint)value);
            // How the completion code maps to an error depends on whether the processor is a
            // client part.
            return cmpltnCode.ToTuningErrorCode(platformInfo.ProcessorConstants.IsClient);
        }

        /// <summary>
        /// Write a value to the MSR
        /// </summary>
        /// <remarks>
        /// In all cases, the lower 7 bit fields (point at 6:0) are to be set equal to the upper 7 bit fields (point at 14:8).
        /// For B, the lower 7 bit field points at 14:8 (defined as MIN_UC_RATIO). In this case software will also program the
        /// upper 7 bit field points at 6:0 (MAX_UC_RATIO) to the same ratio value.For A, the lower 7 bit field points at 13:7
        /// (defined as UNCORE_ONLY_HAS_OC_INPUT_MIN_UC_RATIO). In this case software will also program the upper 7 bit field
        /// points at 6:0 (defined as UNCORE_ONLY_HAS_OC_INPUT_MAX_UC_RATIO) to the same ratio value.
        /// See the registered BIOS OC spec for details about how to access these fields.
        ///
        /// For each set of 7 bit fields, the ratios cannot be less than the LFM or greater than MFM ratio, except as described
        /// below.
        /// No requirement against the ranges of the two sets of 7 bit fields overlapping.All 7 bit fields cannot be 0. If so,
        /// uncore ratio will be set equal to the MFM.
        /// A:The upper 7 bit fields will be ignored. The uncore ratio will be equal to the lower 7 bit field value after bounding
        /// it to be within the range of MFM and LFM. If all lower 7 bit fields are 0, software is expected to program it to be
        /// equal to the MFM.
        /// B:If the lower 7bit fields are non-zero they will be used accroding to the algorithm above.The upper 7 bit fields will
        /// be ignored. If all upper 7 bit fields are 0 then both upper and lower bit fields are zero, software shall program both
        /// fields with identical ratio which is then subjected to the same anti-pinch.Software should also program FCLK_RATIO
        /// and UC_RATIO consistently to provide constant ratio.
        /// </remarks>
        /// <param name="value">Value to be written</param>
        /// <returns>Result of the write request</returns>
        private TuningErrorCode WriteMsrValue(decimal value)
        {
            TuningErrorCode result = TuningErrorCode.Success;

            // Write value to TURBO_RATIO_LIMIT_MAX MSR: MSR 0x0750 [14:8]
            uint maxUncoreErrorCode = msrAccess.WriteMsr(MsrFieldId.MaxUncoreRatio, (ulong)value);
            // The second MSR write below is still attempted after this one fails. The result is
            // Write_Error if either write returns nonzero.
            if (maxUncoreErrorCode != 0)
            {
                Log.LogError("Received non-zero return code from MSR write ({0}) - assuming failure for Max Uncore Ratio", maxUncoreErrorCode);
                result = TuningErrorCode.Write_Error;
            }

            // For CPU's from Cannonlake and CooperLake, Max Uncore Ratio also needs to be set UNCORE_RATIO_LIMIT_ MIN: MSR 0x0620 [6:0]
            if (platformInfo.ProcessorFamily == ProcessorFamily.Cannonlake ||
                platformInfo.ProcessorFamily == ProcessorFamily.Cooperlake)
            {
                // On these families the same ratio goes to the minimum uncore field too, pinning
                // the uncore ratio to one value.
                uint minUncoreErrorCode = msrAccess.WriteMsr(MsrFieldId.MinUncoreRatio, (ulong)value);
                if (minUncoreErrorCode != 0)
                {
                    Log.LogError("Received non-zero return code from MSR write ({0}) - assuming failure for Min Uncore Ratio", minUncoreErrorCode);
                    result = TuningErrorCode.Write_Error;
                }
            }

            return result;
        }

        /// <summary>
        /// Get the map of active control values and ids
        /// </summary>
        /// <returns>Returns a dictionary containing control ids and their live values</returns>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            if (controlSupported)
            {
                // The dictionary must be emptied before repopulating, because Dictionary.Add
                // throws on a key that is already present.
                if (activeValues.Count > 0)
                {
                    // clear because we edit the active value when offset settings are changed
                    // since we have to do our own trasformation to the data (because theirs won't
                    // make any sense in this context) we will just always repopulate out trasformed
                    // data whether it has been previously done or not
                    activeValues.Clear();
                }

                // call the create/update info method with the isInit set to false to
                // re-read the control value but not the allowed values
                PopulateHardwareAccessInfo(false);
            }

            // The same instance is returned each time, so a caller's reference sees later
            // repopulations. It stays empty while the control is unsupported.
            return activeValues;
        }

        #endregion
    }
}
