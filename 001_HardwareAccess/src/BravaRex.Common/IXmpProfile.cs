namespace BravaRex.Common
{
    /// <summary>
    /// One XMP profile of a memory module.
    /// </summary>
    public interface IXmpProfile
    {
        /// <summary>
        /// Position of the profile on the module.
        /// </summary>
        uint Index { get; }

        string Name { get; }

        /// <summary>
        /// xmpRevision is in the SPD form of IXMPSlot.XMPRevision, such as 0x30 for XMP 3.0.
        /// </summary>
        bool IsControlSupportedByXMPRevision(int xmpRevision, ControlIdHelper.XmpControls control);

        /// <summary>
        /// Reads a setting; int.MaxValue means the profile leaves it undefined.
        /// </summary>
        bool TryGetValue(ControlIdHelper.XmpControls control, out decimal value);

        /// <summary>
        /// Changes a setting in memory; <see cref="WriteXMPProfile"/> stores the profile.
        /// </summary>
        bool SetValue(ControlIdHelper.XmpControls control, decimal value);

        /// <summary>
        /// Tells whether a frequency-dependent setting is valid at the given memory frequency.
        /// </summary>
        bool IsProposedValueValid(ControlIdHelper.XmpControls control, decimal value, decimal frequency);

        /// <summary>
        /// Writes the changed profile to the module.
        /// </summary>
        bool WriteXMPProfile();
    }
}
