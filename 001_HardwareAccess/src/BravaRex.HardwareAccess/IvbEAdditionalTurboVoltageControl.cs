/*
 * Exposes one Additional Turbo Voltage tuning control, and only when the processor family is
 * Core_IvyBridge. Initialize must run first: it reads lock flags from MSR fields to decide whether
 * the control is settable, builds a 256-entry table that maps raw 8-bit values to display values,
 * and captures the current value. TuningControls rebuilds the control description from that state
 * on every access. Write checks the request against the table, then rewrites the raw MSR word that
 * holds the Fiadac_VidRatio field, and records the new value only if every hardware write
 * succeeds.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    public class IvbEAdditionalTurboVoltageControl : IHardwareAccessDevice
    {
        /// <summary>
        /// Each raw step counts as 3.90625 display units. For example, raw 16 becomes 16 × 3.90625
        /// = 62.5, and the top raw value 255 becomes 996.09375.
        /// </summary>
        private static readonly decimal displayMultiplier = 3.90625M;

        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IMsrService msrService;

        /// <summary>
        /// Set once in Initialize. When false, Write answers NotMine.
        /// </summary>
        private bool settable;
        /// <summary>
        /// Stays null until Initialize runs on a Core_IvyBridge part, so Write checks for null
        /// before using it.
        /// </summary>
        private IEnumerable<MsrSupportedValue> supportedValueList;
        private decimal currentValue;
        /// <summary>
        /// Captured once at initialization and reported as both Default and AtBoot, while Active
        /// follows currentValue.
        /// </summary>
        private decimal bootValue;

        public IvbEAdditionalTurboVoltageControl(IPlatformInformation platInfo, IMsrAccess msrAccess, IMsrService msrService)
        {
            Contract.Assert(platInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(msrService != null, "msrService must not be null");

            platformInfo = platInfo;
            this.msrAccess = msrAccess;
            this.msrService = msrService;
        }

        #region IHardwareAccessDevice implementation
        public bool SuppliesDefaultValue
        {
            get { return false; }
        }

        public bool IsRealTimeDevice
        {
            get { return true; }
        }

        public bool PromiscuousListener
        {
            get { return false; }
        }

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // A new list is built on every access. On any other family the list is empty, so
                // no control is published.
                if (platformInfo.ProcessorFamily == ProcessorFamily.Core_IvyBridge)
                {
                    return new List<TuningControlData>
                               {
                                   new TuningControlData
                                       {
                                           // Reading this property before Initialize fails,
                                           // because SupportedValues projects supportedValueList,
                                           // which is still null at that point.
                                           Active = currentValue,
                                           Default = bootValue,
                                           AtBoot = bootValue,
                                           ControlId = TurboVoltageControlIds.AdditionalTurboVoltageControlId,
                                           RebootRequired = false,
                                           Settable = settable,
                                           SupportedValues = supportedValueList.Select(v => v.DisplayValue).ToList(),
                                           SupportsDynamicMode = false,
                                       }
                               };
                }

                return new List<TuningControlData>();
            }
        }

        /// <summary>
        /// Unity calls this method after construction, so the state below is in place before the
        /// container hands the object out.
        /// </summary>
        [InjectionMethod]
        public void Initialize()
        {
            // Only create this control for IVB-E processors
            if (platformInfo.ProcessorFamily != ProcessorFamily.Core_IvyBridge)
            {
                Log.LogInformation("Skipping initialization of IVB-E Additional Turbo Voltage control");
                return;
            }

            Log.LogImportant("Initializing IVB-E Additional Turbo Voltage control");

            // A nonzero value in this field blocks writes.
            bool msrPowerRegisterLockFlag = msrAccess.ReadMsr(MsrFieldId.Fiadac_CoreTemperature) != 0;
            // Writes require this field to be nonzero, the opposite sense to the lock flag read
            // just above.
            bool msrModOcLockFlag = msrAccess.ReadMsr(MsrFieldId.PlatformInfo) != 0;
            bool turboIsEnabled = platformInfo.IsTurboCapable && platformInfo.TurboIsEnabled;

            // The control is settable only when turbo is both capable and enabled, the
            // PlatformInfo field is nonzero, and the CoreTemperature field is zero.
            settable = turboIsEnabled && msrModOcLockFlag && !msrPowerRegisterLockFlag;

            // Generate supported values. IVB-E supports positive-only range, the WriteValue is really just a normal uint
            supportedValueList = Enumerable.Range(0, (int)Math.Pow(2, 8)).Select(v => new MsrSupportedValue
                                                                                       {
                                                                                           WriteValue = (ulong)v,
                                                                                           DisplayValue = v * displayMultiplier,
                                                                                       }).ToList();

            // Setting current value
            currentValue = msrAccess.ReadMsr(MsrFieldId.Fiadac_VidRatio) * displayMultiplier;
            bootValue = currentValue;

            Log.LogImportant("IVB-E Additional Turbo Voltage control Initialized");
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            if (platformInfo.ProcessorFamily != ProcessorFamily.Core_IvyBridge)
            {
                return WriteResult.NotMine;
            }

            // Any other control ID, an unsettable control, or a call made before initialization is
            // declined as NotMine rather than treated as an error.
            if (controlId != TurboVoltageControlIds.AdditionalTurboVoltageControlId || !settable || supportedValueList == null)
            {
                return WriteResult.NotMine;
            }

            // Get the MSR symbol based off of the control data
            MsrSupportedValue symbol = supportedValueList.FirstOrDefault(v => v.DisplayValue == value);

            // If no supported value is found, refuse to write
            if (symbol == null)
            {
                // The match is exact decimal equality. A value such as 10, which is not a multiple
                // of 3.90625, finds no entry and ends up here.
                Log.LogError("Write request for Additional Turbo Voltage Value: {0} failed. No supported value found", value);
                return WriteResult.Failure;
            }

            Log.LogInformation("Writing Additional Turbo Voltage on IVB-E - Value: {0}", value);

            try
            {
                // Additional Turbo Voltage control requires an atomic write
                MsrFieldInfo fieldInfo = msrAccess.GetFieldInfo(MsrFieldId.Fiadac_VidRatio);
                // The Offset and Length of this field and the next one are used only to clear
                // their bits in the raw word before it is written back.
                MsrFieldInfo overclockEneableFieldInfo = msrAccess.GetFieldInfo(MsrFieldId.FiadacConfig1);
                MsrFieldInfo oceLockFieldInfo = msrAccess.GetFieldInfo(MsrFieldId.Fiadac_CoreTemperature);

                // Read entire MSR register contents
                ulong rawData = msrService.ReadRawMsr(fieldInfo.Address);

                // Make the bitmask for the field
                ulong bitMask = (ulong)(Math.Pow(2, fieldInfo.Length) - 1) << fieldInfo.Offset;

                // Apply the selected value
                ulong writeData = symbol.WriteValue << fieldInfo.Offset;

                // Clear the field contents
                ulong modifiedRawData = rawData & ~bitMask;

                // Add the modified data to the MSR
                modifiedRawData |= writeData;

                // Clear some other fields
                bitMask = (ulong)(Math.Pow(2, overclockEneableFieldInfo.Length) - 1) << overclockEneableFieldInfo.Offset;
                // For a field of Length 2 at Offset 4, the mask is 3 << 4 = 0x30, and those bits
                // are zeroed.
                modifiedRawData &= ~bitMask;

                bitMask = (ulong)(Math.Pow(2, oceLockFieldInfo.Length) - 1) << oceLockFieldInfo.Offset;
                modifiedRawData &= ~bitMask;

                // Write the data back out
                msrService.WriteRawMsr(fieldInfo.Address, modifiedRawData);

                // Runs only after the raw write has returned without an exception.
                msrAccess.WriteMsr(MsrFieldId.PlatformId, 1);

                // Updated only after both writes succeed. If either throws, currentValue keeps its
                // old value and Failure is returned.
                currentValue = value;
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught attempting to write IVB-E turbo overvoltage value");
                return WriteResult.Failure;
            }

            return WriteResult.Success;
        }

        /// <summary>
        /// Returns 0 for every ID. The live value is reported through TuningControls instead.
        /// </summary>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }
        #endregion
    }
}
