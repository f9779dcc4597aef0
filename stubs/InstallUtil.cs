// Stand-in for InstallUtil.exe, the host's part on Windows (see README.md):
//   mono InstallUtil.exe [/u] /Name=Value ... ASSEMBLY
// runs each [RunInstaller(true)] installer of ASSEMBLY with those parameters in its Context:
// Install then Commit, or Rollback when Install throws; /u uninstalls.
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

class InstallUtil
{
	static int Main(string[] args)
	{
		InstallContext context = new InstallContext();
		string assembly = null;
		foreach (string arg in args)
		{
			if (arg.StartsWith("/"))
				context.Parameters[arg.Substring(1).Split('=')[0]] = arg.Substring(arg.IndexOf('=') + 1);
			else
				assembly = arg;
		}
		bool uninstall = context.Parameters.ContainsKey("u");
		foreach (Type type in Assembly.LoadFrom(assembly).GetTypes())
		{
			RunInstallerAttribute run = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
			if (run == null || !run.RunInstaller)
				continue;
			Installer installer = (Installer)Activator.CreateInstance(type);
			installer.Context = context;
			IDictionary state = new Hashtable();
			try
			{
				if (uninstall)
				{
					installer.Uninstall(state);
					continue;
				}
				installer.Install(state);
				installer.Commit(state);
			}
			catch (Exception e)
			{
				Console.Error.WriteLine(e.Message);
				if (!uninstall)
					installer.Rollback(state);
				return 1;
			}
		}
		return 0;
	}
}
