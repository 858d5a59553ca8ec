namespace BravaRex.Common
{
    using BravaRex.Common.DataFormats;

    /// <summary>
    /// Where an overclocking mailbox field lives: bits [Offset, Offset + Length) of the 32-bit data word
    /// that ReadCommand returns for (Param1, Param2), written back whole with WriteCommand.
    /// A command of 0 means the field cannot be read (or written).
    /// </summary>
    public class MailboxFieldInfo : FieldInfoBase<MailboxFieldInfo>
    {
        public uint Id { get; set; }

        public uint ReadCommand { get; set; }

        public uint WriteCommand { get; set; }

        /// <summary>
        /// Gets or sets the first parameter: the domain for per-domain commands, the VR address for IccMax.
        /// </summary>
        public uint Param1 { get; set; }

        public uint Param2 { get; set; }

        public int Offset { get; set; }

        public int Length { get; set; }

        public DataFormat DataFormat { get; set; }
    }
}
