namespace BravaRex.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A hardware field that exists only on some processor families.
    /// </summary>
    /// <typeparam name="T">The field type.</typeparam>
    public abstract class FieldInfoBase<T> where T : FieldInfoBase<T>
    {
        /// <summary>
        /// Gets or sets the families the field exists on (every model of them).
        /// </summary>
        public IReadOnlyCollection<ProcessorFamily> Families { get; set; } = Array.Empty<ProcessorFamily>();

        public bool IsCompatible(ProcessorFamily family, ProcessorModel model)
        {
            return Families.Contains(family);
        }
    }
}
