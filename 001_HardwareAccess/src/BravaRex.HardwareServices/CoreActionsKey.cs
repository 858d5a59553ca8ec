namespace BravaRex.HardwareServices
{
    /// <summary>
    /// A core parking request.
    /// </summary>
    public enum CoreActionsKey
    {
        Park,
        Unpark,
    }
}
