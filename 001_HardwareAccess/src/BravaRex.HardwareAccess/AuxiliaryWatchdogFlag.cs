/*
 * Keeps a marker file in the data directory whose presence records that the auxiliary watchdog was
 * started and not yet stopped. ApplicationStarted creates the file and ApplicationStopped deletes
 * it. Initialize, which Unity calls during resolution because of its InjectionMethod attribute,
 * copies whether the file exists into RecoveryFlag, so a file left by an earlier start without a
 * matching stop reads as true. Every file operation logs and swallows its exceptions, so callers
 * never see I/O failures.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using BravaRex.Common;
using Microsoft.Practices.Unity;
using Log = BravaRex.Common.Log;

namespace BravaRex.HardwareAccess
{
    /// <summary>
    /// Used to store and retrieve a persistent flag which indicates that the
    /// auxiliary watchdog service is running.
    /// </summary>
    public class AuxiliaryWatchdogFlag : IAuxiliaryWatchdogFlag
    {
        #region private members

        private object synchLock = new object();

        #endregion private members

        #region Constructors

        public AuxiliaryWatchdogFlag() { }

        #endregion Constructors

        #region Public Properties

        /// <summary>
        /// Set once in Initialize and not changed by later start or stop calls. True means the
        /// marker file existed at that moment; false also covers a failed existence check.
        /// </summary>
        public bool RecoveryFlag { get; private set; }

        private static string RunningFlagFilePath
        {
            get
            {
                return Path.Combine(FileSystemCommon.XtuDataDirectory, "AuxWatchdog");
            }
        }

        #endregion Public Properties

        #region Public Methods

        [InjectionMethod]
        public void Initialize()
        {
            lock (synchLock)
            {
                RecoveryFlag = GetRunningFlagStatus();

                Log.LogInformation("Initializing auxiliary watchdog flag - Recovery Status: {0}", this.RecoveryFlag);
            }
        }

        /// <summary>
        /// Sets the flag to indicate that the auxiliary watchdog is running.
        /// </summary>
        public void ApplicationStarted()
        {
            SetRunningFlag();
        }

        /// <summary>
        /// Clears the flag to indicate that the auxiliary watchdog is NOT running.
        /// </summary>
        public void ApplicationStopped()
        {
            ClearRunningFlag();
        }

        #endregion Public Methods

        private bool GetRunningFlagStatus()
        {
            try
            {
                lock (synchLock)
                {
                    // Only the file's existence counts as the flag; its contents are never read.
                    return File.Exists(RunningFlagFilePath);
                }
            }
            catch (System.Exception ex)
            {
                Log.LogError(ex + "Failed to read aux watchdog status information");
                return false; // really can't let the caller handle this in the current context
            }
        }

        private void SetRunningFlag()
        {
            try
            {
                // File.Create overwrites any existing marker. WriteThrough asks the OS to write
                // past its cache, so the marker reaches the disk even if the process ends
                // abruptly.
                using (var fs = File.Create(RunningFlagFilePath, 1024, FileOptions.WriteThrough))
                {
                    fs.SetAccessControl(new FileSecurity(RunningFlagFilePath, AccessControlSections.Audit));
                    // The single byte written here is never read back by this class; the file's
                    // presence alone is the flag.
                    var info = Encoding.ASCII.GetBytes("1");
                    fs.Write(info, 0, info.Length);
                }
            }
            catch (System.Exception ex)
            {
                Log.LogError(ex + "Failed to write aux watchdog status information");
            }
        }

        private void ClearRunningFlag()
        {
            try
            {
                // The delete is skipped when no marker exists, so calling stop without a prior
                // start leaves nothing to do.
                if (File.Exists(RunningFlagFilePath))
                    File.Delete(RunningFlagFilePath);
            }
            catch (System.Exception ex)
            {
                Log.LogError(ex + "Failed to clear aux watchdog status information");
            }
        }
    }
}
