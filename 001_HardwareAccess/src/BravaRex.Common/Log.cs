/*
 * Formats each message, prefixes the local time to the millisecond and a level tag, and writes one
 * line to standard error. Every public method goes through Write.
 */
namespace BravaRex.Common
{
    using System;

    /// <summary>
    /// Service log. Writes to standard error so that the service's own output stays readable.
    /// </summary>
    public static class Log
    {
        public static void LogInformation(string format, params object[] args) => Write("INFO", format, args);

        public static void LogInformation(Exception e) => Write("INFO", e.ToString());

        public static void LogImportant(string format, params object[] args) => Write("IMPORTANT", format, args);

        public static void LogImmediate(string format, params object[] args) => Write("IMMEDIATE", format, args);

        public static void LogWarning(string format, params object[] args) => Write("WARNING", format, args);

        public static void LogWarning(Exception e) => Write("WARNING", e.ToString());

        public static void LogError(string format, params object[] args) => Write("ERROR", format, args);

        public static void LogError(Exception e) => Write("ERROR", e.ToString());

        /// <summary>
        /// The exception's full text, including its stack trace, follows the formatted message on
        /// the same line.
        /// </summary>
        public static void LogError(Exception e, string format, params object[] args) => Write("ERROR", Format(format, args) + " " + e);

        public static void LogCritical(string format, params object[] args) => Write("CRITICAL", format, args);

        private static void Write(string level, string format, params object[] args)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} [{1}] {2}", DateTime.Now, level, Format(format, args));
        }

        private static string Format(string format, object[] args)
        {
            // Without arguments the text is used as is, so braces in an exception's text or in a
            // plain message cannot trip string.Format.
            if (args == null || args.Length == 0)
            {
                return format;
            }

            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                // A malformed format does not throw out of a log call; the raw format is written
                // instead, followed by the arguments joined with commas.
                return format + " " + string.Join(", ", args);
            }
        }
    }
}
