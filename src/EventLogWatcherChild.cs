/*
 * Passes start and stop straight to the base service, which runs the worker thread and its
 * five-minute polling loop.
 */
using System.ServiceProcess;

namespace EventLogWatcher.Services
{
	public class EventLogWatcherChild : EventLogWatcherBase
	{
		public EventLogWatcherChild()
		{
		}

		protected override void OnStart(string[] args)
		{
			base.OnStart(args);
		}

		protected override void OnStop()
		{
			base.OnStop();
		}

	} //class EventLogWatcherChild
} //namespace EventLogWatcher.Services
