namespace AutoupdateClient
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			var objAutoupdateConsole = new AutoupdateConsole(args);
			if (objAutoupdateConsole._bResumeInstallation)
			{
				if (objAutoupdateConsole.InitResume())
					objAutoupdateConsole.DoResumeInstallation(AutoupdateLib.eUpdateart.Programm);
			}
			else if (objAutoupdateConsole.InitApplication() && objAutoupdateConsole.InitWebService())
			{
				// The database runs first, so that the programm check sees the new database version.
				objAutoupdateConsole.DoAutoUpdate(AutoupdateLib.eUpdateart.Datenbank);
				objAutoupdateConsole.DoAutoUpdate(AutoupdateLib.eUpdateart.Programm);
			}
		}
	}
}
