namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The state of the connection to the IPF service.
    /// </summary>
    public enum IpfConnectionStatus
    {
        CONNECTED = 0,
        ERROR,
        FAILED_TO_START,
        INVALID_VERSION,
        REBOOT_REQUIRED,
    }
}
