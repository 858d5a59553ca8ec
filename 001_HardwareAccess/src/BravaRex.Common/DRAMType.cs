namespace BravaRex.Common
{
    /// <summary>
    /// The memory technology of a module.
    /// </summary>
    public enum DRAMType
    {
        Unknown = 0,
        DDR4,
        DDR5,
    }
}
