using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;
using Xunit;

// The tests share the registry, the database and the application's directories.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutoupdateClient.Tests
{
	/// <summary>
	/// Starts the built client under Mono as README's start command does, against the stand-in
	/// update service and the database that .ci/run prepares, and resets what it changes.
	/// </summary>
	public abstract class ClientTest : IDisposable
	{
		/// <summary>
		/// This is the string the client reads from the registry, and it is pooled by default.
		/// </summary>
		public const string CONNECTION_STRING = "Host=localhost;Username=autoupdate;Password=autoupdate;Database=autoupdate";
		// The tests' own connections are not pooled, so that the client sees no other user.
		public const string TEST_CONNECTION_STRING = CONNECTION_STRING + ";Pooling=false";
		/// <summary>
		/// The build configuration comes from the test's own output folder: a base directory of
		/// .../bin/Debug/net48/ gives "/bin/Debug/net48/". The other projects must therefore be
		/// built in the same configuration.
		/// </summary>
		private static readonly string BIN = "/bin/" + new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name + "/net48/";
		/// <summary>
		/// Goes five levels up from net48: Debug, bin, AutoupdateClient.Tests, tests, and then the
		/// repository root.
		/// </summary>
		private static readonly string ROOT = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));
		/// <summary>
		/// Must match the path that AutoupdateLib.InitApplication builds for Statistik.
		/// </summary>
		protected static readonly string LOCAL_DIR = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/Statistik/Autoupdate";
		protected static readonly string COMMON_DIR = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "/Statistik/Autoupdate";
		protected readonly string _sFolder = Path.Combine(Path.GetTempPath(), "autoupdate-test-" + Guid.NewGuid().ToString("N"));
		protected readonly string _sPrefix = "http://localhost:" + FreePort() + "/";
		private Process _objService;

		protected ClientTest()
		{
			// Resetting first removes anything left behind by an aborted earlier run.
			Reset();
			Directory.CreateDirectory(_sFolder);
			SetValue(Registry.CurrentUser, @"Software\Statistik\Allgemein", "ConnectionString", CONNECTION_STRING);
			SetValue(Registry.CurrentUser, @"Software\Statistik\Allgemein", "SozialleistungstraegerId", 42);
			SetValue(Registry.LocalMachine, @"Software\Statistik", "AutoupdateAktiv", 1);
			SetValue(Registry.LocalMachine, @"Software\Statistik", "AutoupdateWebServiceUrl", _sPrefix + "AutoupdateWebService.asmx");
			// Lets ExistsUsersRegistryKey find a user key.
			Registry.Users.CreateSubKey(Environment.UserName + @"\Software\Statistik").Close();
		}

		public void Dispose()
		{
			if (_objService != null)
			{
				// Killing the service frees its port before the next test starts.
				_objService.Kill();
				_objService.WaitForExit();
			}
			Reset();
			Directory.Delete(_sFolder, true);
		}

		private static void Reset()
		{
			// Passing false makes a missing key pass without an exception.
			Registry.CurrentUser.DeleteSubKeyTree(@"Software\Statistik", false);
			Registry.LocalMachine.DeleteSubKeyTree(@"Software\Statistik", false);
			Registry.Users.DeleteSubKeyTree(Environment.UserName + @"\Software\Statistik", false);
			foreach (string sDir in new[] { LOCAL_DIR, COMMON_DIR })
			{
				if (Directory.Exists(sDir))
					Directory.Delete(sDir, true);
			}
			// Has no WHERE clause, so it restores the parameter rows of every Updateart. It also
			// empties the log and drops StatistikVersion. The value that Scalar returns is ignored
			// here.
			Scalar("UPDATE AutoupdateParameter SET AutomatischerUpdate = true, AutomatischeInstallation = true, Periodizitaet = 0, "
				+ "LetzterUpdate = NULL, LetzterAutoupdate = NULL, InstallVersion = '', DownloadVersion = '0', InstallationAktiv = false, "
				+ "InstallationAktivSeit = NULL; DELETE FROM AutoupdateLog; DROP TABLE IF EXISTS StatistikVersion");
		}

		protected static void SetValue(RegistryKey objRoot, string pstrKey, string pstrName, object objValue)
		{
			using (RegistryKey objKey = objRoot.CreateSubKey(pstrKey))
			{
				objKey.SetValue(pstrName, objValue);
				// Mono writes the registry lazily; the client must see the value at once.
				objKey.Flush();
			}
		}

		public static object Scalar(string pstrSql, params NpgsqlParameter[] aParameters)
		{
			using (var objConnection = new NpgsqlConnection(TEST_CONNECTION_STRING))
			using (var objCommand = new NpgsqlCommand(pstrSql, objConnection))
			{
				objConnection.Open();
				objCommand.Parameters.AddRange(aParameters);
				return objCommand.ExecuteScalar();
			}
		}

		protected static int FreePort()
		{
			// Port 0 lets the operating system choose a free port, which Stop releases again so
			// that the service can bind to it.
			var objListener = new TcpListener(IPAddress.Loopback, 0);
			objListener.Start();
			int iPort = ((IPEndPoint)objListener.LocalEndpoint).Port;
			objListener.Stop();
			return iPort;
		}

		protected static void WaitFor(Func<bool> objCondition, string pstrWhat)
		{
			// Polls every 200 ms for up to 60 seconds, then fails with "Timeout: " and the given
			// text.
			DateTime objEnd = DateTime.Now.AddSeconds(60);
			while (!objCondition())
			{
				Assert.True(DateTime.Now < objEnd, "Timeout: " + pstrWhat);
				Thread.Sleep(200);
			}
		}

		protected XElement Update(int piUpdateart, string pstrVersion, string pstrMinDBVersion, string pstrFile, params XElement[] aMirrors)
		{
			// Application 1 is eApplication.Statistik. passwordNotPlain makes the service send the
			// passwords Base64-encoded.
			return new XElement("update", new XAttribute("application", 1), new XAttribute("updateart", piUpdateart),
				new XAttribute("updateVersion", pstrVersion), new XAttribute("minDBVersion", pstrMinDBVersion),
				new XAttribute("file", pstrFile), new XAttribute("passwordNotPlain", true), aMirrors);
		}

		protected XElement Mirror(string pstrFile, string pstrUser = "", string pstrPassword = "")
		{
			// An empty user means the file can be downloaded without authentication.
			return new XElement("mirror", new XAttribute("url", _sPrefix + "updates/" + pstrFile),
				new XAttribute("user", pstrUser), new XAttribute("password", pstrPassword));
		}

		/// <summary>
		/// The catalogue's folder holds the sample database script and the built setup.
		/// </summary>
		protected void StartService(params XElement[] aUpdates)
		{
			// Both files go beside updates.xml, because the service resolves catalogue files
			// relative to that folder.
			File.Copy(ROOT + "/stubs/updates/Datenbank-1.1.sql", _sFolder + "/Datenbank-1.1.sql");
			File.Copy(ROOT + "/stubs/Setup" + BIN + "Setup.exe", _sFolder + "/Setup.exe");
			new XElement("updates", aUpdates).Save(_sFolder + "/updates.xml");
			_objService = Process.Start(new ProcessStartInfo("mono", "\"" + ROOT + "/stubs/AutoupdateService" + BIN + "AutoupdateService.exe\" "
				+ _sPrefix + " \"" + _sFolder + "/updates.xml\"") { UseShellExecute = false });
			// The service counts as ready once a GET on the .asmx answers. A WebException means it
			// is not listening yet.
			WaitFor(() =>
			{
				try
				{
					new WebClient().DownloadString(_sPrefix + "AutoupdateWebService.asmx");
					return true;
				}
				catch (WebException)
				{
					return false;
				}
			}, "AutoupdateService");
		}

		protected void RunClient(params string[] aArgs)
		{
			// The arguments are joined with spaces and not quoted, so none of them may contain a
			// space.
			var objStart = new ProcessStartInfo("mono", "\"" + ROOT + "/src" + BIN + "AutoupdateClient.exe\" " + string.Join(" ", aArgs)) { UseShellExecute = false };
			// Lets Mono resolve the client's backslash paths and ignore case in file names.
			objStart.EnvironmentVariables["MONO_IOMAP"] = "all";
			// Sends the client's event log entries to files under the test folder.
			objStart.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + _sFolder + "/eventlog";
			using (Process objClient = Process.Start(objStart))
			{
				// Allows 120 seconds, then kills the client and fails the test.
				if (!objClient.WaitForExit(120000))
				{
					objClient.Kill();
					Assert.Fail("AutoupdateClient did not end");
				}
			}
		}

		protected static string Log()
		{
			// This is the same file as AutoupdateLib.LogPath for Statistik.
			return File.ReadAllText(LOCAL_DIR + "/Autoupdate.log");
		}

		protected string[] Feedback()
		{
			// With no feedback.log, no SendFeedback call was logged, and the result is empty.
			return File.Exists(_sFolder + "/feedback.log") ? File.ReadAllLines(_sFolder + "/feedback.log") : new string[0];
		}

		protected static string[] Archiv()
		{
			// Returns only the file names, without their folders.
			return Directory.GetFiles(LOCAL_DIR + "/Archiv").Select(Path.GetFileName).ToArray();
		}
	}
}
