using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.HardwareAccess
{
    public class MsrValueConversion
    {
        /// <summary>
        /// Stores the TDP Multiplier.
        /// </summary>
        private static decimal tdpMultiplier;

        /// <summary>
        /// Stores the MinPkgPower value.
        /// </summary>
        private static decimal minPkgPower;

        /// <summary>
        /// Stores the Maximum package power value.
        /// </summary>
        private static decimal maxPkgPower;

        /// <summary>
        /// Stores the msrAccess object.
        /// </summary>
        private IMsrAccess msrAccess;

        /// <summary>
        /// Stores the Platform information.
        /// </summary>
        private IPlatformInformation platformInfo;

        /// <summary>
        /// Initializes a new instance of the MsrValueConversion class.
        /// </summary>
        public MsrValueConversion()
            : this(IoC.Resolve<IMsrAccess>(), IoC.Resolve<IPlatformInformation>())
        { }

        /// <summary>
        /// Initializes a new instance of the MsrValueConversion class.
        /// </summary>
        /// <param name="access">Msr access object.</param>
        /// <param name="platInfo">Platform information object.</param>
        public MsrValueConversion(IMsrAccess access, IPlatformInformation platInfo)
        {
            Contract.Assert(access != null, "msrAccess must not be null");
            Contract.Assert(platInfo != null, "platformInfo must not be null");
            msrAccess = access;
            platformInfo = platInfo;
            MsrMultipliers = new Dictionary<MsrFieldId, decimal>();
            MsrMultipliers.Add(MsrFieldId.MSR_RATIO_LIMIT_MP, (decimal)0.125); // Scaling for RATIO_LIMIT value
            if (msrAccess.IsMsrValidForThisPlatform(MsrFieldId.MSR_PKG_POWER_LIMIT))
            {
                // The power unit field is an exponent, so each raw step is 1/2^unit. For example,
                // unit 3 gives 0.125 per step. These fields are static and shared by every
                // instance. Each construction on a platform with a valid package power limit
                // overwrites them; otherwise they keep whatever an earlier instance set.
                tdpMultiplier = (decimal)(1 / Math.Pow(2, msrAccess.ReadMsr(MsrFieldId.MSR_RAPL_POWER_UNIT)));
                minPkgPower = msrAccess.ReadMsr(MsrFieldId.PACKAGE_MIN_POWER);
                maxPkgPower = msrAccess.ReadMsr(MsrFieldId.PACKAGE_MAX_POWER);
                MsrMultipliers.Add(MsrFieldId.MSR_PKG_POWER_LIMIT, tdpMultiplier);
                MsrMultipliers.Add(MsrFieldId.MSR_DRAM_POWER_LIMIT, tdpMultiplier);
            }
        }

        /// <summary>
        /// Gets a dictionary of Multipliers.
        /// </summary>
        public Dictionary<MsrFieldId, decimal> MsrMultipliers { get; private set; }

        /// <summary>
        /// Gets the MSR Converted value for the given id.
        /// </summary>
        /// <param name="id">Msr fieldId.</param>
        /// <param name="value">Msr Value.</param>
        /// <returns>Decimal value of the MSR Converted value.</returns>
        public decimal GetConvertedValue(MsrFieldId id, decimal value)
        {
            // Fields without a multiplier are returned unchanged.
            if (MsrMultipliers.ContainsKey(id))
            {
                return value * MsrMultipliers[id];
            }

            return value;
        }

        /// <summary>
        /// Gets a list of Supported values for the given Msr.
        /// </summary>
        /// <param name="msr">Msr Field Information.</param>
        /// <returns>List of Supported values.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Condition added to limit PL1/PL2 range")]
        public List<MsrSupportedValue> GetMsrSupportedValues(MsrFieldInfo msr)
        {
            Contract.Assert(msr != null, "MSR field info must not be null");
            List<MsrSupportedValue> msrSupportedValues = new List<MsrSupportedValue>();
            // A null field returns an empty list.
            if (msr != null)
            {
                decimal fieldStart, fieldEnd = 0;
                fieldStart = 0;
                // The largest raw value the field can hold. For example, a length of 8 gives 255.
                fieldEnd = (decimal)Math.Pow(2, msr.Length) - 1;
                decimal displayMultiplier = MsrMultipliers.ContainsKey(msr.Id) ? MsrMultipliers[msr.Id] : Decimal.One;

                // Apply Ratio restriction only for turbo ratio fields
                uint fieldMaxValue = 255;
                // The position in TurboRatio selects the matching entry in CoreMaxTurboRatio. A
                // value of 255 means no ratio restriction.
                int inx = MsrFieldInfo.TurboRatio.ToList().IndexOf(msr.Id);
                if (inx > -1)
                {
                    fieldMaxValue = ControlIdHelper.CoreMaxTurboRatio[inx];
                }

                switch (msr.Id)
                {
                    case MsrFieldId.MSR_PKG_POWER_LIMIT:
                    case MsrFieldId.MSR_DRAM_POWER_LIMIT:
                        fieldStart = minPkgPower;
                        // BDW and KBL always keep the full field width as the upper bound. A zero
                        // maximum power is also treated as unknown and leaves the field width in
                        // place.
                        if (platformInfo.ProcessorFamily != ProcessorFamily.BDW
                            && platformInfo.ProcessorFamily != ProcessorFamily.KBL)
                        {
                            if (!maxPkgPower.Equals(Decimal.Zero))
                            {
                                fieldEnd = maxPkgPower;
                            }
                        }
                        
                        break;
                    case MsrFieldId.MSR_PKG_POWER_LIMIT_TIMEWINDOW:
                        TdpTimeWindow timeWindowObject = new TdpTimeWindow(this.msrAccess);
                        // The time window builds its own list from the full field maximum and
                        // returns early, so the power limit trimming below never applies to it.
                        return timeWindowObject.GetTimeWindowSupportedValues(fieldEnd);
                }

                // On a locked part with a restricted turbo ratio, only the current register value
                // is offered, and it is shown unscaled.
                if ((fieldMaxValue != 255) && !platformInfo.IsUnlockedPart)
                {
                    ulong msrValue = msrAccess.ReadMsr(msr.Id);
                    msrSupportedValues.Add 
                    (
                        new MsrSupportedValue() 
                        { 
                            DisplayValue = (decimal)msrValue, 
                            WriteValue = msrValue 
                        }
                    );

                    return msrSupportedValues;
                }
                else
                {
                    // There is one entry per raw step. Only the display value is scaled.
                    for (decimal i = fieldStart; i <= fieldEnd; ++i)
                    {
                        msrSupportedValues.Add
                        (
                            new MsrSupportedValue()
                            {
                                DisplayValue = i * displayMultiplier,
                                WriteValue = (UInt64)i
                            }
                        );
                    }
                }

                // Limit PL1 and PL2 to the range 1 to 1000. If the last step is greater than 1000, keep it as the last step
                if (msr.Id == MsrFieldId.MSR_PKG_POWER_LIMIT || msr.Id == MsrFieldId.MSR_DRAM_POWER_LIMIT )
                {
                    // The last entry is captured before filtering so that a top step above 1000
                    // survives. With 0.125 per step, the 1..1000 window keeps raw values 8 to
                    // 8000.
                    MsrSupportedValue maxValue = msrSupportedValues.LastOrDefault();
                    msrSupportedValues = msrSupportedValues.Where(item => item.DisplayValue >= 1 && item.DisplayValue <= 1000).ToList();
                    if (maxValue.DisplayValue > 1000.0m)
                    {
                        msrSupportedValues.Add(maxValue);
                    }
                }
            }

            return msrSupportedValues;
        }
    }
}
