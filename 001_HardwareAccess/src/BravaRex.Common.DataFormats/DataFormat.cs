namespace BravaRex.Common.DataFormats
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// How the raw bits of a mailbox field map to a value. Raw values are the field's bits shifted
    /// down to bit 0; bits above the field's width are ignored.
    /// </summary>
    public abstract class DataFormat
    {
        /// <summary>
        /// Bits should be 1 to 32 and Unit non-zero: decimal division by zero in ValueToBytes
        /// throws.
        /// </summary>
        protected DataFormat(int bits, decimal unit)
        {
            Bits = bits;
            Unit = unit;
        }

        /// <summary>
        /// Gets the width of the field in bits.
        /// </summary>
        protected int Bits { get; }

        /// <summary>
        /// Gets the value of one raw step.
        /// </summary>
        protected decimal Unit { get; }

        /// <summary>
        /// A uint shift of 32 wraps to a shift of 0 in C#, which would give a mask of 0, hence the
        /// special case.
        /// </summary>
        protected uint Mask => Bits >= 32 ? uint.MaxValue : (1u << Bits) - 1;

        public decimal BytesToValue(uint bytes)
        {
            // Example: a 12-bit field of 1/1024 V with raw 1228 gives 1228/1024 ≈ 1.199 V.
            return ToSteps(bytes) * Unit;
        }

        /// <summary>
        /// Converts a value to raw bits, rounded to the nearest step and clamped to the field's range.
        /// </summary>
        public uint ValueToBytes(decimal value)
        {
            // Rounds before clamping, so an out-of-range value lands on the nearest end. Example:
            // 1.2 V at 1/1024 is 1228.8 steps, sent as 1229.
            decimal steps = Math.Round(value / Unit, MidpointRounding.AwayFromZero);
            return FromSteps((long)Math.Min(Math.Max(steps, MinSteps), MaxSteps));
        }

        /// <summary>
        /// Lists every raw value from one bound to the other, in ascending order of value, with its value.
        /// </summary>
        /// <param name="minBytes">The raw lower bound.</param>
        /// <param name="maxBytes">The raw upper bound.</param>
        public Dictionary<uint, decimal> GetValueList(uint minBytes, uint maxBytes)
        {
            var values = new Dictionary<uint, decimal>();
            // Walks steps, not raw values, so a signed range runs through zero in value order. If
            // minBytes stands for the larger value, the list is empty.
            for (long steps = ToSteps(minBytes); steps <= ToSteps(maxBytes); steps++)
            {
                uint bytes = FromSteps(steps);
                values[bytes] = BytesToValue(bytes);
            }

            return values;
        }

        /// <summary>
        /// Returns the raw value that stands for the smaller value.
        /// </summary>
        public uint Min(uint a, uint b)
        {
            // Compares values, not raw bits, so 0x7FF (-1) in an 11-bit signed field is below 0.
            // Ties return a.
            return ToSteps(a) <= ToSteps(b) ? a : b;
        }

        /// <summary>
        /// Returns the raw value that stands for the larger value.
        /// </summary>
        public uint Max(uint a, uint b)
        {
            return ToSteps(a) >= ToSteps(b) ? a : b;
        }

        public uint Min(IEnumerable<uint> values)
        {
            // Aggregate without a seed throws InvalidOperationException on an empty sequence.
            return values.Aggregate(Min);
        }

        public uint Max(IEnumerable<uint> values)
        {
            return values.Aggregate(Max);
        }

        protected abstract long MinSteps { get; }

        protected abstract long MaxSteps { get; }

        /// <summary>
        /// Converts raw bits to a count of steps.
        /// </summary>
        protected abstract long ToSteps(uint bytes);

        /// <summary>
        /// Converts a count of steps to raw bits.
        /// </summary>
        protected abstract uint FromSteps(long steps);
    }

    /// <summary>
    /// An unsigned field: value = raw × unit. Ratios and enable bits have unit 1, voltage targets
    /// 1/1024 V, currents 1/4 A.
    /// </summary>
    public class UnsignedFormat : DataFormat
    {
        public UnsignedFormat(int bits, decimal unit)
            : base(bits, unit)
        {
        }

        protected override long MinSteps => 0;

        protected override long MaxSteps => Mask;

        protected override long ToSteps(uint bytes)
        {
            return bytes & Mask;
        }

        protected override uint FromSteps(long steps)
        {
            return (uint)steps & Mask;
        }
    }

    /// <summary>
    /// A two's-complement field: value = signed raw × unit. Voltage offsets are 11 bits of 1/1024 V,
    /// expressed in mV (unit 1000/1024).
    /// </summary>
    public class SignedFormat : DataFormat
    {
        public SignedFormat(int bits, decimal unit)
            : base(bits, unit)
        {
        }

        /// <summary>
        /// Example: 11 bits span -1024 to 1023 steps, which is -1000 to about 999 mV at unit
        /// 1000/1024.
        /// </summary>
        protected override long MinSteps => -(1L << (Bits - 1));

        protected override long MaxSteps => (1L << (Bits - 1)) - 1;

        protected override long ToSteps(uint bytes)
        {
            long steps = bytes & Mask;
            // Example: 11-bit raw 0x7FF is 2047, above 1023, so it gives 2047 - 2048 = -1 step.
            return steps > MaxSteps ? steps - (1L << Bits) : steps;
        }

        protected override uint FromSteps(long steps)
        {
            // Masking keeps the low Bits of the two's complement, so -1 step in 11 bits becomes
            // 0x7FF.
            return (uint)steps & Mask;
        }
    }
}
