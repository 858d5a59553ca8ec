/*
 * Exposes one PL2 time-window tuning control for a listed set of families that support
 * configurable TDP. The window is read from bits 17..23 of the ShortTermPowerLimit MCHBAR register
 * and from an MSR. Initialize builds the full list of window choices through TdpTimeWindow and
 * records each interface's lock state; InitializeExtendedTimeWindow then picks the boot value and
 * narrows the offered choices. Any exception during initialization turns support off. Write maps a
 * chosen display value back to its register encoding and writes it to whichever interfaces are
 * unlocked.
 */
using System;
using Microsoft.Practices.Unity;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;


namespace BravaRex.HardwareAccess
{

    public class HswIvbTdpWindowControls : IHardwareAccessDevice
    {
        const uint EnableDataMask      = 0x00008000;
        const uint LockDataMask        = 0x80000000;
        /// <summary>
        /// The window field occupies bits 17..23. TimeWindowDataMask is the field's mask after
        /// shifting down, and TimeWindowFullDataMask (127 &lt;&lt; 17 = 0xFE0000) is its mask in
        /// place.
        /// </summary>
        const int TimeWindowDataOffset = 17;
        const uint TimeWindowDataMask = 127;
        const uint TimeWindowFullDataMask = 0xfe0000;
        const uint MaximumWindowValue = 127; //7 bits

        readonly IPlatformInformation platformInfo;
        readonly IMsrAccess msrAccess;
        readonly IMchBarService mmioService;

        bool supported;

        /// <summary>
        /// supportedValues holds every encoding from TdpTimeWindow and is used by GetDataValue to
        /// map values back. extSupportedValues is the subset offered to callers, narrowed when
        /// exactly one interface is locked.
        /// </summary>
        List<MsrSupportedValue> supportedValues;
        List<MsrSupportedValue> extSupportedValues;

        /// <summary>
        /// Each flag describes one interface. Writes go only to the unlocked ones, and nothing is
        /// written when both flags are set.
        /// </summary>
        bool msrTdpControlsLocked;
        bool mmioTdpControlsLocked;

        decimal activeExtendedTimeWindow;
        decimal bootExtendedTimeWindow;

        public HswIvbTdpWindowControls(IMsrAccess msrAccess, IMchBarService mmioService, IPlatformInformation platformInfo)
        {
            Contract.Assert(platformInfo != null, "platformInfo must not be null");
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            Contract.Assert(mmioService != null, "mmioService must not be null");

            this.platformInfo = platformInfo;
            this.msrAccess = msrAccess;
            this.mmioService = mmioService;
        }

        public bool SuppliesDefaultValue => false;
        public bool IsRealTimeDevice => true;
        public bool PromiscuousListener => false;

        /// <summary>
        /// A new one-element array is built from the current fields on each read, so a successful
        /// write shows up as the new Active value. Default and AtBoot keep the value chosen at
        /// initialization.
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                if (!supported)
                {
                    return new TuningControlData[0];
                }

                return new[]
                {
                    //Extended time window control
                    new TuningControlData { ControlId = (uint)ControlId.Pl2TimeWindowControl, 
                                            SupportedValues = extSupportedValues.Select(v => v.DisplayValue).ToArray(),
                                            Settable = !(msrTdpControlsLocked && mmioTdpControlsLocked),
                                            Active = activeExtendedTimeWindow,
                                            Default = bootExtendedTimeWindow,
                                            AtBoot = bootExtendedTimeWindow
                    }
                };
            }
        }

        [InjectionMethod]
        public void Initialize()
        {

            supported = platformInfo.ProcessorFamily == ProcessorFamily.IVB ||
                        platformInfo.ProcessorFamily == ProcessorFamily.IVT ||
                        platformInfo.ProcessorFamily == ProcessorFamily.IVB_E ||
                        platformInfo.ProcessorFamily == ProcessorFamily.HSW ||
                        platformInfo.ProcessorFamily == ProcessorFamily.HSW_ULT;

            // Even a listed family is skipped when the platform reports no configurable TDP
            // support.
            supported = supported && platformInfo.IsConfigTdpSupported;

            if (!supported)
            {
                Log.LogInformation("Skipping intializing HSW IVB TDP Time Window Controls - Platform not supported");
                return;
            }

            Log.LogImportant("Initializing HSW IVB TDP Time Window Controls");


            try
            {
                //TDP Time Window TuningControlData
                TdpTimeWindow tdpTimeWindow = new TdpTimeWindow(msrAccess);

                // 127 is the largest 7-bit window encoding, matching TimeWindowDataMask.
                supportedValues = tdpTimeWindow.GetTimeWindowSupportedValues(MaximumWindowValue);

                // Same MSR lock rule as the TDP value controls: either a power SKU reading of 0 or
                // a nonzero flex lock.
                msrTdpControlsLocked = ((msrAccess.ReadMsr(MsrFieldId.PACKAGE_POWER_SKU) == 0) || 
                                        (msrAccess.ReadMsr(MsrFieldId.FLEX_CONFIG_TDP_LOCK) != 0 ));

                // Bit 31 of this dword is the MMIO lock. The window bits are read again, as 3
                // bytes, in InitializeExtendedTimeWindow.
                uint mmioValue = mmioService.ReadMchBarOffset(MchBarOffset.ShortTermPowerLimit, 4);

                mmioTdpControlsLocked = ((mmioValue & LockDataMask) != 0);

                InitializeExtendedTimeWindow();

                Contract.Assert(extSupportedValues != null, "extended window supported values collection must not be null at this point in the initialization");

                Log.LogImportant("HSW IVB TDP Time Window Controls Initialized");

            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught during initialization of HSW IVB TDP Window controls - support will be disabled");
                // Clearing the flag makes TuningControls return an empty array and Write return
                // WriteNotSupported.
                supported = false;
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            // Rejects every write when both interfaces are locked, which matches the Settable flag
            // reported by TuningControls.
            if (supported == false || (msrTdpControlsLocked && mmioTdpControlsLocked))
            {
                Log.LogError("Write request for this control is not supported.");
                return WriteResult.WriteNotSupported;
            }
            try
            {
                switch (controlId)
                {
                    case (uint)ControlId.Pl2TimeWindowControl:
                        {
                            return WriteExtendedTdpTimeWindow(value);
                        }
                    default:
                        break;
                }
            }
            catch (Exception e)
            {
                Log.LogError(e + "Exception caught while attempting to write IVB TDP Window");
                return WriteResult.WriteFailure;
            }
            return WriteResult.WriteNotSupported;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        #region Private methods

        /// <summary>
        /// Checks the value against the offered subset, then maps it through the full list. Since
        /// the subset comes from that list, any value that passes the check finds a match.
        /// </summary>
        private WriteResult WriteExtendedTdpTimeWindow(decimal value)
        {
            if (extSupportedValues.Contains(v => v.DisplayValue == value) == false)
            {
                return WriteResult.WriteNotSupported;
            }

            uint dataValue = (uint)GetDataValue(value);

            if (mmioTdpControlsLocked == false)
            {
                uint mmioPkgValue = mmioService.ReadMchBarOffset(MchBarOffset.ShortTermPowerLimit, 3);

                // Example: a window encoding of 5 becomes 5 << 17 = 0xA0000. This replaces bits
                // 17..23 and keeps the other bits read from the register.
                uint tmp = (mmioPkgValue & ~TimeWindowFullDataMask) | (dataValue << TimeWindowDataOffset);

                mmioService.WriteMchBarOffset(MchBarOffset.ShortTermPowerLimit, tmp, 3);
            }
            if (msrTdpControlsLocked == false)
            {
                // The MSR receives the raw encoding without shifting. When only one interface is
                // unlocked only that one is written, yet Active is still updated.
                msrAccess.WriteMsr(MsrFieldId.PACKAGE_RAPL_LIMIT_LO, dataValue);
            }

            activeExtendedTimeWindow = value;

            return WriteResult.WriteSuccess;
        }

        private void InitializeExtendedTimeWindow()
        {
            uint mmioTimeWindow = mmioService.ReadMchBarOffset(MchBarOffset.ShortTermPowerLimit, 3);

            // Example: a 3-byte read of 0xA0000 shifts down to encoding 5.
            uint mmioWindowData = (mmioTimeWindow >> TimeWindowDataOffset) & TimeWindowDataMask;

            TdpTimeWindow tdpTimeWindow = new TdpTimeWindow(msrAccess);

            //decode it so we can read both MSR and MMIO setings for the Time Window to take one to be the default at boot
            decimal mmioExtendedWindow = tdpTimeWindow.GetTimeWindowDisplayValue(mmioWindowData);

            ulong msrextendedTimeValue = msrAccess.ReadMsr(MsrFieldId.PACKAGE_RAPL_LIMIT_LO);

            decimal msrextendedWindow = tdpTimeWindow.GetTimeWindowDisplayValue(msrextendedTimeValue);

            //take the lower of the two windows, ignoring an MMIO register that reads 0
            decimal windowToUse = mmioExtendedWindow < msrextendedWindow && mmioTimeWindow != 0 ? mmioExtendedWindow : msrextendedWindow;

            activeExtendedTimeWindow = windowToUse;
            bootExtendedTimeWindow = windowToUse;
            extSupportedValues = supportedValues;

            // With exactly one side locked, only choices no longer than the locked side's decoded
            // window stay offered. With neither side or both sides locked, the full list is kept.
            if ((msrTdpControlsLocked == true) && (mmioTdpControlsLocked == false))
            {
                //MSR is locked, but MMIO is writeable - enforce MSR limits on the buttons
                extSupportedValues = supportedValues.Where(v => v.DisplayValue <= msrextendedWindow).ToList();
            }
            else if ((msrTdpControlsLocked == false) && (mmioTdpControlsLocked == true))
            {
                // A zero MMIO read gives no limit to apply, so the full list stays offered.
                if (mmioTimeWindow != 0)
                {
                    //MMIO is locked, but MSR is writeable - apply MMIO restrictions

                    extSupportedValues = supportedValues.Where(v => v.DisplayValue <= mmioExtendedWindow).ToList();
                }
            }
        }

        /// <summary>
        /// First throws when no entry has this display value. Callers check the offered subset
        /// first, and Write's catch would turn such an exception into WriteFailure.
        /// </summary>
        private ulong GetDataValue(decimal timeValue)
        {
            Contract.Assert(supportedValues != null, "SupportedValues collection must be initialized before accessing GetDataValue");

            return supportedValues.First(v => v.DisplayValue == timeValue).WriteValue;
        }

        #endregion Private methods
    }

}
