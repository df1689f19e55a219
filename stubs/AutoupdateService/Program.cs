// Stand-in for the update web service (an ASMX service that cannot be had here) and its download
// mirrors: an HttpListener that answers the client's SOAP calls from a catalogue file and serves
// the catalogue's folder under /updates/.
// Start: AutoupdateService.exe <prefix, e.g. http://localhost:8090/> <catalogue.xml>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace AutoupdateService
{
	internal static class Program
	{
		private const string NAMESPACE = "http://tempuri.org/";
		private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";
		private static string _sCatalogue;

		private static void Main(string[] args)
		{
			_sCatalogue = Path.GetFullPath(args[1]);
			var objListener = new HttpListener();
			objListener.Prefixes.Add(args[0]);
			objListener.Start();
			Console.WriteLine("AutoupdateService: " + args[0] + "AutoupdateWebService.asmx, Katalog " + _sCatalogue);
			while (true)
			{
				HttpListenerContext objContext = objListener.GetContext();
				try
				{
					Handle(objContext.Request, objContext.Response);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine(e);
					objContext.Response.StatusCode = 500;
				}
				objContext.Response.Close();
			}
		}

		private static void Handle(HttpListenerRequest objRequest, HttpListenerResponse objResponse)
		{
			// Read at each request, so that the catalogue can change while the service runs.
			XElement objCatalogue = XElement.Load(_sCatalogue);
			string sPath = objRequest.Url.AbsolutePath;
			if (objRequest.HttpMethod == "POST")
				Soap(objCatalogue, XElement.Load(objRequest.InputStream), objResponse);
			else if (sPath.StartsWith("/updates/"))
				ServeFile(objCatalogue, objRequest, objResponse);
			else if (sPath.EndsWith(".asmx"))
				Answer(objResponse, 200, "text/plain", "AutoupdateWebService");
			else
				objResponse.StatusCode = 404;
		}

		private static void Soap(XElement objCatalogue, XElement objEnvelope, HttpListenerResponse objResponse)
		{
			XElement objCall = objEnvelope.Element(SOAP + "Body").Elements().First();
			Func<string, string> Param = sName => (string)objCall.Element(XName.Get(sName, NAMESPACE)) ?? "";
			string sMethod = objCall.Name.LocalName;
			XElement objReply;
			if (sMethod == "CheckUpdateEx")
				objReply = CheckUpdateEx(objCatalogue, Param);
			else if (sMethod == "SendFeedback")
				objReply = SendFeedback(objCatalogue, objCall, Param("application"));
			else
			{
				Answer(objResponse, 500, "text/xml; charset=utf-8", new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP),
					new XElement(SOAP + "Body", new XElement(SOAP + "Fault", new XElement("faultcode", "soap:Client"),
						new XElement("faultstring", "Unbekannte Methode '" + sMethod + "'")))).ToString());
				return;
			}
			// The reply XML is escaped once more than the envelope needs; the client decodes it.
			Answer(objResponse, 200, "text/xml; charset=utf-8", new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP),
				new XElement(SOAP + "Body", new XElement(XName.Get(sMethod + "Response", NAMESPACE),
					new XElement(XName.Get(sMethod + "Result", NAMESPACE), SecurityElement.Escape(objReply.ToString()))))).ToString());
		}

		private static XElement CheckUpdateEx(XElement objCatalogue, Func<string, string> Param)
		{
			XElement objUpdate = objCatalogue.Elements("update").FirstOrDefault(u =>
				(string)u.Attribute("application") == Param("application") && (string)u.Attribute("updateart") == Param("updateart"));
			if (objUpdate == null)
				return new XElement("CheckUpdateExResult", new XElement("status", 7),
					new XElement("error", "Kein Update für Applikation " + Param("application") + ", Updateart " + Param("updateart")));
			string sUpdateVersion = (string)objUpdate.Attribute("updateVersion");
			if (CompareVersions(Param("version"), sUpdateVersion) >= 0)
				return new XElement("CheckUpdateExResult", new XElement("status", 2));

			bool bPasswordNotPlain = (bool?)objUpdate.Attribute("passwordNotPlain") ?? false;
			var objInfo = new XElement("update", new XElement("updateVersion", sUpdateVersion),
				new XElement("minDBVersion", (string)objUpdate.Attribute("minDBVersion") ?? ""));
			XElement[] aMirrors = objUpdate.Elements("mirror").ToArray();
			for (int i = 0; i < 4; i++)
			{
				XElement objMirror = i < aMirrors.Length ? aMirrors[i] : new XElement("mirror");
				string sPassword = (string)objMirror.Attribute("password") ?? "";
				objInfo.Add(new XElement("downloadURL" + (i + 1), (string)objMirror.Attribute("url") ?? ""),
					new XElement("user" + (i + 1), Base64((string)objMirror.Attribute("user") ?? "")),
					new XElement("passwort" + (i + 1), bPasswordNotPlain ? Base64(sPassword) : sPassword));
			}
			string sFile = Path.Combine(Path.GetDirectoryName(_sCatalogue), (string)objUpdate.Attribute("file"));
			using (SHA256 objSha256 = SHA256.Create())
				objInfo.Add(new XElement("passwordNotPlain", bPasswordNotPlain ? "true" : "false"),
					new XElement("signatur", BitConverter.ToString(objSha256.ComputeHash(File.ReadAllBytes(sFile))).Replace("-", "")));
			return new XElement("CheckUpdateExResult", new XElement("status", 3), objInfo);
		}

		/// <summary>
		/// Version numbers compare as such where both parse, else as strings.
		/// </summary>
		private static int CompareVersions(string sVersion, string sOther)
		{
			Version objVersion, objOther;
			if (Version.TryParse(sVersion, out objVersion) && Version.TryParse(sOther, out objOther))
				return objVersion.CompareTo(objOther);
			return string.CompareOrdinal(sVersion, sOther);
		}

		private static string Base64(string sText)
		{
			return Convert.ToBase64String(Encoding.ASCII.GetBytes(sText));
		}

		private static XElement SendFeedback(XElement objCatalogue, XElement objCall, string sApplication)
		{
			if (!objCatalogue.Elements("update").Any(u => (string)u.Attribute("application") == sApplication))
				return new XElement("SendFeedbackResult", new XElement("success", "false"),
					new XElement("error", "Unbekannte Applikation " + sApplication));
			File.AppendAllText(Path.Combine(Path.GetDirectoryName(_sCatalogue), "feedback.log"),
				string.Join("\t", objCall.Elements().Select(e => e.Name.LocalName + "=" + e.Value.Replace("\r", " ").Replace("\n", " "))) + "\n");
			return new XElement("SendFeedbackResult", new XElement("success", "true"));
		}

		/// <summary>
		/// A file that a mirror with a user offers needs that user's Basic credentials.
		/// </summary>
		private static void ServeFile(XElement objCatalogue, HttpListenerRequest objRequest, HttpListenerResponse objResponse)
		{
			XElement objMirror = objCatalogue.Descendants("mirror").FirstOrDefault(m =>
				new Uri((string)m.Attribute("url")).AbsolutePath == objRequest.Url.AbsolutePath && !string.IsNullOrEmpty((string)m.Attribute("user")));
			if (objMirror != null && objRequest.Headers["Authorization"] != "Basic " + Base64((string)objMirror.Attribute("user") + ":" + (string)objMirror.Attribute("password")))
			{
				objResponse.AddHeader("WWW-Authenticate", "Basic realm=\"updates\"");
				objResponse.StatusCode = 401;
				return;
			}
			string sFile = Path.Combine(Path.GetDirectoryName(_sCatalogue), Path.GetFileName(Uri.UnescapeDataString(objRequest.Url.AbsolutePath)));
			if (!File.Exists(sFile))
				objResponse.StatusCode = 404;
			else
				Answer(objResponse, 200, "application/octet-stream", File.ReadAllBytes(sFile));
		}

		private static void Answer(HttpListenerResponse objResponse, int iStatus, string sContentType, string sContent)
		{
			Answer(objResponse, iStatus, sContentType, Encoding.UTF8.GetBytes(sContent));
		}

		private static void Answer(HttpListenerResponse objResponse, int iStatus, string sContentType, byte[] abContent)
		{
			objResponse.StatusCode = iStatus;
			objResponse.ContentType = sContentType;
			objResponse.ContentLength64 = abContent.Length;
			objResponse.OutputStream.Write(abContent, 0, abContent.Length);
		}
	}
}
