namespace BravaRex.HardwareAccess
{
	using System;
	using System.Threading;
	using BravaRex.Common;
	using BravaRex.HardwareServices;
	using Microsoft.Practices.Unity;

	/// <summary>
	/// Implements Platform Watchdog Access via OC Support Driver IOCTLs
	/// </summary>
	public class XtuWatchdogAccess : IWatchdogAccess, IDisposable
	{
		/// <summary>
		/// Static, so the registry values read in any instance's constructor replace these defaults
		/// for every instance of this class.
		/// </summary>
		private static TimeSpan targetRuntimeTimeout = TimeSpan.FromSeconds(10);
		private static TimeSpan targetRebootTimeout = TimeSpan.FromMinutes(10);

		private IAuxiliaryWatchdogFlag auxWdtFlag;
		private IWatchdogService watchdogService;
		private IServiceStateNotification serviceStateNotifier;
		private Thread watchdogPingThread = null;
		private ManualResetEvent watchdogTrigger = new ManualResetEvent(false);
		private ManualResetEvent watchdogHaltEvent = new ManualResetEvent(false);
		private AutoResetEvent watchdogControlExit = new AutoResetEvent(false);
		private TimeSpan runtimeTimeout = TimeSpan.Zero;
		private TimeSpan rebootTimeout = TimeSpan.Zero;
		private object synchLock = new object();
		private bool suspendLock = false;
		private bool disposed = false;
		private bool disableWatchdogTimer = false;

		/// <summary>
		/// Initializes a new instance of the <see cref="XtuWatchdogAccess"/> class.
		/// </summary>
		/// <param name="watchdogService">An <see cref="IWatchdogService"/> implementation.</param>
		/// <param name="serviceStateNotifier">An <see cref="IServiceStateNotification"/> implementation.</param>
		/// <param name="auxWdtFlag">An <see cref="IAuxiliaryWatchdogFlag"/> implementation.</param>
		/// <param name="reg">Optional <see cref="IRegistryAbstraction"/> for watchdog registry settings.</param>
		public XtuWatchdogAccess(IWatchdogService watchdogService, IServiceStateNotification serviceStateNotifier, IAuxiliaryWatchdogFlag auxWdtFlag, IRegistryAbstraction reg)
		{
			Contract.Assert(watchdogService != null, "Provided watchdog service must not be null");
			Contract.Assert(serviceStateNotifier != null, "Service state notifier must not be null");
			Contract.Assert(auxWdtFlag != null, "auxWdtFlag must not be null");

			this.watchdogService = watchdogService;
			this.serviceStateNotifier = serviceStateNotifier;
			this.auxWdtFlag = auxWdtFlag;

			if (reg != null)
			{
				this.disableWatchdogTimer = reg.DisableWatchdogTimer;
				// Registry values are taken as whole seconds; the timeout actually used is later
				// snapped to the driver's range by CalculateTimeout.
				XtuWatchdogAccess.targetRebootTimeout = TimeSpan.FromSeconds(reg.GetWatchdogRebootTimeOut);
				XtuWatchdogAccess.targetRuntimeTimeout = TimeSpan.FromSeconds(reg.GetWatchdogRuntimeTimeout);
			}
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="XtuWatchdogAccess"/> class.
		/// </summary>
		~XtuWatchdogAccess()
		{
			this.Dispose(false);
		}

		#region IWatchdogAccess Members

		/// <summary>
		/// Gets a value indicating whether Watchdog is Available
		/// </summary>
		public bool WatchdogPresent
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a value indicating whether a Watchdog Recovery occurred, signaling a Failure
		/// </summary>
		public bool Failed
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a value indicating whether the Watchdog Timer is running
		/// </summary>
		public bool Running
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets a value indicating whether the OsLoad Coverage is supported
		/// </summary>
		public bool OsLoadCoverageSupported
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the Runtime Timeout value
		/// </summary>
		public TimeSpan RuntimeTimeout
		{
			get
			{
				return this.runtimeTimeout;
			}
		}

		/// <summary>
		/// Gets the Reboot Timeout value
		/// </summary>
		public TimeSpan RebootTimeout
		{
			get
			{
				return this.rebootTimeout;
			}
		}

		#endregion

		#region IDisposable Members
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		#endregion

		#region IInitializeWithUnityContainer Members

		/// <summary>
		/// Initialize Watchdog Timer Access
		/// </summary>
		[InjectionMethod]
		public void Initialize()
		{
			Log.LogImportant("Initializing Watchdog Timer");

			try
			{
				// If the registry tells us to disable the watchdog timer, then we will not even run the watchdog setup for this platform
				if (this.disableWatchdogTimer)
				{
					Log.LogImportant("The watchdog timer service is being administratively disabled");
					this.WatchdogPresent = false;
					return;
				}

				// Prepopulate Watchdog capabilities
				this.WatchdogPresent = this.watchdogService.IsEnabled;
				Log.LogImportant("Watchdog Present = {0}", this.WatchdogPresent);

				this.Failed = this.auxWdtFlag.RecoveryFlag;
				Log.LogImportant("Aux Wdt Recovery Flag = {0}", this.Failed);

				if (this.WatchdogPresent)
				{
					bool wdtRecovery = this.watchdogService.Failed;
					Log.LogImportant("Watchdog Recovery Flag = {0}", wdtRecovery);

					// The service recovery flag is only consulted when the watchdog is present;
					// otherwise Failed reflects the auxiliary flag alone.
					this.Failed |= wdtRecovery;
					Log.LogImportant("Combined WDT/AUX Recovery Flag = {0}", this.Failed);

					this.Running = this.watchdogService.IsRunning;
					Log.LogImportant("Watchdog Running = {0}", this.Running);

					this.OsLoadCoverageSupported = this.watchdogService.IsPostSupportEnabled;
					Log.LogImportant("Watchdog OS Load Coverage = {0}", this.OsLoadCoverageSupported);

					Log.LogImportant("Watchdog Capabilities = Min {0}ms, Max {1}ms, Resolution {2}ms", this.watchdogService.MinimumTimeoutPeriod.TotalMilliseconds, this.watchdogService.MaximumTimeoutPeriod.TotalMilliseconds, this.watchdogService.TimeoutResolution.TotalMilliseconds);

					// Calculate Runtime Timeout based on driver capabilities
					this.runtimeTimeout = CalculateTimeout(this.watchdogService, targetRuntimeTimeout);
					Log.LogImportant("Selected Runtime Timeout = {0}ms", this.runtimeTimeout.TotalMilliseconds);

					// Calculate Reboot Timeout based on driver capabilities
					this.rebootTimeout = CalculateTimeout(this.watchdogService, targetRebootTimeout);
					Log.LogImportant("Selected Reboot Timeout = {0}ms", this.rebootTimeout.TotalMilliseconds);

					// Register for special loop processing
					this.serviceStateNotifier.OnSystemEnteringSuspend += this.OnSystemEnteringSuspend;
					this.serviceStateNotifier.OnSystemResumingFromSuspend += this.OnSystemResumingFromSuspend;

					// Arm Watchdog for controlling service
					this.ArmWatchdogControlThread();

					// Start Watchdog timer immediately if running already (necessary for service restart, intervention, or OS Load coverage)
					if (this.Running)
					{
						Log.LogImportant("Claiming Control of Watchdog Started After POST and resuming WDT Operation Under Service Control");
						// Called with a zero timeout before the service-controlled timer is
						// started on the already running watchdog.
						this.watchdogService.StartAtBoot(TimeSpan.Zero);
						this.StartWatchdogTimer();
					}
				}

				Log.LogImportant("Watchdog Timer Initialized");
			}
			catch (Exception e)
			{
				Log.LogError(e + "Exception thrown while communicating with Watchdog Timer Driver.");
				// Marking the watchdog absent makes later StartWatchdogTimer and
				// StartWatchdogTimerDuringNextBoot calls do nothing.
				this.DisarmWatchdogControlThread();

				this.WatchdogPresent = false;
				Log.LogImportant("Watchdog Present = {0}", this.WatchdogPresent);
			}
			finally
			{
				// Register to Disarm Watchdog Timer during Service Shutdown
				this.serviceStateNotifier.OnServiceShutDown += this.OnServiceShutdown;

				// Register to provide Aux Watchdog Notification
				this.auxWdtFlag.ApplicationStarted();
			}
		}
		#endregion

		/// <summary>
		/// Instruct the Watchdog Service to Start at the next boot.
		/// If the Watchdog is running, then this signal may also be sent before disarming the watchdog.
		/// This is useful for platforms that support Os Load Coverage, to ensure that shutdown proceeds without
		/// triggering a watchdog, and to catch the shutdown hang.
		/// </summary>
		public void StartWatchdogTimerDuringNextBoot()
		{
			if (this.WatchdogPresent && this.OsLoadCoverageSupported)
			{
				Log.LogImportant("WDT: Received Signal to start Watchdog Timer during next boot. Timeout of {0}ms", this.rebootTimeout.TotalMilliseconds);
				try
				{
					this.watchdogService.StartAtBoot(this.rebootTimeout);
				}
				catch (Exception e)
				{
					Log.LogError(e + "WDT: Could not signal the Watchdog timer to start at next boot, exception was encountered");
				}
			}
		}

		/// <summary>
		/// Request the Watchdog Armed/Disarmed State
		/// </summary>
		public void DisArmWatchdogTimer()
		{
			// Do not disarm if the watchdog is not running;  otherwise we end up waiting on an already disarmed watchdog to
			// receive the disarm signal
			if (this.Running)
			{
				this.DisarmWatchdogControlThread();
				this.Running = false;
			}
		}

		/// <summary>
		/// Start the Win/Service Watchdog Timer Control thread
		/// </summary>
		public void StartWatchdogTimer()
		{
			lock (this.synchLock)
			{
				if (this.WatchdogPresent)
				{
					if (!suspendLock)
					{
						Log.LogImportant("WDT: Received Signal to start Watchdog Timer");
						this.ArmWatchdogControlThread(); // Rearm if needed after a suspend
						this.watchdogTrigger.Set();      // Start Thread, if not already started
					}
					else
					{
						Log.LogImportant("WDT: Received Signal to start Watchdog Timer - System is locked for Suspend Mode, WDT will be started after the system is resumed");
					}

					// Running is set even while suspended, so that resume knows to restart the
					// timer.
					this.Running = true;
				}
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Only Dispose of Child Member Instances if we are disposing
					this.DisarmWatchdogControlThread();
					this.serviceStateNotifier.OnSystemEnteringSuspend -= this.OnSystemEnteringSuspend;
					this.serviceStateNotifier.OnSystemResumingFromSuspend -= this.OnSystemResumingFromSuspend;
					this.serviceStateNotifier.OnServiceShutDown -= this.OnServiceShutdown;

					IDisposable triggerStorage = this.watchdogTrigger;
					IDisposable haltEventStorage = this.watchdogHaltEvent;
					IDisposable exitControlStorage = this.watchdogControlExit;

					if (triggerStorage != null)
					{
						triggerStorage.Dispose();
					}

					if (haltEventStorage != null)
					{
						haltEventStorage.Dispose();
					}

					if (exitControlStorage != null)
					{
						exitControlStorage.Dispose();
					}

					// Only set on the disposing path; a finalizer call leaves all state untouched.
					this.disposed = true;
				}
			}
		}

		/// <summary>
		/// Determine closest valid matching timeout value by driver input based on target value
		/// </summary>
		/// <param name="wdtService">The <see cref="IWatchdogService"/> instance</param>
		/// <param name="targetTimeout">The <see cref="TimeSpan"/> of interest</param>
		/// <returns>The adjusted <see cref="TimeSpan"/></returns>
		private static TimeSpan CalculateTimeout(IWatchdogService wdtService, TimeSpan targetTimeout)
		{
			TimeSpan timeoutMinimum = wdtService.MinimumTimeoutPeriod;
			TimeSpan timeoutMaximum = wdtService.MaximumTimeoutPeriod;
			TimeSpan timeoutResolution = wdtService.TimeoutResolution;

			Contract.Assert(timeoutMinimum <= timeoutMaximum, "WDT: Minimum timeout period must be less than or equal to maximum timeout period");
			Contract.Assert(timeoutResolution != TimeSpan.Zero, "WDT: Timeout resolution must not be zero");

			// A target at or below the minimum is raised to the minimum. A target above the
			// maximum is capped to it, while a target equal to the maximum still goes through the
			// grid rounding below.
			if (targetTimeout <= timeoutMinimum)
			{
				return timeoutMinimum;
			}

			if (targetTimeout > timeoutMaximum)
			{
				return timeoutMaximum;
			}

			// Rounds down onto the driver's grid, which starts at the minimum and steps by the
			// resolution, so the result never exceeds the target. Example: min 500ms, resolution
			// 1000ms, target 10000ms gives floor(9500 / 1000) = 9, so 500 + 9000 = 9500ms.
			double validTimeoutMs = timeoutMinimum.TotalMilliseconds + (timeoutResolution.TotalMilliseconds * Math.Floor((targetTimeout.TotalMilliseconds - timeoutMinimum.TotalMilliseconds) / timeoutResolution.TotalMilliseconds));

			return TimeSpan.FromMilliseconds(validTimeoutMs);
		}

		/// <summary>
		/// Handle Entering Suspend Event Notification
		/// Disarm Watchdog Timer, and prevent Watchdog Timer restarts until Resume
		/// </summary>
		/// <param name="sender">The source of the event</param>
		/// <param name="args">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void OnSystemEnteringSuspend(object sender, EventArgs args)
		{
			lock (this.synchLock)
			{
				// Set before disarming so that a StartWatchdogTimer call during suspend only
				// records Running and does not re-arm.
				this.suspendLock = true;

				if (this.WatchdogPresent)
				{
					// Stop WDT timer, but do not change the Running flag, so it
					// can be restarted on Resume
					Log.LogImportant("WDT: Received notification that system is entering suspend - Stopping WDT if running");

					if (this.Running)
					{
						this.DisarmWatchdogControlThread();
					}
				}
			}
		}

		/// <summary>
		/// Handle resuming from suspend event notification - will restart watchdog
		/// timer if it was previously running
		/// </summary>
		/// <param name="sender">The source of the event</param>
		/// <param name="args">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void OnSystemResumingFromSuspend(object sender, EventArgs args)
		{
			lock (this.synchLock)
			{
				// Must be cleared before calling StartWatchdogTimer below, which would otherwise
				// only log. The nested lock there is allowed because Monitor locks are reentrant
				// on the same thread.
				this.suspendLock = false;

				if (this.WatchdogPresent && this.Running)
				{
					// We wish to restart the WDT as the system resumes.
					Log.LogImportant("WDT: Received Notification that system was resuming from suspend - Restarting WDT");

					this.ArmWatchdogControlThread(); // Rearm if needed after a suspend
					this.StartWatchdogTimer();
				}
			}
		}

		/// <summary>
		/// Handle Service Shutdown Event Notification
		/// Disarm Watchdog Timer
		/// </summary>
		/// <param name="sender">The source of the event</param>
		/// <param name="args">The <see cref="System.EventArgs"/> instance containing the event data.</param>
		private void OnServiceShutdown(object sender, EventArgs args)
		{
			Log.LogImportant("WDT: Watchdog access received notification that the service will be shutting down - WDT Must be Stopped");

			if (this.WatchdogPresent)
			{
				// Stop WDT timer
				this.DisarmWatchdogControlThread();
			}

			// Update saved flag to clear the perception that the application was running
			this.auxWdtFlag.ApplicationStopped();
		}

		/// <summary>
		/// Create the watchdog controlling thread
		/// </summary>
		private void ArmWatchdogControlThread()
		{
			lock (this.synchLock)
			{
				// Arming is idempotent: while a control thread exists, further calls do nothing.
				if (this.watchdogPingThread == null)
				{
					Log.LogImportant("WDT: Arming Watchdog Timer");

					// Reset Thread controls
					this.watchdogTrigger.Reset();
					this.watchdogHaltEvent.Reset();

					// Create/Arm the watchdog thread in Untriggered State (Not running WDT yet)
					this.watchdogPingThread = new Thread(new ThreadStart(WatchdogControlThread));
					this.watchdogPingThread.Priority = ThreadPriority.Highest;
					this.watchdogPingThread.Start();
				}
			}
		}

		/// <summary>
		/// Indicate to the Watchdog Control Thread that it should wind down and exit
		/// </summary>
		private void DisarmWatchdogControlThread()
		{
			lock (this.synchLock)
			{
				if (this.watchdogPingThread != null)
				{
					Log.LogImportant("WDT: Sending signals to disarm the Watchdog timer");

					// Release Halt Event, and provide an unlock if it has not been started
					this.watchdogHaltEvent.Set();
					this.watchdogTrigger.Set();

					Log.LogImportant("WDT: Waiting for watchdog timer to complete disarm process");

					// Wait for thread response
					this.watchdogControlExit.WaitOne();
					Log.LogImportant("WDT: Watchdog timer disarm completed");

					// Clear the watchdog thread pointer once the watchdog control thread has exited
					this.watchdogPingThread = null;
				}
			}
		}

		private void WatchdogControlThread()
		{
			try
			{
				Log.LogImportant("WDT: Watchdog Control Thread Started - Watchdog Armed");

				// First states signals the thread to go
				this.watchdogTrigger.WaitOne();

				// Disarm sets both halt and trigger, so a thread woken only to exit sees halt here
				// and returns without ever starting the hardware timer.
				if (!this.watchdogHaltEvent.WaitOne(0, true))
				{
					// Calculate watchdog pet interval as half of the Runtime Timeout
					TimeSpan watchdogPingInterval = TimeSpan.FromMilliseconds(Math.Max(this.runtimeTimeout.TotalMilliseconds / 2, 1));
					Log.LogImportant("WDT: Watchdog Timer Starting - Timeout {0}ms, Ping Time of {1}ms", this.runtimeTimeout.TotalMilliseconds, watchdogPingInterval.TotalMilliseconds);
					this.watchdogService.Start(this.runtimeTimeout);

					while (!this.watchdogHaltEvent.WaitOne(watchdogPingInterval, true))
					{
						this.watchdogService.Ping();
					}

					Log.LogImportant("WDT: Watchdog Timer Stopping");
					this.watchdogService.Stop();
				}
				else
				{
					Log.LogImportant("WDT: Disarming Watchdog Control Thread");
				}
			}
			catch (Exception e)
			{
				Log.LogImmediate("WDT: Watchdog control thread caught exception: {0}", e.ToString());
			}
			finally
			{
				Log.LogImportant("WDT: Watchdog Control Thread Stopped - Watchdog Disarmed");
				// Set in finally so the disarm call blocked on this event always wakes, even if
				// Start, Ping or Stop throws. An auto-reset event pairs exactly one Set with one
				// WaitOne.
				this.watchdogControlExit.Set();
			}
		}
	}
}
