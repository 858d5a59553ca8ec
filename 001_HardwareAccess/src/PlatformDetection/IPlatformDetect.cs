namespace PlatformDetection
{
    /// <summary>
    /// Facts about the platform outside the processor cores.
    /// </summary>
    public interface IPlatformDetect
    {
        /// <summary>
        /// Gets a value indicating whether integrated graphics are present and enabled.
        /// </summary>
        bool IsiGfxPresent { get; }
    }
}
