namespace BravaRex.Common
{
    using System;

    /// <summary>
    /// A driver or platform service could not be reached or refused a request.
    /// </summary>
    public class DriverAccessException : Exception
    {
        public DriverAccessException(string format, params object[] args)
            : base(args == null || args.Length == 0 ? format : string.Format(format, args))
        {
        }
    }
}
