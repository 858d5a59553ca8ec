namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// The outcome of a write to a hardware access device.
    /// </summary>
    public enum WriteResult
    {
        Success = 0,
        Failed = 1,
    }
}
