/*
 * Registers the service for InstallUtil: the process installer sets the account and the service
 * installer sets the name, automatic start and description; both go into Installers, so installing
 * or uninstalling handles them together.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace EventLogWatcher.Services
{
	[RunInstaller(true)]
	public class EventLogWatcherInstaller : Installer
	{
		public EventLogWatcherInstaller()
		{
			// ###### Для инсталляционного пакета

			ServiceProcessInstaller ServiceProcessInstallerConfig =
				new ServiceProcessInstaller();

			ServiceProcessInstallerConfig.Account = System.ServiceProcess.ServiceAccount.LocalSystem;

			// The service name set below, EventLogWatcher, is the key under
			// CurrentControlSet\Services whose Parameters subkey holds the watcher's settings.
			ServiceInstaller ServiceInstallerConfig =
				new ServiceInstaller();

			// ###### Автоматический старт сервиса
			ServiceInstallerConfig.StartType =
				System.ServiceProcess.ServiceStartMode.Automatic;

			ServiceInstallerConfig.Description =
				"This service monitoring Directory Service event log.";

			// ###### Имя сервиса
			ServiceInstallerConfig.ServiceName = "EventLogWatcher";
			ServiceInstallerConfig.DisplayName = "EventLogWatcher Administration Service";

			Installers.Add(ServiceProcessInstallerConfig);
			Installers.Add(ServiceInstallerConfig);
		}

	} //class EventLogWatcherInstaller
} //namespace EventLogWatcher.Services
