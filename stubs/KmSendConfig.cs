// Stand-in for KmSendConfig.exe, the maker's configuration program (see README.md): asks on the
// console for the gateway settings that the service reads and the installer doesn't write, showing
// each current value; an empty answer or the end of input keeps it. Only a change is written to
// KMSendSMS.exe.config, strHost and strRegedit encrypted with Kmdes under the service's key.
using System;
using System.IO;
using System.Threading;
using System.Xml;
using Vallanor.SendSMS;

class KmSendConfig
{
	static readonly string[] Keys = { "strHost", "nPort", "strRegedit", "SaveSysLog" };
	const string Key = "PRESHARED_KEY_PLACEHOLDER";

	static XmlElement Setting(XmlDocument config, string key)
	{
		return (XmlElement)config.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']");
	}

	// The installer that opens this program writes the file at the same time: read it once it is whole.
	static void Load(XmlDocument config, string file)
	{
		for (int i = 0; ; i++)
		{
			try
			{
				config.Load(file);
				return;
			}
			catch (XmlException)
			{
				if (i == 50)
					throw;
				Thread.Sleep(100);
			}
		}
	}

	static bool Encrypted(string key)
	{
		return key == "strHost" || key == "strRegedit";
	}

	static void Main()
	{
		string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KMSendSMS.exe.config");
		XmlDocument config = new XmlDocument();
		Load(config, file);
		string[] answers = new string[Keys.Length];
		bool changed = false;
		for (int i = 0; i < Keys.Length; i++)
		{
			string value = Setting(config, Keys[i]).GetAttribute("value");
			if (Encrypted(Keys[i]))
				value = new Kmdes().km_decrypt(value, Key);
			Console.Write(Keys[i] + " [" + value + "]: ");
			string answer = Console.ReadLine();
			if (!string.IsNullOrEmpty(answer) && answer != value)
			{
				answers[i] = Encrypted(Keys[i]) ? new Kmdes().km_encrypt(answer, Key) : answer;
				changed = true;
			}
		}
		if (!changed)
			return;
		Load(config, file); // the installer may have written it meanwhile
		for (int i = 0; i < Keys.Length; i++)
			if (answers[i] != null)
				Setting(config, Keys[i]).SetAttribute("value", answers[i]);
		config.Save(file);
	}
}
