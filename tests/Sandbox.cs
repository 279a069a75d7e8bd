using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Microsoft.Win32;
using Xunit;

// ###### Каждый тест меняет рабочий каталог и переменные среды процесса
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EventLogWatcher.Tests
{
	/// <summary>
	/// One test's temp folder: working directory, Mono's local event log and the Parameters values,
	/// with a real aiosmtpd Mailbox server on a free port when asked.
	/// </summary>
	public class Sandbox : IDisposable
	{
		public const string KEY = "SYSTEM\\CurrentControlSet\\Services\\EventLogWatcher\\Parameters";

		public readonly string Dir;
		private readonly string m_oldDir;
		private Process m_smtp;

		static Sandbox()
		{
			// Mono reads MONO_REGISTRY_PATH once a process, so the tests run here share one root and
			// each writes its own Parameters key.
			Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
			Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
		}

		public Sandbox()
		{
			Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Dir);
			m_oldDir = Environment.CurrentDirectory;
			Environment.CurrentDirectory = Dir;
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Dir, "eventlog"));
			Registry.LocalMachine.DeleteSubKeyTree(KEY, false);
		}

		public void Parameters(string eventModule, int smtpPort)
		{
			using (RegistryKey rk = Registry.LocalMachine.CreateSubKey(KEY))
			{
				if (eventModule != null)
					rk.SetValue("EventModule", eventModule);
				rk.SetValue("smtpfrom", "watcher@localhost");
				rk.SetValue("smtpto", "admin@localhost");
				rk.SetValue("smtpserver", "localhost");
				rk.SetValue("smtpport", smtpPort);
				rk.SetValue("server", "dc01");
			}
		}

		public static void Write(string log, EventLogEntryType type, string message)
		{
			string source = "Test" + log;
			if (!EventLog.SourceExists(source))
				EventLog.CreateEventSource(source, log);
			EventLog.WriteEntry(source, message, type, 1);
		}

		public static long[] Ids(string log)
		{
			using (EventLog el = new EventLog(log))
				return el.Entries.Cast<EventLogEntry>().Select(e => e.InstanceId).ToArray();
		}

		public static void Run(object service, string method, params object[] args)
		{
			service.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, args);
		}

		public static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public int StartSmtp()
		{
			int port = FreePort();
			m_smtp = Process.Start(new ProcessStartInfo("/usr/bin/python3",
			"-m aiosmtpd -n -l localhost:" + port + " -c aiosmtpd.handlers.Mailbox " + Path.Combine(Dir, "mail"))
			{ UseShellExecute = false });
			WaitFor(() =>
			{
				new TcpClient("localhost", port).Close();
				return true;
			});
			return port;
		}

		public string[] Mails()
		{
			string mailDir = Path.Combine(Dir, "mail", "new");
			return Directory.Exists(mailDir) ? Directory.GetFiles(mailDir).Select(File.ReadAllText).ToArray() : new string[0];
		}

		public static void WaitFor(Func<bool> condition)
		{
			// A read that fails, e.g. of an entry another process is still writing, is tried again.
			for (int i = 0; i < 150; i++)
			{
				try
				{
					if (condition())
						return;
				}
				catch (Exception)
				{
				}
				Thread.Sleep(100);
			}
			Assert.True(condition());
		}

		public void Dispose()
		{
			if (m_smtp != null)
			{
				m_smtp.Kill();
				m_smtp.WaitForExit();
			}
			Environment.CurrentDirectory = m_oldDir;
			Directory.Delete(Dir, true);
		}

	} //class Sandbox
} //namespace EventLogWatcher.Tests
