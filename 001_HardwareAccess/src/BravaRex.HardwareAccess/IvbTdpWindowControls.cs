/*
 * Publishes one tuning control for the package power-limit time window, but only on an Ivy Bridge
 * CPU with configurable TDP and turbo. Initialize builds a table pairing each 7-bit encoded window
 * field with its time, reads the lock, and sets the window to the shorter of the MSR window and
 * the enabled MCHBAR window. TuningControls rebuilds the control from these fields on every read,
 * so changes made by Write show at once. Write maps a time back to its encoding through the same
 * table, updates MCHBAR bits 23:17, and lengthens the MSR window if it is shorter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;

namespace BravaRex.HardwareAccess
{
    public class IvbTdpWindowControls : IHardwareAccessDevice
    {
        private readonly IPlatformInformation platformInfo;
        private readonly IMsrAccess msrAccess;
        private readonly IMchBarService mmioService;
        /// <summary>
        /// Stays false until Initialize passes every check, and is reset if initialization throws.
        /// It gates both TuningControls and Write.
        /// </summary>
        private bool supported;
        /// <summary>
        /// Sorted by time; GetDataValue and GetTimeValue search it in both directions.
        /// </summary>
        private List<MsrSupportedValue> supportedValues;
        private bool tdpControlsLocked;

        private decimal activeExtendedTimeWindow;
        private decimal bootExtendedTimeWindow;

        /// <summary>
        /// Tests bit 15 of the CPUTDPSettings2 read.
        /// </summary>
        private const uint EnableDataMask = 0x8000;
        private const uint PowerLimitFractionMask = 0x60;
        private const int TimeWindowDataOffset = 17;    // Power Limit Time Window [23:17]
        private const uint TimeWindowDataMask = 0x7F;
        /// <summary>
        /// Equals TimeWindowDataMask shifted left by 17, covering bits 23:17.
        /// </summary>
        private const uint TimeWindowFullDataMask = 0xFE0000;
        private const uint MaximumWindowValue = 0x7F;

        public IvbTdpWindowControls(
            IMsrAccess msrAccess,
            IMchBarService mmioService,
            IPlatformInformation platformInfo)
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

        public IEnumerable<TuningControlData> TuningControls
        {
            get
            {
                // Returning early keeps the unset supportedValues table from being read.
                if (!supported)
                {
                    return new TuningControlData[] { };
                }

                return new[] {
                    new TuningControlData
                    {
                        ControlId = (uint) ControlId.TdpTimeWindow1,
                        SupportedValues = supportedValues.Select(v => v.DisplayValue).ToArray(),
                        Settable = !tdpControlsLocked && platformInfo.TurboIsEnabled,
                        Active = activeExtendedTimeWindow,
                        Default = bootExtendedTimeWindow,
                        AtBoot = bootExtendedTimeWindow
                    }
                };
            }
        }

        // IHardwareAccessDevice Implementation
        [InjectionMethod]
        public void Initialize()
        {
            supported = platformInfo.ProcessorFamily == ProcessorFamily.IvyBridge;
            supported = supported && platformInfo.IsConfigTdpSupported;
            supported = supported && platformInfo.IsTurboCapable;

            if (!supported)
            {
                Log.LogInformation("Skipping intializing IVB TDP Time Window Controls - Platform not supported");
                return;
            }

            Log.LogInformation("Initializing IVB TDP Time Window Controls");
            try
            {
                supportedValues = GetTimeWindowSupportedValues(MaximumWindowValue);
                // The lock is read once; later changes to it are not seen.
                tdpControlsLocked = msrAccess.ReadMsr(MsrFieldId.TdpLimitLock) != 0;
                Contract.Assert(supportedValues != null, "supported values collection must not be null at this point in the initialization");

                // Must follow building supportedValues, because it translates register fields
                // through GetTimeValue.
                InitializeExtendedTimeWindow();
            }
            catch (Exception ex)
            {
                // This includes a register holding an encoding missing from the table, which makes
                // First throw.
                Log.LogError(ex, "Exception caught during initialization of IVB TDP Window controls - support will be disabled");
                supported = false;
            }
        }

        public WriteResult Write(uint controlId, decimal value)
        {
            // Same conditions that make the control non-settable.
            if (!supported || tdpControlsLocked || !platformInfo.TurboIsEnabled)
            {
                return WriteResult.ControlDoesNotExist;
            }

            try
            {
                switch (controlId)
                {
                    case (uint)ControlId.TdpTimeWindow1:
                        // A value absent from the table makes GetDataValue's First throw; the
                        // catch below turns that into WriteError.
                        WriteExtendedTdpTimeWindow(value);
                        return WriteResult.Success;
                }
            }
            catch (Exception ex)
            {
                Log.LogError(ex, "Exception caught while attempting to write IVB TDP Window");
                return WriteResult.WriteError;
            }

            return WriteResult.ControlDoesNotExist;
        }

        private void WriteExtendedTdpTimeWindow(decimal value)
        {
            // write out the extended time window bits to the MCHBAR
            uint data = (uint)GetDataValue(value);
            var mchbarValue = mmioService.ReadMchBarOffset(MchBarOffset.CPUTDPSettings2, 3);
            // Clears bits 23:17 and keeps the other bits of the 3-byte value. Data 0x4A becomes
            // 0x4A << 17 = 0x940000.
            var mchbarValueWrite = (mchbarValue & ~TimeWindowFullDataMask) | (data << TimeWindowDataOffset);
            mmioService.WriteMchBarOffset(MchBarOffset.CPUTDPSettings2, mchbarValueWrite, 3);

            // Increase the value stored in the MSR if the MCHBAR writes extend the limit window
            var msrValue = msrAccess.ReadMsr(MsrFieldId.TdpWindow);
            decimal windowTimeValue = GetTimeValue(msrValue);
            // The MSR window is only lengthened, never shortened.
            if (windowTimeValue < value)
            {
                msrAccess.WriteMsr(MsrFieldId.TdpWindow, data);
            }

            // Recorded only after both register writes complete.
            activeExtendedTimeWindow = value;
        }

        private void InitializeExtendedTimeWindow()
        {
            // Read the MCHBAR extended TDP Window values
            var ptp0 = mmioService.ReadMchBarOffset(MchBarOffset.CPUTDPSettings2, 3);
            bool enablePtp0 = (ptp0 & EnableDataMask) != 0;
            uint ptpWindowData0 = ((ptp0 >> TimeWindowDataOffset) & TimeWindowDataMask);
            // The field is translated whether or not the enable bit is set; only the comparison
            // below checks enable.
            decimal mchbarWindowTimeValue0 = GetTimeValue(ptpWindowData0);

            var msrValue0 = msrAccess.ReadMsr(MsrFieldId.TdpWindow);
            decimal msrWindowTimeValue0 = GetTimeValue(msrValue0);

            // An enabled MCHBAR window that is shorter wins, so the published value is the shorter
            // window in force.
            if (enablePtp0 && mchbarWindowTimeValue0 < msrWindowTimeValue0)
            {
                msrWindowTimeValue0 = mchbarWindowTimeValue0;
            }

            activeExtendedTimeWindow = msrWindowTimeValue0;
            bootExtendedTimeWindow = msrWindowTimeValue0;
        }

        private ulong GetDataValue(decimal timeValue)
        {
            Contract.Assert(supportedValues != null, "SupportedValues collection must be initialized before accessing GetDataValue");
            // First throws InvalidOperationException when no entry matches.
            return supportedValues.First(v => v.DisplayValue == timeValue).WriteValue;
        }

        private decimal GetTimeValue(ulong dataValue)
        {
            Contract.Assert(supportedValues != null, "SupportedValues collection must be initialized before accessing GetTimeValue");
            return supportedValues.First(v => v.WriteValue == dataValue).DisplayValue;
        }

        private List<MsrSupportedValue> GetTimeWindowSupportedValues(decimal maxValue)
        {
            var displayValues = new List<MsrSupportedValue>();
            var timeUnit = msrAccess.ReadMsr(MsrFieldId.TimeUnit);
            double packageTimeUnit = 1 / Math.Pow(2, timeUnit);
            var maxRoundupValue = msrAccess.ReadMsr(MsrFieldId.PowerInfo);

            for (int i = 0; i <= maxValue; i++)
            {
                // Bits 6:5 are a quarter-step fraction and the remaining low bits are an exponent.
                // For i = 74, fraction is 2 and exponent is 10, giving 1.5 × 1024 = 1536 time
                // units.
                long fraction = (i & PowerLimitFractionMask) >> 5;
                long exponent = i & ~PowerLimitFractionMask;
                double lowFractionData = (1 + (fraction / 4d)) * (Math.Pow(2, exponent));

                // A PowerInfo reading of 0 applies no cap. Otherwise, windows longer than it are
                // left out of the table.
                if ((0 < maxRoundupValue) &&
                    (lowFractionData > maxRoundupValue))
                {
                    continue;
                }

                decimal shortValue = (decimal)(lowFractionData * packageTimeUnit);
                displayValues.Add(new MsrSupportedValue() { DisplayValue = shortValue, WriteValue = (uint)i });
            }
            // Encoding order is not time order: i = 1 gives 2 units while i = 32 gives 1.25.
            // Sorting puts the published values in ascending time.
            return displayValues.OrderBy(v => v.DisplayValue).ToList();
        }
    }
}
