/*
 * Tests AutoupdateLib directly rather than through the client process. Each test gets a fresh
 * temporary folder as its local directory, which is deleted afterwards. The database test also
 * needs the PostgreSQL database reachable through ClientTest's connection string.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace AutoupdateClient.Tests
{
	public class AutoupdateLibTests : IDisposable
	{
		private readonly string _sFolder = Path.Combine(Path.GetTempPath(), "autoupdate-lib-" + Guid.NewGuid().ToString("N"));
		private readonly AutoupdateLib _objLib = new AutoupdateLib();

		public AutoupdateLibTests()
		{
			_objLib.LocalInstallationsverzeichnis = _sFolder + @"\local";
			Directory.CreateDirectory(_objLib.LocalInstallationsverzeichnis);
		}

		public void Dispose()
		{
			Directory.Delete(_sFolder, true);
		}

		private static string Element(string pstrXml, string pstrName)
		{
			var objXmlDoc = new XmlDocument();
			objXmlDoc.LoadXml(pstrXml);
			return objXmlDoc.DocumentElement.SelectSingleNode(pstrName).InnerText;
		}

		[Fact]
		public void DownloadUpdate_WrongSignatur_GivesErrorAndRemovesTheFile()
		{
			// A file URI serves as the download source, and "00" can never equal a 64-digit
			// SHA-256 hex string.
			File.WriteAllText(_sFolder + "/update.sql", "SELECT 1;");

			// GetDestinationPath takes the name update.sql from the URI's local path, which places
			// the download in the "local" folder.
			string sResult = _objLib.DownloadUpdate(new Uri(_sFolder + "/update.sql").AbsoluteUri, "", "", "00");

			Assert.Equal("7", Element(sResult, "status"));
			Assert.Contains("Signatur", Element(sResult, "error"));
			Assert.False(File.Exists(_sFolder + "/local/update.sql"));
		}

		[Fact]
		public void InstallUpdate_DatenbankScriptFailingHalfway_GivesTheDatabaseErrorAndAppliesNothing()
		{
			Assert.True(_objLib.InitSqlConnectionString(ClientTest.TEST_CONNECTION_STRING), _objLib.LastError);
			_objLib.Updateart = AutoupdateLib.eUpdateart.Datenbank;
			// The CREATE TABLE succeeds before the division by zero fails, so the table can only
			// be missing if the statements were rolled back.
			File.WriteAllText(_sFolder + "/update.sql", "CREATE TABLE HalbesUpdate (i integer); SELECT 1 / 0;");

			string sResult = _objLib.InstallUpdate(_sFolder + "/update.sql", "1.0", "1.1", "", 1, 42);

			Assert.Equal("7", Element(sResult, "status"));
			Assert.Contains("division by zero", Element(sResult, "error"));
			// pg_tables lists unquoted names in lowercase.
			Assert.Equal(0L, ClientTest.Scalar("SELECT count(*) FROM pg_tables WHERE tablename = 'halbesupdate'"));
		}
	}
}
