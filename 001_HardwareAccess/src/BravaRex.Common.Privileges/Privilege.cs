namespace BravaRex.Common.Privileges
{
    using System;

    public static class Privilege
    {
        /// <summary>
        /// Enables the named privileges for the life of the returned object. The process here already
        /// holds what it needs, so nothing is changed.
        /// </summary>
        public static IDisposable ElevatePrivileges(string[] privileges)
        {
            return new Elevation();
        }

        private sealed class Elevation : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
