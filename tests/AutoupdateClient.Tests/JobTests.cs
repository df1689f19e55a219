/*
 * End-to-end tests that start a service offering updates, run the client, then check database
 * rows, archived files, feedback and log text. Registry values set with SetValue stay in effect
 * for later runs, which lets the gate test close and reopen AutoupdateAktiv between runs.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Npgsql;
using Xunit;

namespace AutoupdateClient.Tests
{
	public class JobTests : ClientTest
	{
		[Fact]
		public void NoUpdateOffered_LogsNoUpdateForEachUpdateartDatabaseFirst()
		{
			StartService(Update(2, "1.0", "", "Datenbank-1.1.sql"), Update(1, "1.0", "", "Setup.exe"));

			RunClient("Statistik", "1.0", "1.0", "5");

			// Both offers carry the running version 1.0, so each Updateart gets one row with
			// Status 2; ordered by Datum, Updateart 2 comes first, giving "2:2,1:2".
			Assert.Equal("2:2,1:2", Scalar("SELECT string_agg(Updateart || ':' || Status, ',' ORDER BY Datum) FROM AutoupdateLog"));
			Assert.Equal(2, Feedback().Length);
			Assert.Equal(0L, Scalar("SELECT count(*) FROM AutoupdateParameter WHERE LetzterAutoupdate IS NULL"));
		}

		[Fact]
		public void DatenbankUpdate_FromTheSecondMirror_IsInstalled()
		{
			// The first mirror names another file; the second names Datenbank-1.1.sql, so the
			// install has to come from the second.
			StartService(Update(2, "1.1", "", "Datenbank-1.1.sql", Mirror("Datenbank-fehlt.sql"), Mirror("Datenbank-1.1.sql", "update", "geheim")));

			RunClient("Statistik", "1.0", "1.0", "5");

			Assert.Equal("1.1", Scalar("SELECT Version FROM StatistikVersion"));
			// After the install, InstallVersion reads 1.1 while DownloadVersion reads 0.
			Assert.Equal("1.1|0", Scalar("SELECT InstallVersion || '|' || DownloadVersion FROM AutoupdateParameter WHERE Updateart = 2"));
			Assert.Equal("6|2 " + _sPrefix + "updates/Datenbank-1.1.sql", Scalar("SELECT Status || '|' || DownloadURL FROM AutoupdateLog WHERE Updateart = 2"));
			foreach (string sFile in new[] { "Datenbank-1.1_", "CheckUpdateExResult_", "DownloadUpdateResult_", "InstallUpdateResult_", "SendFeedbackResult_" })
				Assert.Contains(Archiv(), s => s.StartsWith(sFile));
		}

		[Fact]
		public void ProgrammUpdate_HandsOffToTheSetup_AndTheResumeRunCompletesIt()
		{
			StartService(Update(1, "2.0", "1.1", "Setup.exe", Mirror("Setup.exe")));

			RunClient("Statistik", "1.0", "1.1", "5");

			// The resume run that the setup starts waits 2 s before it reads anything.
			Assert.True(File.Exists(COMMON_DIR + "/ResumeInstallation.xml"));
			// Right after RunClient returns, the program update is still marked as being
			// installed; the resume run is what clears it.
			Assert.Equal(true, Scalar("SELECT InstallationAktiv FROM AutoupdateParameter WHERE Updateart = 1"));
			WaitFor(() => Log().Contains("DoResumeInstallation: beendet"), "resume run");
			Assert.Equal("2.0|false", Scalar("SELECT InstallVersion || '|' || InstallationAktiv FROM AutoupdateParameter WHERE Updateart = 1"));
			Assert.Contains(Archiv(), s => s.StartsWith("ResumeInstallation_"));
			Assert.Contains(Archiv(), s => s.StartsWith("ResumeInstallationResult_"));
			Assert.Contains("status=6", Feedback().Single(s => s.Contains("updateart=1")));
		}

		[Fact]
		public void Gates_StopTheRunBeforeAnyDownload()
		{
			StartService(Update(2, "1.1", "", "Datenbank-1.1.sql", Mirror("Datenbank-1.1.sql")));

			SetValue(Registry.LocalMachine, @"Software\Statistik", "AutoupdateAktiv", 0);
			RunClient("Statistik", "1.0", "1.0", "5");
			Assert.Contains("-Warning- InitApplication: Der Statistik-HKEY_LOCAL_MACHINE Registry Key 'AutoupdateAktiv' hat nicht den Wert 1", Log());
			// With the gate closed, only one log row with Status 0 is written and no feedback is
			// sent.
			Assert.Equal("0", Scalar("SELECT string_agg(Status::text, ',') FROM AutoupdateLog"));
			Assert.Empty(Feedback());

			SetValue(Registry.LocalMachine, @"Software\Statistik", "AutoupdateAktiv", 1);
			// Holding this connection open gives the database a second session, which the client
			// reports as another user.
			using (var objOtherUser = new NpgsqlConnection(TEST_CONNECTION_STRING))
			{
				objOtherUser.Open();
				RunClient("Statistik", "1.0", "1.0", "5");
			}
			Assert.Equal("Kein Datenbank-Update möglich. Es gibt noch einen anderen Benutzer",
				Scalar("SELECT Fehlermeldung FROM AutoupdateLog WHERE Updateart = 2"));
			Assert.False(File.Exists(LOCAL_DIR + "/Datenbank-1.1.sql"));

			// The unknown application name is expected in the event log files under _sFolder, not
			// in Log().
			RunClient("Unbekannt", "1.0", "1.0", "5");
			Assert.Contains(Directory.GetFiles(_sFolder + "/eventlog", "*", SearchOption.AllDirectories),
				s => File.ReadAllText(s).Contains("InitApplication: Unbekannte Applikation 'Unbekannt'"));
		}

		[Fact]
		public void WebServiceUnreachable_IsLoggedWithTheHttpsUrl()
		{
			string sUrl = "http://localhost:" + FreePort() + "/AutoupdateWebService.asmx";
			SetValue(Registry.LocalMachine, @"Software\Statistik", "AutoupdateWebServiceUrl", sUrl);

			RunClient("Statistik", "1.0", "1.0", "5");

			// The log shows the configured http URL, while the AutoupdateLog row holds the https
			// form without the port, with Status 0.
			Assert.Contains("(AutoupdateWebService.Url: " + sUrl + ")", Log());
			Assert.Equal("https://localhost/AutoupdateWebService.asmx|0", Scalar("SELECT WebServiceUrl || '|' || Status FROM AutoupdateLog"));
		}
	}
}
