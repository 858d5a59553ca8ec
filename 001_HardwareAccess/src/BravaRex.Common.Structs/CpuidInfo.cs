namespace BravaRex.Common.Structs
{
    /// <summary>
    /// The registers one CPUID leaf returns.
    /// </summary>
    public struct CpuidInfo
    {
        public uint eax;
        public uint ebx;
        public uint ecx;
        public uint edx;
    }
}
