using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vallanor.SendSMS.Tests
{
	// A copy of the build in a temporary folder, where the service is installed and run as its user does it.
	public class Site : IDisposable
	{
		/// <summary>
		/// For example, /repo/tests/bin/Debug/ becomes /repo/bin/Debug/, the folder whose files
		/// every Site copies.
		/// </summary>
		public static readonly string Build = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), "bin");
		public static readonly string[] Defaults = { "DatabaseServer=sms.db", "DatabaseUser=sa", "DatabasePsss=pw", "DatabaseName=sms", "IntervalMinutes=0", "strjlid=100", "strUserName=user", "strPassword=secret", "DatabaseType=SQL_SERVER", "RouteWay=通道一", "Entname=Km", "LinkMan=Li", "Phone=123", "Fax=456" };
		/// <summary>
		/// The "N" format gives 32 hex digits without hyphens, so each Site gets its own folder.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "kmsms-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Holds the exit code of the most recent Run, which the tests read right after Install.
		/// </summary>
		public int ExitCode;

		public Site()
		{
			Directory.CreateDirectory(Dir);
			// Only the top-level files are copied; subfolders of the build are not.
			foreach (string file in Directory.GetFiles(Build))
				File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
		}

		public string PathOf(string name) { return Path.Combine(Dir, name); }

		/// <summary>
		/// A missing file reads as "", so a polled Contains check fails quietly instead of
		/// throwing.
		/// </summary>
		public string Read(string name) { return File.Exists(PathOf(name)) ? File.ReadAllText(PathOf(name)) : ""; }

		public string Log { get { return Read("log.txt"); } }

		public int Pid
		{
			get
			{
				int pid;
				// TryParse leaves pid at 0 when the lock file is missing or not a number, which
				// makes Running false.
				int.TryParse(Read("KMSmgSend.lock").Trim(), out pid);
				return pid;
			}
		}

		/// <summary>
		/// Uses the Linux /proc directory of the pid to tell whether the process is still alive.
		/// </summary>
		public bool Running { get { return Pid > 0 && Directory.Exists("/proc/" + Pid); } }

		// Runs a program of the folder under mono, its standard input given, and returns what it printed.
		public string Run(string exe, string args, string input = "")
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", exe + " " + args);
			info.WorkingDirectory = Dir;
			info.UseShellExecute = false;
			info.RedirectStandardInput = info.RedirectStandardOutput = info.RedirectStandardError = true;
			info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
			info.EnvironmentVariables["LANG"] = "C.UTF-8";
			using (Process process = Process.Start(info))
			{
				process.StandardInput.Write(input);
				// Closing standard input gives the child an end of input, so KmSendConfig's
				// remaining ReadLine calls return null and keep their current values.
				process.StandardInput.Close();
				string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
				process.WaitForExit();
				ExitCode = process.ExitCode;
				return output;
			}
		}

		// InstallUtil with the default parameters, those given replacing them.
		public string Install(params string[] parameters)
		{
			// Defaults come first, each prefixed with "/". With Install("DatabaseServer="), the
			// command line holds /DatabaseServer=sms.db and later /DatabaseServer=. InstallUtil
			// stores parameters by name in that order, so the later empty value wins.
			return Run("InstallUtil.exe", string.Join(" ", Defaults.Concat(parameters).Select(p => "/" + p)) + " KMSendSMS.exe");
		}

		// KmSendConfig given the gateway's host, when there is one, then the install; the service has started.
		public void InstallAndStart(string host, params string[] parameters)
		{
			if (host != null)
				Run("KmSendConfig.exe", "", host + "\n");
			Install(parameters);
			Until(() => Log.Contains("短信服务启动"));
		}

		public void Queue(string to, string title, DateTime? time)
		{
			// A null time is stored as SQL null; any other time is written as a yyyy-MM-dd
			// HH:mm:ss string.
			Sql("insert into Msg_To_Temp(Msg_To, Msg_Title, Msg_Time) values('" + to + "', '" + title + "', " + (time == null ? "null" : "'" + time.Value.ToString("yyyy-MM-dd HH:mm:ss") + "'") + ")");
		}

		public string Setting(string key)
		{
			XmlDocument config = new XmlDocument();
			config.Load(PathOf("KMSendSMS.exe.config"));
			return ((XmlElement)config.SelectSingleNode("//add[@key='" + key + "']")).GetAttribute("value");
		}

		public object Sql(string sql)
		{
			// The ten-second timeout lets a query wait while the service is holding the database.
			using (SqliteConnection connection = new SqliteConnection("Data Source=" + PathOf("sms.db") + ";Default Timeout=10"))
			{
				connection.Open();
				using (SqliteCommand command = new SqliteCommand(sql, connection))
					return command.ExecuteScalar();
			}
		}

		public void Signal(string signal)
		{
			Process.Start("kill", "-" + signal + " " + Pid).WaitForExit();
		}

		public void Stop()
		{
			// Waiting for Running first keeps TERM from going to a pid that has not been written
			// yet. Deleting the lock afterwards means the next Install cannot be judged by a stale
			// pid.
			Until(() => Running);
			Signal("TERM");
			Until(() => !Running);
			File.Delete(PathOf("KMSmgSend.lock"));
		}

		public static string Decrypt(string text)
		{
			// The key matches the constant in KmSendConfig, so values the installer encrypted
			// decrypt here.
			Type kmdes = Assembly.LoadFrom(Path.Combine(Build, "KMSendSMS.exe")).GetType("Vallanor.SendSMS.Kmdes");
			return (string)kmdes.GetMethod("km_decrypt").Invoke(Activator.CreateInstance(kmdes), new object[] { text, "PRESHARED_KEY_PLACEHOLDER" });
		}

		public static void Until(Func<bool> done)
		{
			// Polls at most 300 times, 100 ms apart, about 30 seconds. The final done() is
			// evaluated again, so a late success still passes.
			for (int i = 0; i < 300 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		public void Dispose()
		{
			// Dispose waits for the process to end before deleting the folder with its database.
			if (Running)
				Signal("KILL");
			Until(() => !Running);
			Directory.Delete(Dir, true);
		}
	}

	public class InstallerTests
	{
		[Fact]
		public void InstallWritesSettingsCreatesTablesAndStartsTheService()
		{
			using (Site site = new Site())
			{
				site.Install();
				Assert.Equal(0, site.ExitCode);
				Site.Until(() => site.Log.Contains("短信服务启动"));
				site.Stop();
				Assert.Equal("sms.db", site.Setting("DatabaseServer"));
				// Per the expected text, strUserName decrypts to strjlid, a colon and the user
				// name: "100:user".
				Assert.Equal("sa|pw|100:user|secret", string.Join("|", new[] { "DatabaseUser", "DatabasePsss", "strUserName", "strPassword" }.Select(key => Site.Decrypt(site.Setting(key)))));
				Assert.NotEqual("sa", site.Setting("DatabaseUser"));
				Assert.Equal("Msg_From,Msg_From_Temp,Msg_MyNewLog,Msg_To,Msg_To_Temp,TDA_MSG_From_temp,TDA_MSG_TO_temp",
					site.Sql("select group_concat(name) from (select name from sqlite_master where name like 'Msg%' or name like 'TDA%' order by name)"));
				// Deleting from Msg_To_Temp must leave the row in Msg_To, which is done by the
				// delete trigger the install created.
				site.Sql("insert into Msg_To_Temp(Msg_To, Msg_Title) values('13912345678', 'hi')");
				site.Sql("delete from Msg_To_Temp");
				Assert.Equal("13912345678 hi", site.Sql("select Msg_To || ' ' || Msg_Title from Msg_To"));
			}
		}

		[Fact]
		public void EmptyDatabaseServerFailsTheInstall()
		{
			using (Site site = new Site())
			{
				Assert.Contains("必需的参数没有指定！", site.Install("DatabaseServer="));
				Assert.NotEqual(0, site.ExitCode);
				// With no lock file, the failed install never started the service.
				Assert.False(File.Exists(site.PathOf("KMSmgSend.lock")));
			}
		}

		[Fact]
		public void InstallingAgainKeepsTheReceivedMessages()
		{
			using (Site site = new Site())
			{
				site.Install();
				site.Stop();
				// This row is added between the two installs; the second install must not drop or
				// clear Msg_From.
				site.Sql("insert into Msg_From values(7, '13912345678', 'kept', '2026-12-01 08:00:00', 'user')");
				site.Install();
				site.Stop();
				Assert.Equal("kept", site.Sql("select Msg_Title from Msg_From where Msg_ID = 7"));
			}
		}
}

	public class ServiceTests
	{
		[Fact]
		public void PausesContinuesAndStops()
		{
			using (Site site = new Site())
			{
				site.InstallAndStart("localhost");
				site.Signal("USR1");
				// The pause gets a second to take effect before the message is queued. The service
				// then has two seconds in which it must not write the outbox.
				Thread.Sleep(1000);
				site.Queue("13900000001", "paused", null);
				Thread.Sleep(2000);
				Assert.False(File.Exists(site.PathOf("sms_outbox.txt")));
				site.Signal("USR2");
				Site.Until(() => site.Read("sms_outbox.txt").Contains("paused"));
				site.Signal("TERM");
				Site.Until(() => !site.Running);
			}
		}

		[Theory]
		[InlineData("localhost", "RouteWay=通道一")]
		[InlineData(null, "RouteWay=通道二")]
		[InlineData(null, "RouteWay=通道二", "DatabaseType=ORACLE")]
		public void StoresReceivedMessagesOnce(string host, params string[] parameters)
		{
			using (Site site = new Site())
			{
				site.InstallAndStart(host, parameters);
				File.WriteAllText(site.PathOf("sms_inbox.txt"), RouteOneTests.Inbox);
				Site.Until(() => 2L.Equals(site.Sql("select count(*) from Msg_From")));
				// The extra second checks that later passes store no duplicates of the two inbox
				// lines.
				Thread.Sleep(1000);
				Assert.Equal("13911112222|你好|2026-12-10 09:00:00|100:user,13911113333|second|2026-12-10 09:05:00|100:user",
					site.Sql("select group_concat(Msg_From || '|' || Msg_Title || '|' || Msg_Time || '|' || Msg_User_no) from Msg_From"));
				Site.Until(() => 0L.Equals(site.Sql("select count(*) from Msg_From_Temp")));
				// One deleted from Msg_From is not fetched or stored again: receiving goes on after the last one.
				site.Sql("delete from Msg_From where Msg_ID = 1");
				File.AppendAllText(site.PathOf("sms_inbox.txt"), "13911114444\t2026-12-10 09:10:00\tthird\n");
				Site.Until(() => 1L.Equals(site.Sql("select count(*) from Msg_From where Msg_Title = 'third'")));
				Assert.Equal("second,third", site.Sql("select group_concat(Msg_Title) from Msg_From"));
			}
		}

		// 通道一 without strHost, 通道二 without Entname: the gateway refuses, every pass.
		[Theory]
		[InlineData("连接到短信服务器失败. ", "RouteWay=通道一")]
		[InlineData("注册信息填写不完整", "RouteWay=通道二", "Entname=")]
		public void RefusedLoginIsLoggedTriedAgainAndSendsNothing(string message, params string[] parameters)
		{
			using (Site site = new Site())
			{
				site.InstallAndStart(null, parameters);
				site.Queue("13912345678", "now", null);
				// At least two log rows show that the refused login is tried again on a later
				// pass.
				Site.Until(() => 2L <= (long)site.Sql("select count(*) from Msg_MyNewLog where log_title = '" + message + "'"));
				Site.Until(() => site.Log.Contains("登录网站服务器不成功! HTTPLogin err:"));
				Assert.False(File.Exists(site.PathOf("sms_outbox.txt")));
			}
		}
	}

	public class RouteOneTests
	{
		public const string Inbox = "13911112222\t2026-12-10 09:00:00\t你好\n13911113333\t2026-12-10 09:05:00\tsecond\n";

		[Fact]
		public void SendsDueMessagesAndKeepsLaterOnes()
		{
			using (Site site = new Site())
			{
				site.InstallAndStart("localhost");
				site.Queue("13900000001", "now", null);
				site.Queue("13900000002", "past", DateTime.Now.AddHours(-1));
				site.Queue("13900000003", "later", DateTime.Now.AddDays(1));
				Site.Until(() => site.Read("sms_outbox.txt").Contains("13900000002\tpast"));
				Thread.Sleep(1000);
				// The null-time and past-time messages are sent in that order, while the one due
				// tomorrow stays in Msg_To_Temp.
				Assert.Equal("13900000001\tnow\n13900000002\tpast\n", site.Read("sms_outbox.txt"));
				Assert.Equal("later", site.Sql("select group_concat(Msg_Title) from Msg_To_Temp"));
				Assert.Equal("now,past", site.Sql("select group_concat(Msg_Title) from Msg_To where Msg_Time is not null"));
			}
		}

		[Fact]
		public void OracleSendsAndReceives()
		{
			using (Site site = new Site())
			{
				site.InstallAndStart("localhost", "DatabaseType=ORACLE");
				File.WriteAllText(site.PathOf("sms_inbox.txt"), Inbox);
				site.Queue("13900000001", "now", null);
				Site.Until(() => site.Read("sms_outbox.txt") == "13900000001\tnow\n");
				Site.Until(() => "你好,second".Equals(site.Sql("select group_concat(Msg_Title) from Msg_From")));
				Assert.Equal("13900000001\tnow\n", site.Read("sms_outbox.txt"));
				Assert.Equal("now", site.Sql("select group_concat(Msg_Title) from Msg_To where Msg_Time is not null"));
			}
		}
	}

	public class RouteTwoTests
	{
		[Fact]
		public void SendsWellFormedNumbersOnlyAndNotAFourthTime()
		{
			using (Site site = new Site())
			{
				site.InstallAndStart(null, "RouteWay=通道二");
				// Three earlier sends of the same number and text within the past day stand in
				// Msg_To. The fourth, queued below, must not go out.
				for (int id = 101; id <= 103; id++)
					site.Sql("insert into Msg_To(Msg_ID, Msg_To, Msg_Title, Msg_Time) values(" + id + ", '13912345679', 'again', datetime('now', 'localtime', '-1 day'))");
				site.Queue("13912345679", "again", null);
				site.Queue("12345", "bad", null);
				site.Queue("13912345678", "good", null);
				Site.Until(() => 0L.Equals(site.Sql("select count(*) from Msg_To_Temp")));
				Assert.Equal("13912345678\tgood\n", site.Read("sms_outbox.txt"));
				// Msg_ID < 100 leaves out the seeded rows 101 to 103, so only the newly sent
				// message is counted.
				Assert.Equal("good", site.Sql("select group_concat(Msg_Title) from Msg_To where Msg_Time is not null and Msg_ID < 100"));
			}
		}
	}
}
