namespace BravaRex.Common
{
    using System;

    public static class Contract
    {
        /// <summary>
        /// Throws when the condition does not hold.
        /// </summary>
        public static void Assert(bool condition, string format, params object[] args)
        {
            if (!condition)
            {
                throw new InvalidOperationException(args == null || args.Length == 0 ? format : string.Format(format, args));
            }
        }
    }
}
