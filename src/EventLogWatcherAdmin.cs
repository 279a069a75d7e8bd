using System;
using System.Text;
using System.ServiceProcess;

// ###### Записи в Event Log

using System.Diagnostics;

// ###### Работа с реестром
using Microsoft.Win32;

// ###### Работа с файлами
using System.IO;

// ###### Работа с SMTP
using System.Net.Mail;

namespace EventLogWatcher.Services
{
	public class EventLogWatcherAdmin : EventLogWatcherBase
	{
		private const string FILE_NAME = "EventLogWatcher.txt";

		public EventLogWatcherAdmin()
		{
			// ###### Инициализация переменных установленного
			// ###### сервиса

			this.ServiceName = "EventLogWatcher Admin Service";
			this.CanStop = true;
			// Pausing only logs an entry; the worker thread keeps polling while paused.
			this.CanPauseAndContinue = true;
			this.CanShutdown = true;
			// AutoLog is off because every state change writes its own entry with a fixed event
			// ID.
			this.AutoLog = false;

		}

		/// <summary>
		/// This method is called when the service gets a request to start.
		/// </summary>
		/// <param name="args">Any command line arguments</param>
		protected override void OnStart(string[] args)
		{
			// ###### Запись в Event Log
			EventLog.WriteEntry(
			"EventLogWatcher",
			"My Service \"EventLogWatcher\" is Started",
			EventLogEntryType.Information, 10001, 0);

			// Runs one pass synchronously before the worker starts, so a slow log or mail server
			// delays the start reply.
			EventLogWatcherReadEvent();
			base.OnStart(args);
		}

		/// <summary>
		/// This method is called when the service gets a request to stop.
		/// </summary>
		protected override void OnStop()
		{
			// ###### Запись в Event Log
			EventLog.WriteEntry(
			"EventLogWatcher",
			"My Service \"EventLogWatcher\" is Stopped",
			EventLogEntryType.Information, 10002, 0);
			base.OnStop();
		}

		/// <summary>
		/// This method is called when the service gets a request to pause,
		/// but not stop completely.
		/// </summary>
		protected override void OnPause()
		{
			// ###### Запись в Event Log
			EventLog.WriteEntry(
			"EventLogWatcher",
			"My Service \"EventLogWatcher\" is Paused",
			EventLogEntryType.Information, 10003, 0);
			base.OnPause();
		}

		/// <summary>
		/// This method is called when the service resumes normal functioning
		/// after being paused.
		/// </summary>
		protected override void OnContinue()
		{
			// ###### Запись в Event Log
			EventLog.WriteEntry(
			"EventLogWatcher",
			"My Service \"EventLogWatcher\" is Resumed",
			EventLogEntryType.Information, 10004, 0);
			base.OnContinue();
		}

		/// <summary>
		/// This method is called when the service is shut down due to
		/// a machine shutdown.
		/// Any code you need to clean up before the service is shut down should
		/// be put here.
		/// </summary>
		protected override void OnShutdown()
		{
			// ###### Запись в Event Log
			EventLog.WriteEntry(
			"EventLogWatcher",
			"My Service \"EventLogWatcher\" is Shutdown",
			EventLogEntryType.Information, 10005, 0);
			m_shutdownEvent.Set();
			base.OnShutdown();
		}

		/// <summary>
		/// Custom method invoked every few minutes by the worker thread.
		/// </summary>
		/// <returns>Always 0</returns>
		protected override int Execute()
		{
			EventLogWatcherReadEvent();
			return 0;
		}

		/// <summary>
		/// Reads new Error and Warning entries since the last saved position, rewrites the file and
		/// mails it if any were found.
		/// </summary>
		private static void EventLogWatcherReadEvent()
		{
			// ###### Чтение свойств из Event Log

			try
			{
				int LogEventRecordNumber = 0;
				int CurrentRecordNumber = 0;
				int count = 0;
				string eventType;
				string eventModule = "";

				RegistryKey rk =
				Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\EventLogWatcher\\Parameters", false);

				// ###### Проверка на присутствие ключа реестра

				if (rk != null)
				{
					// ###### Прочитана переменная из реестра

					try
					{
						// A missing value makes GetValue return null, so ToString throws and the
						// catch falls back to "Application"; an empty value is only logged and
						// still used.
						eventModule = rk.GetValue("EventModule").ToString();

						// ###### Проверка на наличие данных в Value "EventModule"

						if (eventModule == "")
						{
							// ###### Запись в Event Log
							EventLog.WriteEntry(
							"EventLogWatcher",
							"Value \"EventModule\" does not contain data",
							EventLogEntryType.Error, 20120, 0);
						}
					}
					catch (Exception ex)
					{
						EventLog.WriteEntry(
						"EventLogWatcher",
						ex.Message + "\r\n" + "Does not found Value \"EventModule\"",
						EventLogEntryType.Error, 20121, 0);

						// ###### При ошибке чтения параметра используется
						// ###### журнал "Application"
						eventModule = "Application";
					}

					EventLog el = new EventLog(eventModule);
					// Index of the newest entry; an empty log gives -1.
					LogEventRecordNumber = el.Entries.Count - 1;

					// ###### Проверка на наличие файла с сохраненной позицией

					if (System.IO.File.Exists(FILE_NAME))
					{
						using (StreamReader sr = System.IO.File.OpenText(FILE_NAME))
						{
							// The first line of the file is the newest index recorded on the last
							// pass, written by EventLogWatcherLogFile.
							CurrentRecordNumber = Convert.ToInt32(sr.ReadLine());
							sr.Close();
						}
						// A saved position above the newest index means the log was cleared, so
						// every entry in it is new.
						if (CurrentRecordNumber > LogEventRecordNumber)
						{
							CurrentRecordNumber = -1;
						}
					}
					else
					{
						// Without a saved position, at most the last 250 entries are scanned, e.g.
						// 1000 entries gives index 999 and scanning stops above 749; a smaller log
						// is scanned whole, down to index 0.
						if (LogEventRecordNumber < 250)
						{
							CurrentRecordNumber = -1;
						}
						else
						{
							CurrentRecordNumber = LogEventRecordNumber - 250;
						}
					}


					// Equal positions mean nothing new, and no file or mail is produced.
					if (CurrentRecordNumber != LogEventRecordNumber)
					{
						// ###### Проверка на наличие файла с сохраненной позицией и
						// ###### запись в файл с конца, если файла нет

						for (int i = LogEventRecordNumber; i > CurrentRecordNumber; i--)
						{
							eventType = Convert.ToString(el.Entries[i].EntryType);
							if (eventType == "Error" || eventType == "Warning")
							{
								// The old file is removed only once a new match exists; otherwise
								// the saved position stays unchanged.
								if (count == 0)
								{
									System.IO.File.Delete(FILE_NAME);
								}
								// LogEventRecordNumber is written only when the file is created,
								// becoming the next pass's saved position.
								EventLogWatcherLogFile(LogEventRecordNumber,
								el.Entries[i].TimeGenerated.ToShortDateString() + " : " +
								el.Entries[i].TimeGenerated.ToLongTimeString() +
								"\r\n" + "Type: " + eventType +
								"\r\n" + "Event ID: " + Convert.ToString(el.Entries[i].EventID) +
								"\r\n" + "Event Source: " + Convert.ToString(el.Entries[i].Source) +
								"\r\n" + "Category: " + Convert.ToString(el.Entries[i].Category) +
								"\r\n" + "Machine: " + Convert.ToString(el.Entries[i].MachineName) +
								"\r\n" + "User: " + Convert.ToString(el.Entries[i].UserName) +
								"\r\n" + "Message:\r\n" + Convert.ToString(el.Entries[i].Message));
								count += 1;
							}
						}
					}

					el.Close();
					el.Dispose();

					if (count > 0)
					{
						// Mails only when this pass found at least one Error or Warning.
						EventLogWatcherSendSMTP();
					}
				}
				else
				{
					// ###### Запись в Event Log
					EventLog.WriteEntry(
					"EventLogWatcher",
					"Registry Key HKLM\\SYSTEM\\CurrentControlSet\\Services\\EventLogWatcher\\Parameters - not found.",
					EventLogEntryType.Error, 20005, 0);
				}

				if (rk != null)
				{
					rk.Close();
					rk.Dispose();
				}

			}
			catch (Exception e)
			{
				EventLog.WriteEntry(
				"EventLogWatcher",
				e.ToString(),
				EventLogEntryType.Error, 20002, 0);
			}
		}

		// ###### Добавляет записи в файл

		private static void EventLogWatcherLogFile(int logEvents, string logInfo)
		{
			try
			{
				// A new file gets the position line first; later calls only append entry blocks.
				if (!System.IO.File.Exists(FILE_NAME))
				{
					using (StreamWriter sw = System.IO.File.CreateText(FILE_NAME))
					{
						sw.WriteLine(logEvents);
						sw.WriteLine(logInfo);
						sw.WriteLine("==============================");
						sw.Flush();
						sw.Close();
						sw.Dispose();
					}
				}
				else
				{
					using (StreamWriter sw = System.IO.File.AppendText(FILE_NAME))
					{
						sw.WriteLine(logInfo);
						sw.WriteLine("==============================");
						sw.Flush();
						sw.Close();
						sw.Dispose();
					}
				}
			}
			catch (Exception e)
			{
				EventLog.WriteEntry(
				"EventLogWatcher",
				e.ToString(),
				EventLogEntryType.Error, 20003, 0);
			}
		}

		// ###### Отправка почты со встроенным log-файлом
		private static void EventLogWatcherSendSMTP()
		{
			// No file means nothing to attach, so nothing is sent.
			if (System.IO.File.Exists(FILE_NAME))
			{
				try
				{
					string fromName;
					string toName;
					string smtpServer;
					string myServerName;
					string mailSubject;
					string mailBody;

					// ###### Получение параметров из реестра

					RegistryKey rk =
					Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\EventLogWatcher\\Parameters", false);

					// ###### Проверка на присутствие ключа реестра

					if (rk != null)
					{
						// ###### Прочитаны параметры из реестра

						try
						{
							fromName = rk.GetValue("smtpfrom").ToString();

							// ###### Проверка на наличие данных в Value "smtpfrom"
							if (fromName == "")
							{
								// ###### Запись в Event Log
								EventLog.WriteEntry(
								"EventLogWatcher",
								"Value \"smtpFrom\" does not contain data",
								EventLogEntryType.Error, 20110, 0);
							}
						}
						catch (Exception ex)
						{
							EventLog.WriteEntry(
							"EventLogWatcher",
							ex.Message + "\r\n" + "Does not found Value \"smtpFrom\"",
							EventLogEntryType.Error, 20111, 0);

							fromName = "administrator@localhost";
						}

						try
						{
							toName = rk.GetValue("smtpto").ToString();

							// ###### Проверка на наличие данных в Value "smtpto"
							if (toName == "")
							{
								// ###### Запись в Event Log
								EventLog.WriteEntry(
								"EventLogWatcher",
								"Value \"smtpTo\" does not contain data",
								EventLogEntryType.Error, 20112, 0);
							}
						}
						catch (Exception ex)
						{
							EventLog.WriteEntry(
							"EventLogWatcher",
							ex.Message + "\r\n" + "Does not found Value \"smtpTo\"",
							EventLogEntryType.Error, 20113, 0);

							toName = "administrator@localhost";
						}

						try
						{
							smtpServer = rk.GetValue("smtpserver").ToString();

							// ###### Проверка на наличие данных в Value "smtpserver"

							if (smtpServer == "")
							{
								// ###### Запись в Event Log
								EventLog.WriteEntry(
								"EventLogWatcher",
								"Value \"smtpServer\" does not contain data",
								EventLogEntryType.Error, 20114, 0);
							}
						}
						catch (Exception ex)
						{
							EventLog.WriteEntry(
							"EventLogWatcher",
							ex.Message + "\r\n" + "Does not found Value \"smtpServer\"",
							EventLogEntryType.Error, 20115, 0);

							smtpServer = "localhost";
						}

						int smtpPort;
						try
						{
							// A missing value converts to 0, which is logged but not replaced, so
							// port 0 is then used; only a non-numeric value falls back to 25.
							smtpPort = Convert.ToInt32(rk.GetValue("smtpport"));

							// ###### Проверка на наличие данных в Value "smtpport"

							if (smtpPort == 0)
							{
								// ###### Запись в Event Log
								EventLog.WriteEntry(
								"EventLogWatcher",
								"Value \"smtpPort\" does not contain data",
								EventLogEntryType.Error, 20116, 0);
							}
						}
						catch (Exception ex)
						{
							EventLog.WriteEntry(
							"EventLogWatcher",
							ex.Message + "\r\n" + "Does not found Value \"smtpPort\"",
							EventLogEntryType.Error, 20117, 0);

							smtpPort = 25;
						}

						try
						{
							myServerName = rk.GetValue("server").ToString();

							// ###### Проверка на наличие данных в Value "server"

							if (myServerName == "")
							{
								// ###### Запись в Event Log
								EventLog.WriteEntry(
								"EventLogWatcher",
								"Value \"Server\" does not contain data",
								EventLogEntryType.Error, 20118, 0);
							}
						}
						catch (Exception ex)
						{
							EventLog.WriteEntry(
							"EventLogWatcher",
							ex.Message + "\r\n" + "Does not found Value \"Server\"",
							EventLogEntryType.Error, 20119, 0);

							myServerName = "localhost";
						}

						// The subject always says replication error, whatever log is watched.
						mailSubject = myServerName + " - Replication error.";
						mailBody = "Message create: " + DateTime.Now;

						// ###### Создание почтового сообщения и вложения
						MailMessage MyMailMessage =
						new MailMessage(fromName,
						toName,
						mailSubject,
						mailBody);

						// ###### Установка кодировок письма
						MyMailMessage.BodyEncoding = System.Text.Encoding.UTF8;
						MyMailMessage.SubjectEncoding = System.Text.Encoding.UTF8;
						MyMailMessage.HeadersEncoding = System.Text.Encoding.UTF8;

						// The attachment opens the file, which stays locked until the message is
						// disposed.
						Attachment attachement = new Attachment(FILE_NAME);
						MyMailMessage.Attachments.Add(attachement);
						SmtpClient smtp = new SmtpClient(smtpServer, smtpPort);
						try
						{
							// A send failure drops the position file, so the next pass scans as
							// without a saved position and mails those entries again.
							smtp.Send(MyMailMessage);
						}
						catch (Exception ex)
						{
							EventLog.WriteEntry(
							"EventLogWatcher",
							ex.Message + "\r\n" + (ex.InnerException != null ? ex.InnerException.Message : ""),
							EventLogEntryType.Error, 20004, 0);
							// The attachment holds the file open until the message is disposed.
							MyMailMessage.Dispose();
							System.IO.File.Delete(FILE_NAME);
						}
						// Disposing the message also releases the attachment's file handle, so the
						// next pass can delete the file.
						MyMailMessage.Dispose();
						smtp.Dispose();
					}
					else
					{
						// ###### Запись в Event Log
						EventLog.WriteEntry(
						"EventLogWatcher",
						"Registry Key HKLM\\SYSTEM\\CurrentControlSet\\Services\\EventLogWatcher\\Parameters - not found.",
						EventLogEntryType.Error, 20005, 0);
					}

					if (rk != null)
					{
						rk.Close();
						rk.Dispose();
					}
				}
				catch (Exception e)
				{
					EventLog.WriteEntry(
					"EventLogWatcher",
					e.Message,
					EventLogEntryType.Error, 20004, 0);
				}
			}
		}

	} //class EventLogWatcherAdmin
} //namespace EventLogWatcher.Services
