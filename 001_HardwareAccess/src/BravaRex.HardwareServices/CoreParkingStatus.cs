namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The parking state of a core, as the value of a core parking control.
    /// </summary>
    public enum CoreParkingStatus : uint
    {
        Parked = 0,
        UnParked = 1,
    }
}
