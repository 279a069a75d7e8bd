using System.ServiceProcess;

namespace EventLogWatcher.Services
{
	internal class Application
	{
		// ############
		// # Install  #
		// ############
		// C:\\WINDOWS\\Microsoft.NET\\Framework64\\v4.0.30319\\InstallUtil.exe
		// C:\WINDOWS\Microsoft.NET\Framework64\v4.0.30319\InstallUtil.exe
		// C:\WINDOWS\Microsoft.NET\Framework\v4.0.30319\InstallUtil.exe

		// #################
		// # Start/Stop    #
		// #################
		// Start-Service -Name "EventLogWatcher"
		// Stop-Service -Name "EventLogWatcher" -Force

		// #################
		// # UnInstall     #
		// #################
		// C:\WINDOWS\Microsoft.NET\Framework64\v4.0.30319\InstallUtil.exe /u EventLogWatcher.exe

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[System.STAThread]
		static void Main(string[] args)
		{
			// The service object registered here carries ServiceName "EventLogWatcher Admin
			// Service", while the installer registers "EventLogWatcher"; only the installer name
			// is used by Start-Service.
			ServiceBase[] ServicesToRun = new ServiceBase[] { new EventLogWatcherAdmin() };
			// Blocks until every registered service has stopped; running the exe outside the
			// service control manager fails here.
			ServiceBase.Run(ServicesToRun);
		}
	}
}
