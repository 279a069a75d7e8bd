using System;
using System.ServiceProcess;
using System.Threading;

namespace EventLogWatcher.Services
{
	public class EventLogWatcherBase : ServiceBase
	{
		protected Thread m_thread;
		protected ManualResetEvent m_shutdownEvent;
		protected TimeSpan m_delay;

		public EventLogWatcherBase()
		{
			// ###### Интервал между проверками - 5 минут
			m_delay = new TimeSpan(0, 0, 5, 0, 0);
		}

		protected override void OnStart(string[] args)
		{
			// ###### Ниже стандартная реализация создания потока обработки
			// ###### данных в сервисе

			ThreadStart start = new ThreadStart(ServiceMain);
			m_shutdownEvent = new ManualResetEvent(false);
			m_thread = new Thread(start);
			m_thread.Start();

			base.OnStart(args);
		}

		protected override void OnStop()
		{
			// ###### Ниже стандартная реализация остановки потока обработки
			// ###### данных в сервисе

			m_shutdownEvent.Set();
			// Waits at most five seconds; if Execute is still mailing, the thread is left running
			// while the stop proceeds.
			m_thread.Join(5000);

			base.OnStop();
		}

		protected void ServiceMain()
		{
			// ###### Ниже стандартная реализация цикла обработки данных
			// ###### в сервисе
			bool shuttingDown = false;

			while (true)
			{
				// ###### Ниже ожидание сигнала остановки или истечения интервала
				shuttingDown = m_shutdownEvent.WaitOne(m_delay, true);

				// ###### Ниже проверка установки/остановки сервиса
				if (shuttingDown)
					// Stop working thread
					return;

				// The result is ignored; any failure must be handled inside Execute or it ends the
				// worker thread.
				Execute();
			}
		}

		/// <summary>
		/// Default does nothing; subclasses override this to do one polling pass.
		/// </summary>
		protected virtual int Execute()
		{
			// ###### Запуск метода в потоке обработки данных
			return -1;
		}

	} //class EventLogWatcherBase
} //namespace EventLogWatcher.Services
