/*
 * Reports the Ivy Bridge memory clock multiplier as one read-only tuning control. Initialize reads
 * a 4-byte MCHBAR register once and picks 1 or 1.3333 from bit 8. The TuningControls getter builds
 * a new single-entry array from that cached value on each call. On other platforms, or before
 * Initialize, no control is listed, and Write rejects every request.
 */
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;
using Microsoft.Practices.Unity;
using System;
using System.Collections.Generic;

namespace BravaRex.HardwareAccess
{
    public class IvbMemClkMltAccess : IHardwareAccessDevice
    {
        private static readonly decimal MemClockRatioOne = new decimal(1);
        /// <summary>
        /// Rounding to 4 places gives 1.3333, the value reported when bit 8 is clear.
        /// </summary>
        private static readonly decimal MemClockRatioOneAndThird = new decimal(Math.Round(1.3333333333333333, 4));

        private const uint MemoryClockMultBitMask = 0x100;

        private readonly IPlatformInformation platformInfo;
        private readonly IMchBarService mmioAccess;
        /// <summary>
        /// Set only when Initialize runs on IvyBridge. While false, TuningControls returns an empty
        /// array.
        /// </summary>
        private bool supported;

        private decimal activeValue = new decimal(1);

        public IvbMemClkMltAccess(IMchBarService mmioAccess, IPlatformInformation platformInfo)
        {
            Common.Contract.Assert(mmioAccess != null, "mmioAccess must not be null");
            Common.Contract.Assert(platformInfo != null, "platformInfo must not be null");

            this.mmioAccess = mmioAccess;
            this.platformInfo = platformInfo;
        }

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

        public IEnumerable<Common.TuningControlData> TuningControls
        {
            get
            {
                if (!supported)
                {
                    return new Common.TuningControlData[0];
                }

                // The supported values hold only the current value and Settable is false, so the
                // control offers no other choice.
                return new[]
                {
                    new Common.TuningControlData
                    {
                        ControlId = (uint)Common.ControlId.IvbMemoryClockRatio,
                        Active = activeValue,
                        Default = activeValue,
                        AtBoot = activeValue,
                        Settable = false,

                        SupportedValues = new[]
                        {
                            activeValue
                        }
                    }
                };
            }
        }

        [InjectionMethod]
        public void Initialize()
        {

            if (platformInfo.ProcessorFamily != Common.ProcessorFamily.IvyBridge)
            {
                return;
            }

            Common.Log.LogImportant("Initializing IVB Memory Clock Multiplier control access");

            supported = true;

            // read memory clock setting first
            var val = mmioAccess.ReadMchBarOffset(MchBarOffset.MemClockRatio, 4);

            // Bit 8 decides the ratio. A read of 0x100 gives 1, and a read of 0x0FF gives 1.3333.
            var bitValue = (val & MemoryClockMultBitMask) != 0;

            if(bitValue)
            {
                activeValue = MemClockRatioOne;
            }
            else
            {
                activeValue = MemClockRatioOneAndThird;
            }
            
            Common.Log.LogImportant("IVB Memory Clock Multiplier control access Initialized");

        }

        public BravaRex.HardwareAccessInterfaces.WriteResult Write(uint controlId, decimal value)
        {
            // Every request is rejected, which matches Settable being false above.
            return HardwareAccessInterfaces.WriteResult.OperationNotSupported;
        }

        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }
    }
}
