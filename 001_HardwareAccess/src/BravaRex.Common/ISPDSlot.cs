namespace BravaRex.Common
{
    /// <summary>
    /// A memory module slot.
    /// </summary>
    public interface ISPDSlot
    {
        /// <summary>
        /// Position of the slot among the memory slots.
        /// </summary>
        int Index { get; }
    }
}
