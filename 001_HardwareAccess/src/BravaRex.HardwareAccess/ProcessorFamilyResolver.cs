namespace BravaRex.HardwareAccess
{
    using BravaRex.Common;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Processor Family extraction class.  
    /// </summary>
    public static class ProcessorFamilyResolver
    {
        private const uint ArrowLakeSModel = 0xC0660;

        private const uint ArrowLakeS32CModel = 0xA06C0;

        /// <summary>
        /// Clears bits 0-3, 14-15 and 28-31 before matching, so stepping and those bits never
        /// change the result. Each case constant must have them zero, or it can never match.
        /// </summary>
        private const uint ProcessorFamilyTypeMask = 0xFFF3FF0;

        private const uint ProcessorSteppingMask = 0x0F;

        /// <summary>
        /// Determines an enumeration of processor family based on its CPUID.
        /// </summary>
        /// <param name="cpuId">Platform dependent cpuid for specific processor.</param> 
        /// <returns>Returns the processor family of the processor id provided.</returns>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")] // cyclomatic complexity
        public static ProcessorFamily DetermineFamily(uint cpuId)
        {
            Log.LogInformation($"Determining processor family from id {cpuId}");
            ProcessorFamily processorFamily = ProcessorFamily.Unknown;

            // Example: 0xC0662 masks to 0xC0660 and gives Nova, and so does 0xC0667. Any value not
            // listed gives Unknown.
            switch (cpuId & ProcessorFamilyTypeMask)
            {
                case ArrowLakeS32CModel:
                case ArrowLakeSModel:
                    processorFamily = ProcessorFamily.Nova;
                    break;

                default:
                    processorFamily = ProcessorFamily.Unknown;
                    break;
            }

            Log.LogImportant("Processor Family is: {0}", processorFamily.ToString());
            return processorFamily;
        }

        /// <summary>
        /// Determines a processor's stepping identifier based on a firmware reported CPUID
        /// </summary>
        /// <param name="cpuId">CPU ID reported by CCF</param>
        /// <returns>Processor stepping identifier.</returns>
        public static uint DetermineStepping(uint cpuId)
        {
            // Keeps only the low four bits, so the result is always 0-15. For 0xC0662 it is 2.
            return cpuId & ProcessorSteppingMask;
        }

        /// <summary>
        /// Determines an enumeration of processor model based on its CPUID and Brand String.
        /// </summary>
        /// <param name="cpuId">Platform dependent cpuid for specific processor.</param> 
        /// <param name="brandString">Platform dependent brand, ala 9900k</param> 
        /// <returns>Returns the processor model of the processor id provided.</returns>
        internal static ProcessorModel DetermineModel(uint cpuId, string brandString)
        {
            ProcessorModel processorModel = ProcessorModel.Unspecified;
            // Uses the same mask and constants as DetermineFamily, so only ids that resolve to
            // Nova get a model here. All other ids stay Unspecified.
            switch (cpuId & ProcessorFamilyTypeMask)
            {
                case ArrowLakeS32CModel:
                case ArrowLakeSModel:
                    // Both checks are case-sensitive. A null brand string gives Unlocked, and "HX
                    // " also matches HX followed by more text.
                    if (brandString != null && (brandString.EndsWith("HX") || brandString.Contains("HX ")))
                    {
                        processorModel = ProcessorModel.BoDesktop;
                    }
                    else
                    {
                        processorModel = ProcessorModel.Unlocked;
                    }

                    break;

                default:
                    processorModel = ProcessorModel.Unspecified;
                    break;
            }

            Common.Log.LogImportant($"Processor model is {processorModel}");

            return processorModel;
        }
    }
}
