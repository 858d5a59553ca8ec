namespace BravaRex.HardwareServices
{
    /// <summary>
    /// One value of a discrete BIOS control.
    /// </summary>
    public class AcpiDiscreteValue
    {
        public int DisplayValue { get; set; }

        public uint BiosValue { get; set; }
    }
}
