/*
 * Exercises the event log watcher service inside a Sandbox, which gives each test its own working
 * folder, local event log, registry Parameters key and, when asked, an SMTP server that stores
 * mail as files. Most tests call the service's non-public methods through Sandbox.Run, which uses
 * reflection. They then check three things: the report file, the instance IDs written to the
 * Application log, and the mails received. Two tests start mono-service and installutil as real
 * processes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EventLogWatcher.Services;
using Xunit;

namespace EventLogWatcher.Tests
{
	public class EventLogWatcherAdminTests
	{
		/// <summary>
		/// The name is relative, so it resolves inside the Sandbox folder, which Sandbox makes the
		/// current directory.
		/// </summary>
		private const string FILE_NAME = "EventLogWatcher.txt";

		// ###### Задания сервиса

		[Fact]
		public void StartReportsErrorsAndWarningsAndMailsTheFile()
		{
			// Disposing the Sandbox kills its SMTP server, restores the old working directory and
			// deletes the temp folder.
			using (Sandbox box = new Sandbox())
			{
				box.Parameters("Watched", box.StartSmtp());
				Sandbox.Write("Watched", EventLogEntryType.Error, "disk failed");
				Sandbox.Write("Watched", EventLogEntryType.Warning, "disk slow");
				Sandbox.Write("Watched", EventLogEntryType.Information, "disk fine");
				EventLogWatcherAdmin service = new EventLogWatcherAdmin();

				// The cast matters: a bare string[] would itself become Run's params object[], and
				// OnStart would get no argument.
				Sandbox.Run(service, "OnStart", (object)new string[0]);
				Sandbox.Run(service, "OnStop");

				Assert.Contains(10001L, Sandbox.Ids("Application"));
				string text = File.ReadAllText(FILE_NAME);
				// The first line is the entry count: the error and warning make 2, and the
				// information entry is left out.
				Assert.StartsWith("2" + Environment.NewLine, text);
				int warning = text.IndexOf("Type: Warning"), error = text.IndexOf("Type: Error");
				// The warning was written after the error yet comes first, so the report lists
				// newer entries first.
				Assert.True(0 < warning && warning < error);
				Assert.DoesNotContain("disk fine", text);
				string mail = Assert.Single(box.Mails());
				Assert.Contains("From: watcher@localhost", mail);
				Assert.Contains("To: admin@localhost", mail);
				Assert.Contains("Subject: dc01 - Replication error.", mail);
				Assert.Contains("filename=" + FILE_NAME, mail);
				// Base64 attachment bodies are wrapped over several lines, so line breaks are
				// stripped before searching.
				Assert.Contains(Convert.ToBase64String(File.ReadAllBytes(FILE_NAME)), mail.Replace("\r", "").Replace("\n", ""));
			}
		}

		[Fact]
		public void NextPassReportsOnlyNewEntries()
		{
			using (Sandbox box = new Sandbox())
			{
				box.Parameters("Watched", box.StartSmtp());
				Sandbox.Write("Watched", EventLogEntryType.Error, "first failure");
				EventLogWatcherAdmin service = new EventLogWatcherAdmin();
				Sandbox.Run(service, "Execute");

				Sandbox.Write("Watched", EventLogEntryType.Error, "second failure");
				// This second pass sees one new entry, so the count line reads 1 and only the new
				// text appears.
				Sandbox.Run(service, "Execute");
				string text = File.ReadAllText(FILE_NAME);
				Assert.StartsWith("1" + Environment.NewLine, text);
				Assert.Contains("second failure", text);
				Assert.DoesNotContain("first failure", text);
				Assert.Equal(2, box.Mails().Length);

				// A pass with nothing new rewrites nothing and sends no third mail.
				Sandbox.Run(service, "Execute");
				Assert.Equal(text, File.ReadAllText(FILE_NAME));
				Assert.Equal(2, box.Mails().Length);

				// ###### Очищенный журнал просматривается заново
				using (EventLog el = new EventLog("Watched"))
					el.Clear();
				Sandbox.Write("Watched", EventLogEntryType.Error, "failure after clear");
				Sandbox.Run(service, "Execute");
				Assert.Contains("failure after clear", File.ReadAllText(FILE_NAME));
				// The entry written after Clear is mailed too, giving three mails in all.
				Assert.Equal(3, box.Mails().Length);
			}
		}

		[Fact]
		public void MonoServiceDrivesTheLifecycle()
		{
			using (Sandbox box = new Sandbox())
			{
				string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EventLogWatcher.exe");
				string lockFile = Path.Combine(box.Dir, "EventLogWatcher.lock");
				// -d sets the service's working directory and -l names the lock file, from which
				// the pid is read below.
				ProcessStartInfo start = new ProcessStartInfo("mono-service",
				"-d:" + box.Dir + " -l:" + lockFile + " " + exe) { UseShellExecute = false };
				// The child process gets its own registry root inside the sandbox folder.
				start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(box.Dir, "registry");
				// mono-service puts the service in the background, so this returns while it runs
				// and the log is polled instead.
				Process.Start(start).WaitForExit();

				Sandbox.WaitFor(() => Sandbox.Ids("Application").Contains(10001L));
				// SigCgt is a hex mask with bit n-1 set for each caught signal n, so 0x4a00 =
				// 0x200|0x800|0x4000 covers SIGUSR1 (10), SIGUSR2 (12) and SIGTERM (15).
				string pid = File.ReadAllText(lockFile).Trim();
				// mono-service catches SIGUSR1, SIGUSR2 and SIGTERM only once OnStart has returned;
				// a signal sent before that ends the process.
				Sandbox.WaitFor(() => (Convert.ToInt64(File.ReadAllLines("/proc/" + pid + "/status")
				.First(line => line.StartsWith("SigCgt:")).Substring(7).Trim(), 16) & 0x4a00) == 0x4a00);
				// TERM comes last because it stops the service. Each signal's expected instance ID
				// is awaited before the next signal is sent.
				foreach (string[] step in new[] { new[] { "-USR1", "10003" }, new[] { "-USR2", "10004" }, new[] { "-TERM", "10002" } })
				{
					Process.Start("kill", step[0] + " " + pid).WaitForExit();
					Sandbox.WaitFor(() => Sandbox.Ids("Application").Contains(long.Parse(step[1])));
				}
				// A process that has ended, or is only left to be reaped, has no command line.
				Sandbox.WaitFor(() => !Directory.Exists("/proc/" + pid) || File.ReadAllText("/proc/" + pid + "/cmdline") == "");

				// ###### mono-service никогда не посылает shutdown
				EventLogWatcherAdmin service = new EventLogWatcherAdmin();
				// OnStart runs first so that OnShutdown acts on a started service, in-process.
				Sandbox.Run(service, "OnStart", (object)new string[0]);
				Sandbox.Run(service, "OnShutdown");
				Assert.Contains(10005L, Sandbox.Ids("Application"));
			}
		}

		[Fact]
		public void InstallUtilRunsTheInstaller()
		{
			using (Sandbox box = new Sandbox())
			{
				// An empty prefix installs and "/u " uninstalls. The output must name the matching
				// installer hook.
				foreach (string[] run in new[] { new[] { "", "OnAfterInstall" }, new[] { "/u ", "OnAfterUninstall" } })
				{
					// Mono's installutil takes any argument that starts with "/" for an option, so the
					// exe is named relative to its folder.
					Process installUtil = Process.Start(new ProcessStartInfo("mono",
					"/usr/lib/mono/4.5/installutil.exe " + run[0] + "EventLogWatcher.exe")
					{ UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
					string output = installUtil.StandardOutput.ReadToEnd();
					installUtil.WaitForExit();
					// A nonzero exit code would mean installutil failed even if the hook name was
					// printed.
					Assert.Equal(0, installUtil.ExitCode);
					Assert.Contains(run[1], output);
				}
			}
		}

		// ###### Правила, на которых стоят проходы

		[Fact]
		public void WithoutSavedPositionOnlyTheLast250EntriesAreScanned()
		{
			using (Sandbox box = new Sandbox())
			{
				box.Parameters("Watched", box.StartSmtp());
				// 253 entries give index 252, so scanning stops above index 2.
				for (int i = 0; i < 253; i++)
				{
					// Indices run 0..252, and 252 - 250 = 2, so index 3 is the oldest entry
					// scanned while index 2 is not.
					if (i == 2)
						Sandbox.Write("Watched", EventLogEntryType.Error, "outside the cap");
					else if (i == 3)
						Sandbox.Write("Watched", EventLogEntryType.Error, "inside the cap");
					else
						Sandbox.Write("Watched", EventLogEntryType.Information, "noise");
				}

				Sandbox.Run(new EventLogWatcherAdmin(), "Execute");

				string text = File.ReadAllText(FILE_NAME);
				Assert.Contains("inside the cap", text);
				Assert.DoesNotContain("outside the cap", text);
			}
		}

		[Fact]
		public void MissingSettingsAreLogged()
		{
			using (Sandbox box = new Sandbox())
			{
				// The Sandbox constructor deleted the Parameters key, so this pass runs with no
				// settings at all.
				Sandbox.Run(new EventLogWatcherAdmin(), "Execute");

				Assert.Contains(20005L, Sandbox.Ids("Application"));
				Assert.False(File.Exists(FILE_NAME));
			}
			using (Sandbox box = new Sandbox())
			{
				// Leaving EventModule unset makes the service read the Application log, where this
				// entry goes.
				box.Parameters(null, box.StartSmtp());
				Sandbox.Write("Application", EventLogEntryType.Error, "application failure");

				Sandbox.Run(new EventLogWatcherAdmin(), "Execute");

				Assert.Contains(20121L, Sandbox.Ids("Application"));
				Assert.Contains("application failure", File.ReadAllText(FILE_NAME));
			}
		}

		[Fact]
		public void MailServerDownIsLoggedAndThePositionDropped()
		{
			using (Sandbox box = new Sandbox())
			{
				// FreePort released the port and nothing listens on it, so sending the mail fails.
				box.Parameters("Watched", Sandbox.FreePort());
				Sandbox.Write("Watched", EventLogEntryType.Error, "unsent failure");

				Sandbox.Run(new EventLogWatcherAdmin(), "Execute");

				Assert.Contains(20004L, Sandbox.Ids("Application"));
				// After the failed send, no report file is left behind.
				Assert.False(File.Exists(FILE_NAME));
			}
		}

	} //class EventLogWatcherAdminTests
} //namespace EventLogWatcher.Tests
