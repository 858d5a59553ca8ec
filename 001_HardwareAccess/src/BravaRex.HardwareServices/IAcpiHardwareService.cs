namespace BravaRex.HardwareServices
{
    /// <summary>
    /// The BIOS tuning interface reached through ACPI. Buffers use the layouts of <see cref="AcpiHardwareSerialization"/>;
    /// a status of <see cref="AcpiStatusCode.AcpiOK"/> means success.
    /// </summary>
    public interface IAcpiHardwareService
    {
        /// <summary>
        /// Gets the physical address of the buffer the BIOS exchanges SMI settings through.
        /// </summary>
        void GetSmiPhysicalAddress(out uint status, out uint physicalAddress);

        /// <summary>
        /// Gets the value to write to the SMI command port.
        /// </summary>
        uint GetSmiCommandValue();

        void GetAvailableControls(out uint status, out byte[] data);

        void GetSupportedDiscreteValues(uint controlId, out uint status, out byte[] data);

        /// <summary>
        /// Gets the settings of XMP profile 1 or 2.
        /// </summary>
        void GetXmpData(uint profileId, out uint status, out byte[] data);
    }
}
