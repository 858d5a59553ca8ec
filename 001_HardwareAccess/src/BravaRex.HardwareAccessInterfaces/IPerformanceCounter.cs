namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// An operating system performance counter.
    /// </summary>
    public interface IPerformanceCounter
    {
        /// <summary>
        /// Samples the counter.
        /// </summary>
        decimal NextValue();
    }
}
