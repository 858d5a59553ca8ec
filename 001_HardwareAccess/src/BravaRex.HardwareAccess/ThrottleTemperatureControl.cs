/*
 * Exposes the thermal throttle temperature as one tuning control, computed from IPF as TjMax minus
 * the TCC offset. The constructor reads TjMax, the current offset and whether the offset is
 * programmable, and offers temperatures from TjMax-63 up to TjMax. Write turns a requested
 * temperature back into an offset and writes it only when it differs. It then reads the offset
 * back to detect a write that did not take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IntelOverclockingSDK.Common;
using BravaRex.Common;
using BravaRex.HardwareAccessInterfaces;
using BravaRex.HardwareServices;

namespace BravaRex.HardwareAccess
{
    internal class ThrottleTemperatureControl : IHardwareAccessDevice
    {
        private IIpfService _ipf;

        private const uint TjMaxOffsetControlId = 32006;
        private const string IPF_TJMAX_PATH = "Platform.SOC.Thermal.TjMax";
        private const string IPF_TCCOFFSET_PATH = "Platform.SOC.Thermal.TCCOffset";

        public ThrottleTemperatureControl(IIpfService ipf)
        {
            _ipf = ipf;

            // Any IPF failure here is only logged, leaving TuningControls unassigned.
            try
            {
                bool isTccOffsetProgrammable = _ipf.GetBoolValue("Platform.SOC.Thermal.IsTCCOffsetProgrammable");
                int tjMax = (int)_ipf.GetTemperatureValue(IPF_TJMAX_PATH);
                decimal activeValue = GetActiveValue();

                // 63 is the maximum offset below TjMax.
                var lowestOffset = checked(tjMax - 63);

                // Range(tjMax - 63, 64) yields tjMax-63 through tjMax; with TjMax 100 that is 37
                // to 100, matching offsets 63 down to 0. Settable follows the
                // IsTCCOffsetProgrammable flag.
                TuningControls = new List<TuningControlData>()
                {
                    new TuningControlData
                    {
                        ControlId = TjMaxOffsetControlId,
                        Active = activeValue,
                        AtBoot = activeValue,
                        Default = activeValue,
                        Settable = isTccOffsetProgrammable,
                        SupportedValues = Enumerable.Range(lowestOffset, 64).Select(x => (decimal)x).ToList()
                    }
                };
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to create Thermal Throttle Temperature control: " + ex.Message);
            }
        }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public bool SuppliesDefaultValue { get { return false; } }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public bool IsRealTimeDevice { get { return true; } }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public bool PromiscuousListener { get { return false; } }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public IEnumerable<TuningControlData> TuningControls { get; private set; }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public decimal GetTuningControlByID(uint controlID)
        {
            return 0;
        }

        private decimal GetActiveValue()
        {
            decimal tjMax = _ipf.GetTemperatureValue(IPF_TJMAX_PATH);
            decimal offset = _ipf.GetTemperatureValue(IPF_TCCOFFSET_PATH);
            // For example, TjMax 100 and offset 10 report a throttle temperature of 90.
            return tjMax - offset;
        }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public Dictionary<uint, decimal> GetActiveValuesMap()
        {
            var ret = new Dictionary<uint, decimal>();

            ret[TjMaxOffsetControlId] = GetActiveValue();

            return ret;
        }

        /// <summary>
        /// {inheritdoc}
        /// </summary>
        public TuningResult Write(uint controlId, decimal value)
        {
            if (controlId != TjMaxOffsetControlId)
            {
                // Ids this device does not own return None rather than Failure.
                return new TuningResult(controlId, TuningErrorCode.None);
            }

            try
            {
                decimal currentOffset = _ipf.GetTemperatureValue(IPF_TCCOFFSET_PATH);
                decimal tjMax = _ipf.GetTemperatureValue(IPF_TJMAX_PATH);

                // The requested temperature becomes an offset below TjMax, e.g. TjMax 100 and
                // value 85 give 15. If that equals the current offset, Success is returned with no
                // write.
                decimal desiredOffset = tjMax - value;
                if (currentOffset != desiredOffset)
                {
                    // The uint cast truncates any fraction and throws OverflowException for a
                    // negative offset, as when the value exceeds TjMax; the result then passes
                    // through FromCelsiusToDeciKelvin before being written.
                    long newOffset = CommonDefinitions.FromCelsiusToDeciKelvin((uint)desiredOffset);
                    _ipf.SetValue(IPF_TCCOFFSET_PATH, newOffset);
                    decimal actualNewOffset = _ipf.GetTemperatureValue(IPF_TCCOFFSET_PATH);

                    // Only a read-back equal to the old offset counts as failure; any changed
                    // value is reported as Success.
                    if (actualNewOffset == currentOffset)
                    {
                        return new TuningResult(controlId, TuningErrorCode.Failure);
                    }
                }

                return new TuningResult(controlId, TuningErrorCode.Success);
            }
            catch (Exception ex)
            {
                // Exceptions, including that overflow, become Failure.
                Log.LogError("Failed to write Thermal Throttle Temperature control: " + ex.Message);
                return new TuningResult(controlId, TuningErrorCode.Failure);
            }
        }
    }
}
