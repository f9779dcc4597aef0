using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vallanor.SendSMS.Tests
{
	// A copy of the build in a temporary folder, where the service runs as its user runs it.
	public class Site : IDisposable
	{
		public static readonly string Build = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "bin"), "bin");
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "kmsms-" + Guid.NewGuid().ToString("N"));

		public Site()
		{
			Directory.CreateDirectory(Dir);
			foreach (string file in Directory.GetFiles(Build))
				File.Copy(file, Path.Combine(Dir, Path.GetFileName(file)));
		}

		public string Log { get { return File.Exists(Path.Combine(Dir, "log.txt")) ? File.ReadAllText(Path.Combine(Dir, "log.txt")) : ""; } }

		public int Pid { get { return int.Parse(File.ReadAllText(Path.Combine(Dir, "KMSmgSend.lock")).Trim()); } }

		public void Start()
		{
			Process.Start("mono-service", "-d:" + Dir + " -l:" + Path.Combine(Dir, "KMSmgSend.lock") + " " + Path.Combine(Dir, "KMSendSMS.exe")).WaitForExit();
			Until(() => File.Exists(Path.Combine(Dir, "KMSmgSend.lock")));
		}

		public void Signal(string signal)
		{
			Process.Start("kill", "-" + signal + " " + Pid).WaitForExit();
		}

		public bool Running { get { return File.Exists("/proc/" + Pid + "/status"); } }

		public static void Until(Func<bool> done)
		{
			for (int i = 0; i < 300 && !done(); i++)
				Thread.Sleep(100);
			Assert.True(done());
		}

		public void Dispose()
		{
			if (File.Exists(Path.Combine(Dir, "KMSmgSend.lock")) && Running)
				Signal("KILL");
			Directory.Delete(Dir, true);
		}
	}

	public class ServiceTests
	{
		[Fact]
		public void StartsAndLogsBesideTheExe()
		{
			using (Site site = new Site())
			{
				site.Start();
				Site.Until(() => site.Log.Contains("短信服务启动"));
				site.Signal("TERM");
				Site.Until(() => !site.Running);
			}
		}
	}
}
