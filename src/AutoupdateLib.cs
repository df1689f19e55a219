/*
 * Holds the state of one update run: the application picked by name, its per-user and common
 * Autoupdate directories, a PostgreSQL connection string, and the AutoupdateParameter row for the
 * current Updateart. InitApplication must succeed before any database method is called, because
 * each of those methods opens a new connection from the stored string. On a resumed run,
 * InitApplication sets only the directories and the caller supplies the string through
 * InitSqlConnectionString. Registry reads go to keys under Software\<Application>. DownloadUpdate
 * and InstallUpdate report back as small XML strings that carry an eAutoupdateStatus number, while
 * InitApplication and the database methods return false and leave a message in LastError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;

namespace AutoupdateClient
{
	/// <summary>
	/// The client's logic: the application's directories and registry values, the parameters and
	/// log in its database, and the download and installation of an update.
	/// </summary>
	public class AutoupdateLib
	{
		/// <summary>
		/// The member name, not its number, forms the registry paths and the directory names. The
		/// number is what goes into AutoupdateLog's Application column.
		/// </summary>
		public enum eApplication
		{
			Statistik = 1
		}

		/// <summary>
		/// The number selects the AutoupdateParameter row and is written to the log. Datenbank
		/// makes InstallUpdate run an SQL script; any other value starts a setup program.
		/// </summary>
		public enum eUpdateart
		{
			Programm = 1,
			Datenbank = 2
		}

		/// <summary>
		/// 0 is no status yet.
		/// </summary>
		public enum eAutoupdateStatus
		{
			InProgress = 1,
			NoUpdate = 2,
			UpdateAvailable = 3,
			DownloadCompleted = 4,
			InstallProgramm = 5,
			Completed = 6,
			Error = 7
		}

		/// <summary>
		/// The order matters: GetAutoupdateParameter reads these columns by ordinal 0 to 8, and
		/// SetAutoupdateParameter pairs them by position with its value list. Reordering them means
		/// changing both methods.
		/// </summary>
		private const string PARAMETER_COLUMNS = "AutomatischerUpdate, AutomatischeInstallation, Periodizitaet, LetzterUpdate, LetzterAutoupdate, InstallVersion, DownloadVersion, InstallationAktiv, InstallationAktivSeit";

		/// <summary>
		/// Set by InitSqlConnectionString before its test open, so it holds the string even when
		/// that open fails. OpenConnection builds every connection from it.
		/// </summary>
		private string _sConnectionString;

		#region Properties
		/// <summary>
		/// Must be set before InitApplication is called, so that InitApplication skips the registry
		/// connection string.
		/// </summary>
		public bool ResumeInstallation { get; set; }
		public eApplication Application { get; private set; }
		public eUpdateart Updateart { get; set; }
		public int Status { get; set; }
		public int Language { get; set; }
		public string LastError { get; private set; }
		public string LocalInstallationsverzeichnis { get; set; }
		public string CommonInstallationsverzeichnis { get; private set; }

		/// <summary>
		/// Null while no directory is set, for example before InitApplication.
		/// </summary>
		public string LogPath
		{
			get { return LocalInstallationsverzeichnis == null ? null : LocalInstallationsverzeichnis + @"\Autoupdate.log"; }
		}

		public bool AutomatischerUpdate { get; set; }
		public bool AutomatischeInstallation { get; set; }
		public int Periodizitaet { get; set; }
		/// <summary>
		/// In these three dates, DateTime.MinValue stands for a database NULL in both directions:
		/// the reader maps NULL to MinValue, and DateOrNull maps it back.
		/// </summary>
		public DateTime LetzterUpdate { get; set; }
		public DateTime LetzterAutoupdate { get; set; }
		public string InstallVersion { get; set; }
		public string DownloadVersion { get; set; }
		public bool InstallationAktiv { get; set; }
		public DateTime InstallationAktivSeit { get; set; }
		#endregion

		/// <summary>
		/// A resumed run gets its connection later, through InitSqlConnectionString.
		/// </summary>
		public bool InitApplication(string pstrApplication)
		{
			// The null check comes first because Enum.IsDefined throws on null. For a string,
			// IsDefined matches member names only and is case-sensitive, so "statistik" or "1" is
			// rejected.
			if (pstrApplication == null || !Enum.IsDefined(typeof(eApplication), pstrApplication))
			{
				LastError = "Unbekannte Applikation '" + pstrApplication + "'";
				return false;
			}
			Application = (eApplication)Enum.Parse(typeof(eApplication), pstrApplication);
			// With "Statistik" this gives %LOCALAPPDATA%\Statistik\Autoupdate, and the next line
			// gives the same path under the common application data folder.
			LocalInstallationsverzeichnis = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\" + pstrApplication + @"\Autoupdate";
			CommonInstallationsverzeichnis = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\" + pstrApplication + @"\Autoupdate";
			// A resumed run returns here without any connection string, so the caller must call
			// InitSqlConnectionString before using the database.
			if (ResumeInstallation)
				return true;

			// The "as string" cast makes a non-string registry value count as missing, the same as
			// an absent one.
			string sConnectionString = GetAllgemeinValue("ConnectionString") as string;
			if (string.IsNullOrEmpty(sConnectionString))
			{
				LastError = "Registry-Key CurrentUser 'Software\\" + pstrApplication + "\\Allgemein\\ConnectionString' nicht vorhanden";
				return false;
			}
			return InitSqlConnectionString(sConnectionString);
		}

		/// <summary>
		/// The connections carry this process's id as their application name, so that IsLastUser
		/// can tell them from other users.
		/// </summary>
		public bool InitSqlConnectionString(string pstrConnectionString)
		{
			try
			{
				// A malformed string throws here and ends in the catch below with LastError set.
				var objBuilder = new NpgsqlConnectionStringBuilder(pstrConnectionString);
				// For example, process 4711 gives "AutoupdateClient 4711". IsLastUser compares
				// session names against this.
				objBuilder.ApplicationName = "AutoupdateClient " + Process.GetCurrentProcess().Id;
				_sConnectionString = objBuilder.ConnectionString;
				// The connection is opened and closed once only to prove that the string works.
				OpenConnection().Close();
				return true;
			}
			catch (Exception e)
			{
				LastError = "Datenbankverbindung konnte nicht geöffnet werden: " + e.Message;
				return false;
			}
		}

		public bool IsAutoupdateAktiv()
		{
			// Null means the key or value is missing. Any value that Convert.ToInt32 turns into 1,
			// such as a DWORD 1 or the string "1", counts as active.
			object objValue = Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\" + Application, "AutoupdateAktiv", null);
			return objValue != null && Convert.ToInt32(objValue) == 1;
		}

		public bool ExistsUsersRegistryKey()
		{
			// Scans every loaded hive under HKEY_USERS and returns true at the first one that has
			// Software\<Application>. OpenSubKey gives null for a hive without that key.
			foreach (string sUser in Registry.Users.GetSubKeyNames())
			{
				using (RegistryKey objKey = Registry.Users.OpenSubKey(sUser + @"\Software\" + Application))
				{
					if (objKey != null)
						return true;
				}
			}
			return false;
		}

		public int GetLanguage()
		{
			object objValue = GetAllgemeinValue("Sprache");
			// Returns 0 when there is no Sprache value.
			return objValue == null ? 0 : Convert.ToInt32(objValue);
		}

		private object GetAllgemeinValue(string pstrName)
		{
			return Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + Application + @"\Allgemein", pstrName, null);
		}

		/// <summary>
		/// The caller owns the returned open connection and must dispose it.
		/// </summary>
		private NpgsqlConnection OpenConnection()
		{
			var objConnection = new NpgsqlConnection(_sConnectionString);
			objConnection.Open();
			return objConnection;
		}

		private static void AddParameter(NpgsqlCommand objCommand, string pstrName, object objValue)
		{
			// Maps null to DBNull.Value, so that a null string, or the null from DateOrNull, is
			// sent as SQL NULL.
			objCommand.Parameters.AddWithValue(pstrName, objValue ?? DBNull.Value);
		}

		public bool GetAutoupdateParameter()
		{
			try
			{
				using (NpgsqlConnection objConnection = OpenConnection())
				using (var objCommand = new NpgsqlCommand("SELECT " + PARAMETER_COLUMNS + " FROM AutoupdateParameter WHERE Updateart = @Updateart", objConnection))
				{
					AddParameter(objCommand, "Updateart", (int)Updateart);
					using (NpgsqlDataReader objReader = objCommand.ExecuteReader())
					{
						// A missing row for this Updateart gives false with a message. If several
						// rows match, only the first one is read.
						if (!objReader.Read())
						{
							LastError = "Keine AutoupdateParameter für Updateart " + Updateart;
							return false;
						}
						AutomatischerUpdate = objReader.GetBoolean(0);
						AutomatischeInstallation = objReader.GetBoolean(1);
						Periodizitaet = objReader.GetInt32(2);
						LetzterUpdate = objReader.IsDBNull(3) ? DateTime.MinValue : objReader.GetDateTime(3);
						LetzterAutoupdate = objReader.IsDBNull(4) ? DateTime.MinValue : objReader.GetDateTime(4);
						InstallVersion = objReader.GetString(5);
						DownloadVersion = objReader.GetString(6);
						InstallationAktiv = objReader.GetBoolean(7);
						InstallationAktivSeit = objReader.IsDBNull(8) ? DateTime.MinValue : objReader.GetDateTime(8);
					}
				}
				return true;
			}
			catch (Exception e)
			{
				LastError = "AutoupdateParameter konnten nicht gelesen werden: " + e.Message;
				return false;
			}
		}

		public bool SetAutoupdateParameter()
		{
			try
			{
				using (NpgsqlConnection objConnection = OpenConnection())
				using (var objCommand = new NpgsqlCommand("UPDATE AutoupdateParameter SET (" + PARAMETER_COLUMNS + ") = "
					+ "(@AutomatischerUpdate, @AutomatischeInstallation, @Periodizitaet, @LetzterUpdate, @LetzterAutoupdate, @InstallVersion, @DownloadVersion, @InstallationAktiv, @InstallationAktivSeit) "
					+ "WHERE Updateart = @Updateart", objConnection))
				{
					AddParameter(objCommand, "AutomatischerUpdate", AutomatischerUpdate);
					AddParameter(objCommand, "AutomatischeInstallation", AutomatischeInstallation);
					AddParameter(objCommand, "Periodizitaet", Periodizitaet);
					AddParameter(objCommand, "LetzterUpdate", DateOrNull(LetzterUpdate));
					AddParameter(objCommand, "LetzterAutoupdate", DateOrNull(LetzterAutoupdate));
					AddParameter(objCommand, "InstallVersion", InstallVersion);
					AddParameter(objCommand, "DownloadVersion", DownloadVersion);
					AddParameter(objCommand, "InstallationAktiv", InstallationAktiv);
					AddParameter(objCommand, "InstallationAktivSeit", DateOrNull(InstallationAktivSeit));
					AddParameter(objCommand, "Updateart", (int)Updateart);
					// Any count other than exactly one changed row is reported as missing
					// parameters.
					if (objCommand.ExecuteNonQuery() != 1)
					{
						LastError = "Keine AutoupdateParameter für Updateart " + Updateart;
						return false;
					}
				}
				return true;
			}
			catch (Exception e)
			{
				LastError = "AutoupdateParameter konnten nicht gespeichert werden: " + e.Message;
				return false;
			}
		}

		private static object DateOrNull(DateTime objDate)
		{
			// DateTime.MinValue gives null here, and AddParameter then turns that null into
			// DBNull.
			return objDate == DateTime.MinValue ? (object)null : objDate;
		}

		/// <summary>
		/// This process's own connections, pooled ones included, carry its application name.
		/// </summary>
		public bool IsLastUser()
		{
			try
			{
				// Counts the sessions on the same database whose application_name differs from
				// this connection's own name, and zero means no one else is connected. Because the
				// name includes the process id, another instance of the client counts as another
				// user. A query failure returns false, the same as "not the last user".
				using (NpgsqlConnection objConnection = OpenConnection())
				using (var objCommand = new NpgsqlCommand("SELECT count(*) FROM pg_stat_activity WHERE datname = current_database() "
					+ "AND application_name <> current_setting('application_name')", objConnection))
					return (long)objCommand.ExecuteScalar() == 0;
			}
			catch (Exception e)
			{
				LastError = "Benutzer konnten nicht ermittelt werden: " + e.Message;
				return false;
			}
		}

		public bool InsertAutoupdateLogEntry(int piSozialleistungstraegerId, string pstrIdentifikation, string pstrWebServiceUrl,
			string pstrDownloadURL, string pstrVersion, string pstrUpdateVersion, int piStatus, string pstrFehlermeldung,
			bool pbInstallationAbgeschlossen, bool pbSuccess)
		{
			try
			{
				using (NpgsqlConnection objConnection = OpenConnection())
				using (var objCommand = new NpgsqlCommand("INSERT INTO AutoupdateLog (Datum, Application, Updateart, SozialleistungstraegerId, Identifikation, WebServiceUrl, "
					+ "DownloadURL, Version, UpdateVersion, Status, Fehlermeldung, InstallationAbgeschlossen, Erfolg) VALUES (@Datum, @Application, @Updateart, "
					+ "@SozialleistungstraegerId, @Identifikation, @WebServiceUrl, @DownloadURL, @Version, @UpdateVersion, @Status, @Fehlermeldung, "
					+ "@InstallationAbgeschlossen, @Erfolg)", objConnection))
				{
					// Datum is the client's local time, not the server's.
					AddParameter(objCommand, "Datum", DateTime.Now);
					AddParameter(objCommand, "Application", (int)Application);
					AddParameter(objCommand, "Updateart", (int)Updateart);
					AddParameter(objCommand, "SozialleistungstraegerId", piSozialleistungstraegerId);
					AddParameter(objCommand, "Identifikation", pstrIdentifikation);
					AddParameter(objCommand, "WebServiceUrl", pstrWebServiceUrl);
					AddParameter(objCommand, "DownloadURL", pstrDownloadURL);
					AddParameter(objCommand, "Version", pstrVersion);
					AddParameter(objCommand, "UpdateVersion", pstrUpdateVersion);
					AddParameter(objCommand, "Status", piStatus);
					AddParameter(objCommand, "Fehlermeldung", pstrFehlermeldung);
					AddParameter(objCommand, "InstallationAbgeschlossen", pbInstallationAbgeschlossen);
					AddParameter(objCommand, "Erfolg", pbSuccess);
					objCommand.ExecuteNonQuery();
				}
				return true;
			}
			catch (Exception e)
			{
				LastError = "AutoupdateLog-Eintrag konnte nicht geschrieben werden: " + e.Message;
				return false;
			}
		}

		public string GetAutoupdateStatusDescription(int piStatus)
		{
			// Casting an int to the enum never throws. Values outside 1 to 7, including 0, fall
			// through to the default text.
			switch ((eAutoupdateStatus)piStatus)
			{
				case eAutoupdateStatus.InProgress: return "Autoupdate läuft";
				case eAutoupdateStatus.NoUpdate: return "Kein Update vorhanden";
				case eAutoupdateStatus.UpdateAvailable: return "Update vorhanden";
				case eAutoupdateStatus.DownloadCompleted: return "Download abgeschlossen";
				case eAutoupdateStatus.InstallProgramm: return "Programm-Installation läuft";
				case eAutoupdateStatus.Completed: return "Installation abgeschlossen";
				case eAutoupdateStatus.Error: return "Fehler";
				default: return "Unbekannter Status " + piStatus;
			}
		}

		/// <summary>
		/// The timestamp in the name keeps the copy of each run.
		/// </summary>
		public void ArchiveFile(string pstrFile)
		{
			// A missing file is ignored without an error.
			if (!File.Exists(pstrFile))
				return;
			string sArchiv = LocalInstallationsverzeichnis + @"\Archiv";
			Directory.CreateDirectory(sArchiv);
			// For example, ...\Autoupdate.log becomes Archiv\Autoupdate_<yyyyMMddHHmmssfff>.log,
			// keeping the original extension.
			File.Move(pstrFile, sArchiv + @"\" + Path.GetFileNameWithoutExtension(pstrFile) + "_"
				+ DateTime.Now.ToString("yyyyMMddHHmmssfff") + Path.GetExtension(pstrFile));
		}

		public string GetDestinationPath(string pstrUrl)
		{
			return LocalInstallationsverzeichnis + @"\" + Path.GetFileName(new Uri(pstrUrl).LocalPath);
		}

		/// <summary>
		/// The signature is the SHA-256 hex of the file; a file that does not match it is deleted.
		/// </summary>
		public string DownloadUpdate(string pstrUrl, string pstrUser, string pstrPasswort, string pstrSignatur)
		{
			try
			{
				string sDestination = GetDestinationPath(pstrUrl);
				using (var objWebClient = new WebClient())
				{
					// Uses the system default proxy.
					objWebClient.Proxy = WebRequest.DefaultWebProxy;
					// Credentials are attached only when a user is given. The password is passed
					// on exactly as received.
					if (!string.IsNullOrEmpty(pstrUser))
						objWebClient.Credentials = new NetworkCredential(pstrUser, pstrPasswort);
					objWebClient.DownloadFile(pstrUrl, sDestination);
				}
				string sSignatur;
				using (SHA256 objSha256 = SHA256.Create())
				using (FileStream objFile = File.OpenRead(sDestination))
					sSignatur = BitConverter.ToString(objSha256.ComputeHash(objFile)).Replace("-", "");
				if (!string.Equals(sSignatur, pstrSignatur, StringComparison.OrdinalIgnoreCase))
				{
					// The file stream is already closed at this point, which is what allows the
					// delete.
					File.Delete(sDestination);
					return CreateResult("DownloadUpdateResult", eAutoupdateStatus.Error, "error", "Die Signatur der Datei '" + pstrUrl + "' stimmt nicht");
				}
				// The updatePath element carries the local file path on to InstallUpdate.
				return CreateResult("DownloadUpdateResult", eAutoupdateStatus.DownloadCompleted, "updatePath", sDestination);
			}
			catch (Exception e)
			{
				return CreateResult("DownloadUpdateResult", eAutoupdateStatus.Error, "error", e.Message);
			}
		}

		/// <summary>
		/// A database update runs the script in one transaction. A programm update starts the
		/// setup, which restarts the client with "resume" once this process has exited; the
		/// result holds what InitResume reads back.
		/// </summary>
		public string InstallUpdate(string pstrSetupFile, string pstrVersion, string pstrUpdateVersion, string pstrDownloadURL,
			int piActiveDownload, int piSozialleistungstraegerId)
		{
			try
			{
				if (Updateart == eUpdateart.Datenbank)
				{
					using (NpgsqlConnection objConnection = OpenConnection())
					using (NpgsqlTransaction objTransaction = objConnection.BeginTransaction())
					{
						// The whole file runs as one command inside the transaction. If a
						// statement fails, the exception leaves the using block without Commit,
						// and the earlier statements are rolled back, as the test with a failing
						// script checks.
						using (var objCommand = new NpgsqlCommand(File.ReadAllText(pstrSetupFile), objConnection, objTransaction))
							objCommand.ExecuteNonQuery();
						objTransaction.Commit();
					}
					// The error element is present but empty on success, so readers always find
					// it.
					return CreateResult("InstallUpdateResult", eAutoupdateStatus.Completed, "error", "");
				}

				// The file gets one Name=Value line for each entry and lives in the per-user
				// directory.
				string sParameterFile = LocalInstallationsverzeichnis + @"\parameter.txt";
				File.WriteAllLines(sParameterFile, new[]
				{
					"Application=" + Application,
					"CommonInstallationsverzeichnis=" + CommonInstallationsverzeichnis,
					"AutoupdateClient=" + typeof(AutoupdateLib).Assembly.Location,
					"ProcessId=" + Process.GetCurrentProcess().Id
				});
				// The path is quoted so that it survives spaces. Process.Start does not wait, so
				// this run goes on while the setup waits for it to exit.
				Process.Start(pstrSetupFile, "\"" + sParameterFile + "\"");
				// Returns at once with the status InstallProgramm. The connection string is
				// included so that the resumed run can pass it to InitSqlConnectionString.
				return CreateResult("InstallUpdateResult", eAutoupdateStatus.InstallProgramm, "error", "",
					"setupFile", pstrSetupFile, "updateVersion", pstrUpdateVersion, "downloadURL", pstrDownloadURL,
					"activeDownload", piActiveDownload.ToString(), "sozialleistungstraegerId", piSozialleistungstraegerId.ToString(),
					"version", pstrVersion, "language", Language.ToString(),
					"localAutoupdateDataDir", LocalInstallationsverzeichnis, "connectionString", _sConnectionString);
			}
			catch (Exception e)
			{
				return CreateResult("InstallUpdateResult", eAutoupdateStatus.Error, "error", e.Message);
			}
		}

		/// <summary>
		/// A root with the status and the given pairs of element name and text.
		/// </summary>
		private static string CreateResult(string pstrRoot, eAutoupdateStatus pStatus, params string[] paElements)
		{
			// The status is written as its number, for example Error gives <status>7</status>.
			var objRoot = new XElement(pstrRoot, new XElement("status", (int)pStatus));
			// Arguments are read as name/value pairs, so an odd count throws on its last name. For
			// example, "error", "boom" yields <error>boom</error> after the status.
			for (int i = 0; i < paElements.Length; i += 2)
				objRoot.Add(new XElement(paElements[i], paElements[i + 1] ?? ""));
			return objRoot.ToString();
		}
	}
}
