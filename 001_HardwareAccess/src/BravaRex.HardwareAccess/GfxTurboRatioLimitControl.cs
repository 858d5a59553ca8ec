using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using PlatformDetection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// IHardwareAccessDevice specifically to support writing
    /// the Processor Graphics Turbo Ratio Limit
    /// </summary>
    public class GfxTurboRatioLimitControl : IHardwareAccessDevice
    {
        /// <summary>
        /// Raw mailbox and MchBar ratios count half steps. A raw 45 is shown as 22.5, and Write
        /// divides by this to get back 45.
        /// </summary>
        private const uint GfxTurboDataWidthInBytes = 1;

        #region Private Variables

        private IOcMailboxAccess mailboxAccess;
        private IPlatformInformation platformInfo;
        private IMchBarService mchBarService;
        private IPlatformDetect platformDetection;
        private readonly List<TuningControlData> controlData = new List<TuningControlData>();
        private List<ProcessorFamily> supportedFamilies = new List<ProcessorFamily>()
        {
            ProcessorFamily.DiamondMountWithVoltageScaling,  //Skylake
            ProcessorFamily.MohawkHillWithVoltageScaling,  //KabyLake
            ProcessorFamily.SabrePeakWithVoltageScaling,  //CoffeeLake
            ProcessorFamily.CannonLakeWithVoltageScaling,  //WhiskeyLake
            ProcessorFamily.IceLakeWithVoltageScaling,  //IceLake
            ProcessorFamily.TigerLakeWithVoltageScaling, //TigerLake

        };
        private Boolean controlSupported = false;
        private Decimal minimumValue = 0M;
        private Decimal maximumValue;
        private Decimal stepMultiplier = 0.5M;
        /// <summary>
        /// Rebuilt on every GetActiveValuesMap call. Callers get this same instance, so it changes
        /// under them on the next call.
        /// </summary>
        private Dictionary<UInt32, Decimal> activeValues = new Dictionary<uint, decimal>();

        
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor injected with the services needed to read and
        /// write the graphics turbo ratio limit
        /// </summary>
        /// <param name="mchBarService">
        /// IMchBarService implementation
        /// </param>
        /// <param name="mailboxAccess">
        /// IOcMailboxAccess implementation
        /// </param>
        /// <param name="platformInformation">
        /// IPlatformInformation implementation
        /// </param>
        /// <param name="plfDetection">
        /// IPlatformDetect implementation
        /// </param>
        public GfxTurboRatioLimitControl(IMchBarService mchBarService, IOcMailboxAccess mailboxAccess,
            IPlatformInformation platformInformation, IPlatformDetect plfDetection)
        {
            Contract.Assert(mchBarService != null, "Provided mchBarService must not be null");
            Contract.Assert(platformInformation != null, "Provided platformInformation must not be null");
            Contract.Assert(mailboxAccess != null, "Provided OC-MailboxAccess must not be null");

            this.mchBarService = mchBarService;
            this.platformInfo = platformInformation;
            this.mailboxAccess = mailboxAccess;
            this.platformDetection = plfDetection;
        }

        #endregion
        #region Default Values
        /// <summary>
        /// Does the hardware access implementation supply a known static default value for its tuning controls.
        /// </summary>
        public Boolean SuppliesDefaultValue
        {
            get { return false; }
        }
        /// <summary>
        /// Is this a realtime device which is available for tuning
        /// immediately. If false then it is a tuning device that
        /// requires a reboot cycle before tuning translates to
        /// hardware
        /// </summary>
        public Boolean IsRealTimeDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Some devices will want to listen to all messages
        /// regardless of the address so return false to allow
        /// messages to determine who should receive them as 
        /// as destination address.  Otherwise, return true to 
        /// have addressing determine who receives messages.
        /// </summary>
        public Boolean PromiscuousListener
        {
            get { return false; }
        }

        /// <summary>
        /// Property to provide the tuning controls
        /// structure
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                return this.controlData;
            }
        }
        #endregion

        #region IHardwareAccessDevice Implementation

        /// <summary>
        /// Initializes the graphics turbo ratio limit control when integrated
        /// graphics is present and the processor family and the mailbox
        /// graphics domain support it.  The current value is read from the
        /// OC mailbox and the MchBar and stored as a TuningControlData object
        /// which is returned by the TuningControls property.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            if (platformDetection.IsiGfxPresent)
            {
                // The family check runs before any mailbox access. Unlisted families never touch
                // the mailbox and stay unsupported.
                if (!supportedFamilies.Contains(platformInfo.ProcessorFamily))
                {
                    Log.LogInformation("No Gfx Support - Skipping initialization for Graphics Turbo Ratio Limit");
                    return;
                }
                try
                {
                    Log.LogImportant("Initializing Graphics ratio control");
                    // The probe is inside the try, so an exception here also leaves
                    // controlSupported false.
                    if(!mailboxAccess.RatioSupported(MailboxDomain.Graphics))
                    {
                        Log.LogInformation("Graphics ratio domain / setting is not supported - Skipping initialization of Graphics Turbo Ratio Limit controls");
                        return;

                    }
                    // controlSupported is set only after this returns. If reading throws, Write
                    // and GetActiveValuesMap stay inert.
                    this.PopulateHardwareAccessInfo(true);
                    this.controlSupported = true;
                    Log.LogImportant("Graphics ratio control Initialized");

                }
                catch (Exception ex)
                {
                    Log.LogError(ex + "Exception caught during initialization of Processor Graphics Ratio Limit control");
                    this.controlSupported = false;
                }
            }
            else
            {
                Log.LogInformation("No Gfx Support - Skipping initialization for Graphics Turbo Ratio Limit");
            }
        }

        private void PopulateHardwareAccessInfo(Boolean isInit)
        {
            // Get frequency value from Mailbox
            Decimal mailboxValue = this.mailboxAccess.ReadMailboxValue(4u) * this.stepMultiplier;
            // Get frequency value from MchBar Offset
            Decimal mchBarValue = this.mchBarService.ReadMchBarOffset(MchBarOffset.GtFrequencyActive, 1) * this.stepMultiplier;

            Log.LogImportant("Graphics Turbo ratio values - MchBar: {0}, Mailbox: {1}", mchBarValue, mailboxValue);
            // Get the PRIMARY_PLANE_RATIO_DURING_GFX_TURBO field in GT_GEAR_FREQUENCY_*_*_D0_F0 Register
            // This indicates the Primary plane ratio during graphics turbo.
            UInt32 primaryPlaneRatio = mchBarService.ReadMchBarOffset(MchBarOffset.PrimaryPlaneRatioDuringGfxTurbo, 1);
            // Keeps the low 8 bits, so this fallback is at most raw 255, which is 127.5 after
            // scaling.
            if (primaryPlaneRatio != 0)
            {
                //Mask to Bits[7:0]
                primaryPlaneRatio = primaryPlaneRatio & 0xff;
            }

            Decimal gfxFrequencySettingFromMchBar = primaryPlaneRatio * this.stepMultiplier;

            Decimal gfxTurboValue;
            // A mailbox value of 0, and an MchBar value of 0 or 127.5 (raw 255), are treated as no
            // usable reading. When both readings are usable, the lower wins: mailbox 22.5 and
            // MchBar 24.0 give 22.5.
            if (mailboxValue.Equals(0.0M) && (mchBarValue.Equals(0.0M) || mchBarValue.Equals(127.5M)))
            {
                gfxTurboValue = gfxFrequencySettingFromMchBar;
            }
            else if (mailboxValue.Equals(0.0M))
            {
                gfxTurboValue = mchBarValue;
            }
            else if (mchBarValue.Equals(0.0M) || mchBarValue.Equals(127.5M))
            {
                gfxTurboValue = mailboxValue;
            }
            else
            {
                gfxTurboValue = Math.Min(mailboxValue, mchBarValue);
            }

            // On init this builds the single control. Later calls only refresh activeValues and
            // leave the control's Active alone.
            if (isInit)
            {
                Decimal maximumRatioLimitCapability = mailboxAccess.ReadMailboxValue(22u) * this.stepMultiplier;
                List<Decimal> supportedFrequencies = new List<Decimal>();
                // Loops over raw steps; the doubling converts the capability back to raw. A
                // capability of raw 50 (25.0) yields 51 values: 0, 0.5, ... 25.0.
                for (Int32 frequency = Convert.ToInt32(this.minimumValue); frequency <= maximumRatioLimitCapability * 2; ++frequency)
                {
                    supportedFrequencies.Add(frequency * this.stepMultiplier);
                }

                this.controlData.Add(new TuningControlData()
                {
                    ControlId = (UInt32)TuningControlID.ProcessorGraphicsTurboRatioLimit,
                    Active = gfxTurboValue,
                    Default = gfxTurboValue,
                    AtBoot = gfxTurboValue,
                    RebootRequired = false,
                    Settable = true,
                    SupportedValues = supportedFrequencies,
                });
                Log.LogImportant("Graphics ratio control created - Active Value: {0}, Supported Values: {1} - {2}",
                    gfxTurboValue, minimumValue, maximumRatioLimitCapability);
                // Used only in the out-of-range warning text.
                maximumValue = maximumRatioLimitCapability;
            }
            else
            {
                // Dictionary.Add throws on a duplicate key, which is why GetActiveValuesMap clears
                // the map first.
                this.activeValues.Add((UInt32)TuningControlID.ProcessorGraphicsTurboRatioLimit, gfxTurboValue);


            }

         }

        /// <summary>
        /// Method to implement a tuning write operation.  This will verify the
        /// control ID and perform a lookup in the stored control data
        /// structure for the control indicated.  The value is written to the
        /// OC mailbox and the MchBar and, on client platforms without GT4,
        /// also to the unsliced graphics ratio limit.
        /// </summary>
        /// <param name="controlId">
        /// Control ID to be affected with the indicated value
        /// </param>
        /// <param name="value">
        /// Value to assign to the indicated control ID
        /// </param>
        public TuningResult Write(UInt32 controlId, Decimal value)
        {
            // Returned without an error code for any other control ID, or before a successful
            // Initialize.
            if (!(this.controlSupported)
                || (controlId != (UInt32)TuningControlID.ProcessorGraphicsTurboRatioLimit))
                return new TuningResult(controlId);
            try
            {
                TuningControlData graphicsControl = TuningControls.FirstOrDefault(c => c.ControlId == controlId);


                if ((graphicsControl == null) || !graphicsControl.Settable)
                {
                    Log.LogWarning("GfxTurboRatioLimitControl -> Write operation failed: "
                        + "control {0} does not exist", ControlIdHelper.ControlIdToString(controlId));
                    return new TuningResult(controlId);
                }

                // Decimal equality ignores scale, so 22.50 matches 22.5. Only multiples of 0.5
                // from 0 to the capability pass.
                if (!graphicsControl.SupportedValues.Contains(value))
                {
                    Log.LogWarning("Graphics ratio Limit write value is outside the allowed range of values - "
                        + "Requested: {0}, Min: {1}, Max: {2}", value, this.minimumValue, this.maximumValue);
                    return new TuningResult(controlId, TuningErrorCode.OutOfRange);
                }


                // From the control data, get the value to be written and what the current (active) value is (it should exist)
                Decimal oldValue = graphicsControl.Active / this.stepMultiplier;
                // Raw ratio for the hardware: 22.5 / 0.5 = 45.
                Decimal newValue = value / this.stepMultiplier;

                TuningResult result = new TuningResult(controlId, TuningErrorCode.Success);


                // The mailbox is written first. If it fails, neither the MchBar nor the unsliced
                // limit is touched.
                UInt32 overclockMailboxResult = this.mailboxAccess.WriteMailboxValue(4u, Convert.ToUInt32(newValue));

                if (overclockMailboxResult != (UInt32)MailboxCompletionCode.Success)
                {
                    Log.LogError("Received non-zero return code from OC Mailbox "
                        + "write ({0}) - assuming failure", overclockMailboxResult);
                    result = new TuningResult(controlId, ((MailboxCompletionCode)overclockMailboxResult).ToTuningErrorCode(platformInfo.ProcessorConstants.IsClient));
                }
                else
                {
                    // A raw 0 goes to the mailbox as is, but the MchBar receives the primary-plane
                    // ratio instead.
                    if (newValue == 0.0M)
                    {
                        // Get the PRIMARY_PLANE_RATIO_DURING_GFX_TURBO field in GT_GEAR_FREQUENCY_*_*_D0_F0 Register
                        // This indicates the Primary plane ratio during graphics turbo.
                        UInt32 primaryPlaneRatio = mchBarService.ReadMchBarOffset(MchBarOffset.PrimaryPlaneRatioDuringGfxTurbo, 1);
                        if (primaryPlaneRatio != 0)
                        {
                            //Mask to Bits[7:0]
                            primaryPlaneRatio = primaryPlaneRatio & 0xff;
                        }
                        newValue = primaryPlaneRatio;
                    }
                    bool isWriteSuccess = true;
                    UInt32 mchbarWriteResult = this.mchBarService.WriteMchBarOffset(MchBarOffset.GtFrequencyActive, Convert.ToUInt32(newValue), 1);


                    // On MchBar failure, only the mailbox is restored to the previous raw value.
                    // The restore's result is not checked.
                    if (mchbarWriteResult != (UInt32)MchBarCompletionCode.Success)
                    {
                        Log.LogError("Received non-zero return code from MchBar "
                            + "write ({0}) - assuming failure", mchbarWriteResult);
                        result = new TuningResult(controlId, TuningErrorCode.MchBarWriteFailure);
                        this.mailboxAccess.WriteMailboxValue(4u, Convert.ToUInt32(oldValue));
                    }
                    else if (!platformDetection.IsGt4Enable && (platformInfo.ProcessorConstants.IsClient)
                         && (platformInfo.ProcessorFamily == ProcessorFamily.MohawkHillWithVoltageScaling ||
                         platformInfo.ProcessorFamily == ProcessorFamily.IceLakeWithVoltageScaling
                         || platformInfo.ProcessorFamily == ProcessorFamily.TigerLakeWithVoltageScaling))
                    {
                        // Only client parts of these three families with GT4 disabled also get the
                        // same raw value in mailbox item 69.
                        Log.LogImportant("Platform does not support for GT4. Writing GfxSlice value to GfxUnsliceMaxRatio. Value = " + newValue);
                        // write to unsliced
                        MailboxCompletionCode ratioWriteResult = (MailboxCompletionCode)this.mailboxAccess.WriteMailboxValue(69u, Convert.ToUInt32(newValue));
                        if (ratioWriteResult != MailboxCompletionCode.Success)
                        {
                            Log.LogError("ProcessorGraphicsUnsliceRatioLimit -> Received non-zero return code from OC Mailbox "
                                + "write ({0}) - assuming failure", ratioWriteResult);
                            isWriteSuccess = false;
                            result = new TuningResult(controlId, ratioWriteResult.ToTuningErrorCode(platformInfo.ProcessorConstants.IsClient));
                        }
                        Log.LogError("writing to ProcessorGraphicsUnsliceRatioLimit -> " + isWriteSuccess);
                    }
                    
                        // False only when the mailbox item 69 write failed. Both the MchBar and
                        // mailbox item 4 then go back to the previous raw value, and neither
                        // result is checked.
                        if (!isWriteSuccess)
                        {
                            UInt32 rollbackResult = this.mchBarService.WriteMchBarOffset(MchBarOffset.GtFrequencyActive, Convert.ToUInt32(oldValue), 1);
                            this.mailboxAccess.WriteMailboxValue(4u, Convert.ToUInt32(oldValue));

                        }                   

                }
                // Active keeps the requested display value, not the raw or substituted
                // primary-plane value, and only on success.
                if (result)
                {
                    graphicsControl.Active = value;
                }

                return result;
            }
            catch (Exception e)
            {
                Log.LogError(e.ToString() + "Exception caught attempting to write Graphics ratio value");
                // Any exception is reported as MchBarWriteFailure, whichever write raised it.
                // Active is left unchanged.
                return new TuningResult(controlId, TuningErrorCode.MchBarWriteFailure);
            }
        }

        /// <summary>
        /// Tuning result is not applicable for this class
        /// </summary>
        /// <param name="controlID"></param>
        /// <returns> </returns>
        public Decimal GetTuningControlByID(UInt32 controlID)
        {
            return Decimal.Zero;
        }

        /// <summary>
        /// Get dictionary of active frequency values per control Id
        /// </summary>
        /// <returns>Active frequency values per control Id</returns>
        public Dictionary<UInt32, Decimal> GetActiveValuesMap()
        {
            // When unsupported, the map is returned empty because it is never filled.
            if (controlSupported)
            {
                if (activeValues.Count > 0)
                {
                    activeValues.Clear();
                }
                this.PopulateHardwareAccessInfo(false);
            }

            return activeValues;
        }
        #endregion


    }
}
