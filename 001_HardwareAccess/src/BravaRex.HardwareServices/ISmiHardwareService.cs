namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The BIOS settings exchanged through an SMI. Buffers use the layout of <see cref="SmiHardwareSerialization"/>.
    /// </summary>
    public interface ISmiHardwareService
    {
        /// <summary>
        /// Sets the value written to the SMI command port.
        /// </summary>
        void SetSmiAddress(uint ioPort);

        /// <summary>
        /// Sets the physical address of the exchange buffer.
        /// </summary>
        void SetSmiPhysicalAddress(uint physicalAddress);

        /// <summary>
        /// Reads every setting; null when the BIOS gives none.
        /// </summary>
        byte[] ReadValues();

        /// <summary>
        /// Writes the given settings; the BIOS applies them at the next boot.
        /// </summary>
        void WriteValues(byte[] buffer);
    }
}
