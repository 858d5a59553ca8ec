namespace BravaRex.Common
{
    /// <summary>
    /// Where a model-specific register field lives: bits [Offset, Offset + Length) of the register at Address.
    /// </summary>
    public class MsrFieldInfo : FieldInfoBase<MsrFieldInfo>
    {
        public MsrFieldId Id { get; set; }

        public ulong Address { get; set; }

        public byte Offset { get; set; }

        /// <summary>
        /// Gets or sets the width in bits; 64 is the whole register.
        /// </summary>
        public byte Length { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the field may be written while the system runs.
        /// </summary>
        public bool IsRealTime { get; set; }
    }
}
