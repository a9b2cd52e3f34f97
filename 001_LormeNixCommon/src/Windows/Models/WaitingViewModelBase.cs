/*
 * Runs long actions on a BackgroundWorker while exposing IsWaiting, which stays true until every
 * started action has completed. A depth counter lets calls overlap, and the change event fires
 * only when the count moves between zero and one.
 */
using System;
using System.ComponentModel;
using System.Windows.Threading;

namespace LormeNix.Common.Windows.Models
{
	public class WaitingViewModelBase : ViewModelBase
	{
		protected Dispatcher CurrentViewDispatcher;
		private int _isWaitingDepth = 0;
		// The counter's own lock: a completion runs on the UI thread and must not wait for a
		// main action, which holds the lock on this.
		private readonly object _isWaitingLock = new object();

		public bool IsWaiting
		{
			get 
			{ 
				return _isWaitingDepth > 0; 
			}
		}	  

		protected void ExecuteInUIThread(Action action)
		{
			// Without a dispatcher, or when already on its thread, the action runs at once;
			// otherwise it is queued and this method returns before it runs.
			if (CurrentViewDispatcher != null && !CurrentViewDispatcher.CheckAccess())
			{
				CurrentViewDispatcher.BeginInvoke(action, DispatcherPriority.Normal);
			}
			else
			{
				action();
			}
		}


		private void EnterIsWaiting()
		{
			_isWaitingDepth++;
			if (_isWaitingDepth == 1)
			{
				OnPropertyChanged("IsWaiting");
			}
		}

		private void ExitIsWaiting()
		{
			_isWaitingDepth--;
			if (_isWaitingDepth == 0)
			{
				OnPropertyChanged("IsWaiting");
			}
		}

		protected void RunLongOperation(Action mainAction, Action<Exception> exceptionAction = null)
		{
			lock (_isWaitingLock)
			{
				EnterIsWaiting();
			}
			var bw = new BackgroundWorker();
			bw.DoWork += (s, e) =>
							{
								// Locking on this lets only one main action of this model run at a
								// time.
								lock (this)
								{
									mainAction();
								}
							};
			bw.RunWorkerCompleted += (sender, args) =>
										{
											lock (_isWaitingLock)
											{
												ExitIsWaiting();
												if (args.Error != null)
												{
													if (exceptionAction != null)
													{
														// Exceptions from the handler are swallowed, and
														// errors are ignored when no handler is given.
														try
														{
															exceptionAction(args.Error);
														}
														// ReSharper disable EmptyGeneralCatchClause
														catch (Exception)
														{
														}
														// ReSharper restore EmptyGeneralCatchClause
													}
												}  
											}
										};
			bw.RunWorkerAsync();
		}
	}
}
