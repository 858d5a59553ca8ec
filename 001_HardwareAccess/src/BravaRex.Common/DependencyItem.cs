namespace BravaRex.Common
{
    /// <summary>
    /// A control whose proposed value or enabled state a dependency rule changed.
    /// </summary>
    public class DependencyItem
    {
        public uint ControlId { get; set; }

        public decimal Value { get; set; }

        public bool Enabled { get; set; }
    }
}
