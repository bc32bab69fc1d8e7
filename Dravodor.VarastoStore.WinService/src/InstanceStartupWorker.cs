/*
 * Retries logging one instance in to the central service on a BackgroundWorker until a login
 * succeeds or the worker is cancelled, waiting longer between tries as failures pile up. RunAsync
 * starts the loop, CancelAsync both flags the worker and wakes any pending wait, and RunCompleted
 * is raised when the worker finishes.
 */
using System;
using System.ComponentModel;
using System.Threading;
using Dravodor.VarastoStore.Model;
using NLog;

namespace Dravodor.VarastoStore.WinService
{
	public class InstanceStartupWorker
	{
		private readonly BackgroundWorker worker;
		private readonly IVarastoCentralService centralService;
		private readonly ILogger logger;
		/// <summary>
		/// Set by CancelAsync and never reset, so once signalled every remaining minute-wait
		/// returns at once.
		/// </summary>
		private readonly ManualResetEventSlim cancelled = new ManualResetEventSlim();

		public event RunWorkerCompletedEventHandler RunCompleted;
		public void OnRunCompleted(bool result, bool cancelled, Exception ex = null)
		{
			var e = new RunWorkerCompletedEventArgs(result, ex, cancelled);
			RunCompleted?.Invoke(this, e);
		}
		
		
		public string InstanceName { get; private set; }

		/// <summary>
		/// Counts failed tries, whether LoginUser returned false or threw; it drives the back-off
		/// in WaitAndHandleNextTryAttempt.
		/// </summary>
		private int failedLoginAttempts;

		public InstanceStartupWorker(string instanceName, IServiceFactory<IVarastoCentralService> varastoCentralServiceFactory, ILogger logger)
		{
			InstanceName = instanceName;
			this.centralService = varastoCentralServiceFactory.GetService(instanceName);
			this.logger = logger;
			
			this.worker = new BackgroundWorker {WorkerSupportsCancellation = true};
			this.worker.DoWork += Worker_DoWork;
			this.worker.RunWorkerCompleted += Worker_RunWorkerCompleted;
		}

		private void Worker_DoWork(object sender, DoWorkEventArgs e)
		{
			// Stays false unless a login succeeds; an exception is logged and counted as a failure
			// rather than ending the loop.
			e.Result = false;
			do
			{
				try
				{
					var loginOk = centralService.LoginUser(force: false);
					if (loginOk)
					{
						e.Result = true;
						break;
					}
				}
				catch (Exception ex)
				{
					logger.Error(ex, "({0}) Logowanie do centrali nie powiodło się", InstanceName);
				}

				failedLoginAttempts++;

			} while (IsStartupWorkerCancellationPending() == false 
			         && WaitAndHandleNextTryAttempt(e) == false);

			if (IsStartupWorkerCancellationPending())
			{
				e.Cancel = true;
				logger.Warn("({InstanceName}) Startup worker has received CANCEL signal", InstanceName);
			}
		}

		private void Worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			OnRunCompleted(true, e.Cancelled, e.Error);
		}

		public void RunAsync()
		{
			this.worker.RunWorkerAsync();
		}

		public void CancelAsync()
		{
			this.worker.CancelAsync();
			this.cancelled.Set();
		}

		public bool IsStartupWorkerCancellationPending()
		{
			return this.worker != null && this.worker.CancellationPending;
		}

		public bool IsStartupWorkerBusy()
		{
			return this.worker != null && this.worker.IsBusy;
		}

		private bool WaitAndHandleNextTryAttempt(DoWorkEventArgs e)
		{
			if (IsStartupWorkerCancellationPending())
			{
				e.Cancel = true;
				return true; // break cycle
			}
			
			// after few attempts added wainting time
			int nextTryInMinutes = 1;
			// Thresholds use the count after the latest failure: failures 1 to 3 wait 1 minute, 4
			// to 7 wait 60, 8 to 11 wait 120, and 12 or more wait 240 minutes each.
			if (failedLoginAttempts >= 12) 
				// 4 hours
			{
				nextTryInMinutes = 240; 
			}
			else if (failedLoginAttempts >= 8) 
				// 2 hours
			{
				nextTryInMinutes = 120;
			}
			else if (failedLoginAttempts >= 4) 
				// 1 hour
			{
				nextTryInMinutes = 60;
			}
			
			logger.Warn("({InstanceName}) Waiting for next login try for {NextTryInMinutes} minutes after {FirstLoginAttempt} attempt", InstanceName, nextTryInMinutes, failedLoginAttempts);

			// Waits one minute at a time; CancelAsync ends the wait at once.
			while (nextTryInMinutes > 0)
			{
				// Waiting in one-minute slices lets the cancel check run between them; after
				// CancelAsync the event is set, so Wait returns immediately and the check below
				// ends the loop.
				cancelled.Wait(60 * 1000);
				nextTryInMinutes--;

				if (IsStartupWorkerCancellationPending())
				{
					e.Cancel = true;
					return true; // break cycle
				}
			}

			return false; // continue login worker
		}

	}
}
