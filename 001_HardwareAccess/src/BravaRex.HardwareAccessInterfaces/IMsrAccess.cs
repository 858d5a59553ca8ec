using BravaRex.Common;

namespace BravaRex.HardwareAccessInterfaces
{
    /// <summary>
    /// Reads and writes model-specific register fields.
    /// </summary>
    public interface IMsrAccess
    {
        /// <summary>
        /// Reads a field, shifted down to bit 0.
        /// </summary>
        ulong ReadMsr(MsrFieldId fieldId);

        /// <summary>
        /// Writes a field; returns 0 on success.
        /// </summary>
        uint WriteMsr(MsrFieldId fieldId, ulong value);

        /// <summary>
        /// Tells whether the field exists on this processor.
        /// </summary>
        bool IsMsrValidForThisPlatform(MsrFieldId fieldId);
    }
}
