using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    ///   Haswell-specific device instance to create the ring frequency
    ///   ratio and provide read/write access to it.
    /// </summary>
    public class HswRingRatioControl : IHardwareAccessDevice
    {
        /// <summary>
        /// Control id reported in the tuning control data; Write accepts no other id.
        /// </summary>
        private const uint RingRatioControlId = 76;
        private readonly IOcMailboxAccess mailboxAccess;
        private readonly IMsrAccess msrAccess;
        private readonly IPlatformInformation platformInfo;
        private readonly List<TuningControlData> controlData = new List<TuningControlData>();
        private bool controlSupported;
        private decimal minimumValue;
        private decimal maximumValue;

        /// <summary>
        /// Initializes a new instance of the <see cref="HswRingRatioControl" /> class.
        /// </summary>
        /// <param name="mailboxAccess">The OC Mailbox access.</param>
        /// <param name="msrAccess">The MSR access.</param>
        /// <param name="platformInfo">The platform info.</param>
        public HswRingRatioControl(IOcMailboxAccess mailboxAccess, IMsrAccess msrAccess, IPlatformInformation platformInfo)
        {
            Contract.Assert(mailboxAccess != null, "mailboxAccess must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(platformInfo != null, "platformInfo must not be null");

            this.mailboxAccess = mailboxAccess;
            this.msrAccess = msrAccess;
            this.platformInfo = platformInfo;
        }

        #region IHardwareAccessDevice Implementation

        /// <summary>
        ///   Return false to indicate that this control does not have a default value.
        /// </summary>
        public bool SuppliesDefaultValue => false;

        /// <summary>
        ///   Always true for a control registered as realtime support.
        /// </summary>
        public bool IsRealTimeDevice => true;

        /// <summary>
        ///   Set to true to indicate whether this driver/device wants to see all other driver's data values as they are written
        /// </summary>
        public bool PromiscuousListener => false;

        /// <summary>
        ///   Gets the tuning controls.
        /// </summary>
        /// <value> The tuning controls. </value>
        public IEnumerable<TuningControlData> TuningControls => controlData;

        /// <summary>
        ///   Initializes the control device by providing the controls to IO Server
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Relies on the enum ordering, so every family ordered at or after Haswell goes on to
            // initialize.
            if (platformInfo.ProcessorFamily < ProcessorFamily.Haswell)
            {
                Log.LogInformation("Platform != Haswell - Skipping initialization of Haswell Ring Ratio Controls");
                return;
            }

            if (!platformInfo.OverclockingIsEnabled)
            {
                Log.LogInformation("Overclocking is disabled - Skipping initialization of Haswell Ring Ratio Controls");
                return;
            }

            try
            {
                Log.LogImportant("Initializing haswell ring ratio control");

                // Any exception from here on is caught below and leaves controlSupported false, so
                // Write answers ControlNotSupported.
                bool supported = mailboxAccess.RatioSupported(MailboxDomain.Uncore);
                if (!supported)
                {
                    Log.LogInformation("Ring ratio domain / setting is not supported - Skipping initialization of haswell ring ratio controls");
                    return;
                }

                uint mailboxValue = mailboxAccess.ReadMailboxValue(MailboxFieldId.UncoreMaxRatio);
                ulong msrValue = msrAccess.ReadMsr(MsrFieldId.UncoreMaxRatio);

                Log.LogImportant("Haswell ring ratio values - MSR: {0}, Mailbox: {1}", msrValue, mailboxValue);

                // get the fused active overclocking bin
                var fusedValue = mailboxAccess.ReadMailboxValue(MailboxFieldId.FusedClrMax);
                var fusedMinValue = msrAccess.ReadMsr(MsrFieldId.MaxEfficiencyRatio);
                // If the minimum were above the maximum, the loop below would add nothing and the
                // supported list would be empty.
                Contract.Assert(fusedMinValue <= fusedValue, "Maximum efficiency ratio must be less than or equal to fused maximum ratio value");

                Log.LogImportant("Creating haswell ring ratio supported value list - Minimum Value: {0}, Maximum Value: {1}", fusedMinValue, fusedValue);

                // Generate supported value list - From min to fused MailboxValue
                var supportedValues = new List<decimal>();
                // Both bounds are inclusive: a minimum of 8 and a fused maximum of 40 give the 33
                // values 8 through 40.
                for (int i = (int)fusedMinValue; i <= fusedValue; ++i)
                {
                    supportedValues.Add(i);
                }

                // A mailbox value of zero counts as unset, so the MSR value is used alone;
                // otherwise the lower value wins, e.g. mailbox 40 and MSR 36 give 36.
                ulong activeValue = (mailboxValue > 0) ? Math.Min(mailboxValue, msrValue) : msrValue;

                // create the control data
                controlData.Add(new TuningControlData
                {
                    ControlId = RingRatioControlId,
                    Active = activeValue,
                    Default = activeValue,
                    AtBoot = activeValue,
                    RebootRequired = false,
                    Settable = true,
                    SupportedValues = supportedValues
                });

                Log.LogImportant("Haswell ring ratio control created - Active Value: {0}, Supported Values: {1} - {2}", activeValue, fusedMinValue, fusedValue);

                // The cached bounds drive the range check in Write.
                minimumValue = fusedMinValue;
                maximumValue = fusedValue;
                // Set only after every read above succeeded and the control was added.
                controlSupported = true;
                Log.LogImportant("haswell ring ratio control Initialized");
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught during initialization of haswell ring ratio control");
                controlSupported = false;
            }
        }

        /// <summary>
        /// Writes the specified control id.
        /// </summary>
        /// <param name="controlId">The control id.</param>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public WriteResult Write(uint controlId, decimal value)
        {
            // If don't support this control, return a zero
            if (!controlSupported)
            {
                return WriteResult.ControlNotSupported;
            }

            // If our control identifier isn't haswell ring ratio, return zero
            if (controlId != RingRatioControlId)
            {
                return WriteResult.ControlNotSupported;
            }

            // If the value is outside the range of accepted values, return an error
            if (value > maximumValue || value < minimumValue)
            {
                Log.LogWarning("Ring ratio write value is outside the allowed range of values - Requested: {0}, Min: {1}, Max: {2}", value, minimumValue, maximumValue);
                return WriteResult.Error;
            }

            try
            {
                var control = TuningControls.FirstOrDefault(c => c.ControlId == controlId);
                if (control == null)
                {
                    Log.LogWarning("HswRingRatioControl -> Write operation failed: control {0} does not exist", ControlIdHelper.ControlIdToString(controlId));
                    return WriteResult.ControlNotSupported;
                }

                // by default, set result to true in case we don't have to write.
                var result = true;

                // order writes (mailbox / msr) based on if the value is increasing or decreasing.
                if (control.Active > value)
                {
                    result = WriteMailboxValue(value);
                    result = result && WriteMsrValue(value);
                }
                else
                {
                    result = WriteMsrValue(value);
                    result = result && WriteMailboxValue(value);
                }

                // Active changes only when both writes reported success.
                if (result)
                {
                    control.Active = value;
                }

                return result ? WriteResult.Success : WriteResult.Error;
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught attempting to write ring ratio value");
                return WriteResult.Error;
            }
        }

        /// <summary>
        /// Gets the tuning control by ID.
        /// </summary>
        /// <param name="controlID">The control ID.</param>
        /// <returns></returns>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        #endregion

        private bool WriteMailboxValue(decimal value)
        {
            Log.LogImportant("Writing CLR max ratio value to OC Mailbox: {0}", value);

            // The cast truncates any fractional part of the value.
            uint result = mailboxAccess.WriteMailboxValue(MailboxFieldId.UncoreMaxRatio, (uint)value);

            // Any non-zero return code counts as failure.
            if (result != 0)
            {
                Log.LogError("Received non-zero return code from OC Mailbox write ({0}) - assuming failure", result);
                return false;
            }

            return true;
        }

        private bool WriteMsrValue(decimal value)
        {
            Log.LogImportant("Writing MSR uncore max ratio value: {0}", value);

            // The cast truncates any fractional part of the value.
            var result = msrAccess.WriteMsr(MsrFieldId.UncoreMaxRatio, (ulong)value);

            // Any non-zero return code counts as failure.
            if (result != 0)
            {
                Log.LogError("Received non-zero return code from MSR write ({0}) - assuming failure", result);
                return false;
            }

            return true;
        }
    }
}
