/*
 * Tests of two rules that stop an update: an installation lock on the AutoupdateParameter row, and
 * a minimum database version on an offered program update.
 */
using System;
using System.IO;
using Npgsql;
using Xunit;

namespace AutoupdateClient.Tests
{
	public class RuleTests : ClientTest
	{
		[Fact]
		public void InstallationLock_YoungerThanFourHoursBlocks_OlderIsOverridden()
		{
			StartService(Update(2, "1.1", "", "Datenbank-1.1.sql", Mirror("Datenbank-1.1.sql")));
			const string LOCK = "UPDATE AutoupdateParameter SET InstallationAktiv = true, InstallationAktivSeit = @Seit WHERE Updateart = 2";

			// A lock set 3 hours ago is under the 4-hour limit, so the run stops and
			// InstallVersion stays empty.
			Scalar(LOCK, new NpgsqlParameter("Seit", DateTime.Now.AddHours(-3)));
			RunClient("Statistik", "1.0", "1.0", "5");
			Assert.Contains("Datenbank-Installation ist aktiv seit", Log());
			Assert.Equal("", Scalar("SELECT InstallVersion FROM AutoupdateParameter WHERE Updateart = 2"));

			// At 5 hours the lock is overridden; the run installs 1.1 and clears the lock.
			Scalar(LOCK, new NpgsqlParameter("Seit", DateTime.Now.AddHours(-5)));
			RunClient("Statistik", "1.0", "1.0", "5");
			Assert.Contains("Datenbank-Installation ist mehr als 4 Stunden aktiv. Neue Installation wird durchgeführt.", Log());
			Assert.Equal("1.1|false", Scalar("SELECT InstallVersion || '|' || InstallationAktiv FROM AutoupdateParameter WHERE Updateart = 2"));
		}

		[Fact]
		public void MinDBVersionAboveTheDatabaseVersion_PreventsTheDownload()
		{
			StartService(Update(1, "2.0", "1.1", "Setup.exe", Mirror("Setup.exe")));

			// The third argument 1.0 is logged as the database version, below the 1.1 given to
			// Update, so Setup.exe must not appear in LOCAL_DIR.
			RunClient("Statistik", "1.0", "1.0", "5");

			Assert.Contains("-Warning- CheckUpdateEx: Datenbankversion (1.0) ist kleiner als minimale Datenbankversion (1.1). Update wird nicht durchgeführt", Log());
			Assert.False(File.Exists(LOCAL_DIR + "/Setup.exe"));
		}
	}
}
