namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A set of logical cores within one processor group of 64, with the data to write to them.
    /// </summary>
    public class GroupAffinity
    {
        public ushort Group { get; set; }

        /// <summary>
        /// Bit n selects logical core Group * 64 + n.
        /// </summary>
        public ulong Mask { get; set; }

        public ulong Data { get; set; }
    }
}
