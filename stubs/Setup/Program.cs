// Stand-in for the product's programm setup, which cannot be had here. It installs nothing: it
// waits until the client that started it has exited, writes ResumeInstallationResult.xml into the
// common directory and starts the client again with "<Application> resume".
// Start (as AutoupdateLib.InstallUpdate does): Setup.exe <path of parameter.txt>
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Setup
{
	internal static class Program
	{
		private static int Main(string[] args)
		{
			// parameter.txt holds one "Name=Value" a line.
			var objParameters = File.ReadAllLines(args[0]).Where(l => l.Contains("="))
				.ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1));
			Func<string, string> Parameter = sName => objParameters.ContainsKey(sName) ? objParameters[sName] : "";
			string sMissing = new[] { "Application", "CommonInstallationsverzeichnis", "AutoupdateClient", "ProcessId" }
				.FirstOrDefault(s => Parameter(s) == "");

			int iProcessId;
			if (int.TryParse(Parameter("ProcessId"), out iProcessId))
			{
				try
				{
					Process.GetProcessById(iProcessId).WaitForExit();
				}
				catch (ArgumentException)
				{
					// The client has exited already.
				}
			}

			if (Parameter("CommonInstallationsverzeichnis") != "")
				new XElement("ResumeInstallationResult",
					new XElement("status", sMissing == null ? 6 : 7),
					new XElement("error", sMissing == null ? "" : "'" + sMissing + "' fehlt in " + args[0]))
					.Save(Parameter("CommonInstallationsverzeichnis") + @"\ResumeInstallationResult.xml");
			if (Parameter("AutoupdateClient") != "" && Parameter("Application") != "")
				Process.Start(Parameter("AutoupdateClient"), Parameter("Application") + " resume");
			return sMissing == null ? 0 : 1;
		}
	}
}
