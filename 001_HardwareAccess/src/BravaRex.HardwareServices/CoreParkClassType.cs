namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The classes for which the OS keeps a core parking state: the four Intel Thread Director
    /// workload classes, and the override that forces a core parked whatever the class.
    /// </summary>
    public enum CoreParkClassType : uint
    {
        Class0 = 0,
        Class1 = 1,
        Class2 = 2,
        Class3 = 3,
        ParkOverride = 4,
    }
}
