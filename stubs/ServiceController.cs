// Stand-in for the Service Control Manager's ServiceController (see README.md): Start runs the
// executing assembly's service under mono-service, with the exe's folder as working directory
// and NAME.lock there as lock file.
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace System.ServiceProcess
{
	public class ServiceController
	{
		private string name;

		public ServiceController(string name)
		{
			this.name = name;
		}

		public void Start()
		{
			string exe = Assembly.GetExecutingAssembly().Location, dir = Path.GetDirectoryName(exe);
			ProcessStartInfo info = new ProcessStartInfo("mono-service", "-d:" + dir + " -l:" + Path.Combine(dir, name + ".lock") + " " + exe);
			info.UseShellExecute = false;
			Process.Start(info).WaitForExit();
		}
	}
}
