/*
 * Turns raw RAPL time-window encodings into seconds and lists the encodings that give whole-second
 * values. GetTimeWindowSupportedValues first lowers maxTimeValue to the decoded
 * PACKAGE_MAX_TIME_WINDOW when that MSR is nonzero. It then decodes each encoding below the
 * caller's bound through GetTimeWindowDisplayValue, which clamps every result to maxTimeValue.
 * Each decode reads MSR_RAPL_TIME_UNIT again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;

namespace BravaRex.HardwareAccess
{
    public class TdpTimeWindow
    {
        #region Constants
        /// <summary>
        /// Bits 5 and 6 hold the fraction, and every other bit of the value forms the exponent.
        /// </summary>
        private const UInt32 TimeWindowFractionMask = 0x60;
        #endregion

        #region Member variables
        private IMsrAccess msrAccess;
        /// <summary>
        /// Upper clamp for decoded values. The max-window MSR is decoded while this still holds the
        /// constant, so that step can only lower it.
        /// </summary>
        private decimal maxTimeValue = XtuHardwareConstants.TdpPL1MaxTauValue;
        #endregion

        /// <summary>
        /// Initializes a new instance of the TdpTimeWindow class.
        /// </summary>
        public TdpTimeWindow(IMsrAccess msrAccess)
        {
            Contract.Assert(msrAccess != null, "msrAccess must not be null");
            this.msrAccess = msrAccess;
        }

        /// <summary>
        /// Gets a list of supported values.
        /// </summary>
        /// <param name="maxValue">max timevalue.</param>
        /// <returns>List of MsrSupportedValue.</returns>
        public List<MsrSupportedValue> GetTimeWindowSupportedValues(decimal maxValue)
        {
            List<MsrSupportedValue> msrSupportedValues = new List<MsrSupportedValue>();
            ulong maxValueMsr = msrAccess.ReadMsr(MsrFieldId.PACKAGE_MAX_TIME_WINDOW);
            if (maxValueMsr != 0)
            {
                maxTimeValue = GetTimeWindowDisplayValue(maxValueMsr);
            }

            // maxValue is an exclusive bound on encodings; e.g. 127 tries 0 through 126.
            for (ulong i = 0; i < maxValue; ++i)
            {
                try
                {
                    decimal value = this.GetTimeWindowDisplayValue(i);

                    // Keeps whole seconds between the minimum tau and the current maximum.
                    // Encodings that decode past the maximum are clamped to maxTimeValue, so
                    // several of them can share that value.
                    if ((value >= XtuHardwareConstants.TdpPL1MinTauValue) && (value <= maxTimeValue) && (value % 1) == 0)
                    {
                        msrSupportedValues.Add(new MsrSupportedValue
                        {
                            DisplayValue = Math.Round(value, 3),
                            WriteValue = i
                        });
                    }
                }
                catch (Exception e)
                {
                    Log.LogError("Exception in GetTimeWindowSupportedValues : " + e.ToString());
                }
            }

            msrSupportedValues = msrSupportedValues.OrderBy(v => v.DisplayValue).ToList();

            // OrderBy is stable and GroupBy keeps first occurrences, so among equal display values
            // the lowest encoding is kept.
            List<MsrSupportedValue> filteredMsrSupportedValues = msrSupportedValues.GroupBy(v => v.DisplayValue)
                .Select(v => v.First())
                .ToList();

            return filteredMsrSupportedValues;
        }

        /// <summary>
        /// Gets the time Window value.
        /// </summary>
        /// <param name="dataValue">Data value.</param>
        /// <returns>Decimal value of the time Window value.</returns>
        public decimal GetTimeWindowDisplayValue(ulong dataValue)
        {
            ulong raplTimeUnit = msrAccess.ReadMsr(MsrFieldId.MSR_RAPL_TIME_UNIT);

            // e.g., if Time_Unit is 0101b, then time_unit_time_multiplier = 0.03125.
            double timeUniteTimeMultiplier = 1 / (Math.Pow(2, raplTimeUnit));

            // Extract Fraction part
            ulong fraction = (dataValue & TimeWindowFractionMask) >> 5;

            // Extract Time Window value
            ulong timeWindowValue = dataValue & ~TimeWindowFractionMask;

            // Evaluate Time_Window * time_unit_time_multiplier
            // Time_Window value is calculated as (1.0 + Fraction/4.0) * 2 ^ (Time_Window).
            double result = (1.0 + (double)fraction / 4.0) * Math.Pow(2, timeWindowValue);
            // A double too large for decimal, such as 2 raised to a large exponent, makes the cast
            // throw, and that encoding then reports maxTimeValue.
            try
            {
                // Trace: time unit 10 gives a multiplier of 1/1024. dataValue 0x2A has fraction 1
                // and exponent 10, so (1 + 1/4) * 1024 / 1024 = 1.25 seconds.
                decimal tauInSeconds = (decimal)(result * timeUniteTimeMultiplier);

                return tauInSeconds <= maxTimeValue ? tauInSeconds : maxTimeValue;
            }
            catch(Exception)
            {
                return maxTimeValue;
            }
        }
    }
}
