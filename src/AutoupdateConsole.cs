/*
 * Drives one autoupdate run of a client application from the console. The constructor takes the
 * application name plus either a resume flag or the current program, database and FFS versions.
 * InitApplication or InitResume then prepares the library object, the folders and the machine
 * identity, and DoAutoUpdate or DoResumeInstallation runs the update for one update type. A normal
 * run asks the web service for an update, downloads the setup from up to four mirror URLs and
 * installs it. When the program setup has to take over, the run leaves its state in
 * ResumeInstallation.xml, and a later resume run finishes from that file and
 * ResumeInstallationResult.xml. All steps share the instance fields as state, report through
 * _sFehlermeldung, and persist library parameters such as the download version and the
 * installation lock through SetAutoupdateParameter.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

using System.Configuration;
using System.Threading;
using System.Xml;


namespace AutoupdateClient
{
	/// <summary>
	/// Holds all state of one run in instance fields, so the methods must be called in order. Later
	/// steps read fields that earlier ones set; for example, InitApplication sets the local
	/// directory that SaveProxySettings and CheckUpdateEx write into.
	/// </summary>
	internal class AutoupdateConsole
	{
		#region Fields
		/// <summary>
		/// Service URL read from the registry. Null means the generated proxy's built-in URL is
		/// kept, and ChangeAutoupdateWebServiceUrlScheme may replace it with an https form.
		/// </summary>
		private string _sWebServiceUrl;
		/// <summary>
		/// Per-call timeout of the web service proxy in milliseconds. It comes from the
		/// WebserviceTimeout app setting, or is one hour (3600000) when the setting is missing or
		/// not an integer.
		/// </summary>
		private int _iWebServiceTimeout;
		/// <summary>
		/// Optional explicit credentials. When the user setting is null or empty, the process's
		/// default credentials are used instead.
		/// </summary>
		private string _sWebServiceUser;
		private string _sWebServicePassword;
		/// <summary>
		/// Fully qualified DNS name of this machine, sent as the client identity in every web
		/// service call and log entry.
		/// </summary>
		private string _sIdentifikation;
		/// <summary>
		/// Read from the registry in InitApplication or from the resume file in InitResume; a
		/// negative value counts as not found.
		/// </summary>
		private int    _iSozialleistungstraegerId;
		private AutoupdateLib mobjAutoupdateLib;
		private string _sApplication;
		private string _sUpdateart;
		private string _sVersion;
		/// <summary>
		/// Passed unchanged to CheckUpdateEx; only the four-argument constructor form sets it.
		/// </summary>
		private string _sFFSVersion;
		private string _sProgrammVersion;
		/// <summary>
		/// Compared against the server's minimum database version in CheckUpdateEx. It is raised
		/// after a completed database update, so a later program update on the same instance sees
		/// the new value.
		/// </summary>
		private string _sDatenbankVersion;
		private string _sLocalInstallationsverzeichnis;
		private string _sCommonAutoupdateDataDir;
		/// <summary>
		/// Error text of the current step, where empty means no error. It goes out with the
		/// feedback call and the log entry, so steps clear it on success and set it on failure.
		/// </summary>
		private string _sFehlermeldung;
		private string _sBemerkung;
		/// <summary>
		/// Values read from ResumeInstallation.xml by InitResume. They are kept apart because
		/// InitUpdateart clears _sUpdateVersion, _sDownloadURL and _iActiveDownload, and
		/// ResumeInstallation copies them back afterwards.
		/// </summary>
		private string _sResumeUpdateVersion;
		private string _sResumeDownloadURL;
		private int    _iResumeActiveDownload;
		private string _sUpdateVersion;
		private string _sDownloadURL;
		/// <summary>
		/// 1-based index of the mirror in use (1 to 4); 0 means no download URL is active.
		/// </summary>
		private int	   _iActiveDownload;
		/// <summary>
		/// Number of mirror slots. The three arrays below are parallel, so slot i holds the URL,
		/// user and password of mirror i+1.
		/// </summary>
		private const int DOWNLOADS = 4;
		private string[] _saDownloadURLs = new string[DOWNLOADS];
		private string[] _saUsers = new string[DOWNLOADS];
		private string[] _saPassworts = new string[DOWNLOADS];
		private string _sMinDBVersion;
		/// <summary>
		/// Signature from the update response, passed on to the library's download call.
		/// </summary>
		private string _sSignatur;
		/// <summary>
		/// Path of the setup file. It comes from the destination path when an earlier download is
		/// reused, from the download result's updatePath, or from the resume file.
		/// </summary>
		private string _sSetupFile;
		/// <summary>
		/// True only after a Completed status; sent to the service in SendFeedback and stored in
		/// the log entry.
		/// </summary>
		private bool   _bInstallationAbgeschlossen;
        /// <summary>
        /// Detail text that helper checks leave for their caller to log;
        /// CheckAutoupdateWebServiceUrl clears it on success.
        /// </summary>
        private string _sLastError = "";
        /// <summary>
        /// Selects resume behavior: the library is told, SaveProxySettings skips its write, and
        /// GetAutoupdateWebService reads the saved proxy file.
        /// </summary>
        public bool _bResumeInstallation;
		#endregion 

		/// <summary>
		/// Two arguments mean the application name and a resume flag, and only an exact "resume" as
		/// the second argument starts a resume run. Four arguments mean the application name and
		/// the program, database and FFS versions. With any other count the application and the
		/// versions stay null and the run is not a resume.
		/// </summary>
		public AutoupdateConsole(string[] args)
		{
            // Waits two seconds before any argument or setting is read.
            Thread.Sleep(2000);
			if (args.Length == 2)
			{
				_sApplication = args[0];
                _bResumeInstallation = args[1] == "resume";
			}
			else if (args.Length == 4)
			{
				_sApplication = args[0];
                _sProgrammVersion = args[1];
                _sDatenbankVersion = args[2];
                _sFFSVersion = args[3];
                _bResumeInstallation = false;
			}
            // Example: a setting of "60000" gives a one-minute timeout, while an absent setting
            // fails TryParse and falls back to one hour.
            if (!int.TryParse(ConfigurationManager.AppSettings["WebserviceTimeout"], out _iWebServiceTimeout))
			{
                _iWebServiceTimeout = 3600000;
			}
            _sWebServiceUser = ConfigurationManager.AppSettings["WebserviceUser"];
            _sWebServicePassword = ConfigurationManager.AppSettings["WebservicePassword"];
		}

		/// <summary>
		/// Prepares a normal run and returns true only when every check passes. Each check runs
		/// only after the previous one succeeded: library init, local folder, common folder,
		/// machine name, SozialleistungstraegerId, the AutoupdateAktiv switch and the user registry
		/// tree. CheckFolder creates missing folders instead of failing.
		/// </summary>
		public bool InitApplication()
		{
			bool bSuccess = false;
			_sBemerkung = "";
			_sFehlermeldung = "";
			_sVersion = "";
			_sUpdateVersion = "";
			_sDownloadURL = "";
			_iActiveDownload = 0;
			try
			{
				// A fresh library object is created on each call, so parameters loaded by an
				// earlier call are dropped.
				mobjAutoupdateLib = new AutoupdateLib();
				mobjAutoupdateLib.ResumeInstallation = _bResumeInstallation;
				bSuccess = mobjAutoupdateLib.InitApplication(_sApplication);
                // This early return records no library log entry, unlike the later failures,
                // because the library itself could not be set up.
                if(!bSuccess)
                {
				    WriteToLog("InitApplication", mobjAutoupdateLib.LastError, EventLogEntryType.Error);
                    return bSuccess;
				}

				_sLocalInstallationsverzeichnis = mobjAutoupdateLib.LocalInstallationsverzeichnis;
				bSuccess = CheckFolder(_sLocalInstallationsverzeichnis);
				if ( !bSuccess )
				{
					_sFehlermeldung = "Lokales Installationsverzeichnis '" + _sLocalInstallationsverzeichnis + "' nicht vorhanden";
					WriteToLog("InitApplication", _sFehlermeldung, EventLogEntryType.Error);
				}
				else
				{
					_sCommonAutoupdateDataDir = mobjAutoupdateLib.CommonInstallationsverzeichnis;
					bSuccess = CheckFolder(_sCommonAutoupdateDataDir);
					if ( !bSuccess )
					{
						_sFehlermeldung = "Gemeinsames Installationsverzeichnis '" + _sCommonAutoupdateDataDir + "' nicht vorhanden";
						WriteToLog("InitApplication", _sFehlermeldung, EventLogEntryType.Error);
					}
					else
					{
						bSuccess = InitIdentifikation();
						if(!bSuccess)
						{
							_sFehlermeldung = _sLastError;
							WriteToLog("InitApplication", _sFehlermeldung, EventLogEntryType.Error);
						}
						else
						{
							bSuccess = InitSozialleistungstraegerId();
							if(!bSuccess)
							{
								_sFehlermeldung = _sLastError;
								WriteToLog("InitApplication", _sFehlermeldung, EventLogEntryType.Error);
							}
							else
							{
								// StartLog separates this run from earlier ones in the log file
								// with a blank line.
								StartLog("InitApplication", "gestarted. Applikation: " + _sApplication + 
									", Identifikation: " + _sIdentifikation + 
									", SozialleistungsträgerId: " + _iSozialleistungstraegerId.ToString() + 
									", .NET Framework Version: " + Environment.Version +
									", OS Version: " + Environment.OSVersion, EventLogEntryType.Information);

								bSuccess = mobjAutoupdateLib.IsAutoupdateAktiv();
								if ( !bSuccess )
								{
									_sFehlermeldung = "Der " + _sApplication + "-HKEY_LOCAL_MACHINE Registry Key 'AutoupdateAktiv' hat nicht den Wert 1. Autoupdate wird nicht durchgeführt.";
									WriteToLog("InitApplication", _sFehlermeldung, EventLogEntryType.Warning);
								}
								else
								{
									bSuccess = mobjAutoupdateLib.ExistsUsersRegistryKey();
									if(!bSuccess)
									{
										_sFehlermeldung = "Der " + _sApplication + "-HKEY_USERS Registry-Baum ist nicht vorhanden. Autoupdate kann nicht durchgeführt werden.";
										WriteToLog("InitApplication", _sFehlermeldung, EventLogEntryType.Warning);
									}
									else
									{
										// The language is set only once every check has passed.
										mobjAutoupdateLib.Language = mobjAutoupdateLib.GetLanguage();
									}
								}
							}
						}
					}
				}

				// Any failed check above left a message in _sFehlermeldung. The message is
				// prefixed and recorded as a log entry with an empty URL and status 0.
				if (_sFehlermeldung != "")
				{
					_sFehlermeldung = "InitApplication: " + _sFehlermeldung;
					InsertAutoupdateLogEntry("", 0, false);
				}
			}
			catch ( Exception e )
			{
				WriteToLog("InitApplication: " + e.Source, e.Message, EventLogEntryType.Error);
				bSuccess = false;
			}
			return bSuccess;
		}

		/// <summary>
		/// Sets _sIdentifikation to the fully qualified DNS name. An empty name or an exception
		/// yields false, with the reason in _sLastError.
		/// </summary>
		private bool InitIdentifikation()
		{
			var bSuccess = false;
			try
			{
			    _sIdentifikation = Computer.GetComputerName(Computer.COMPUTER_NAME_FORMAT.ComputerNamePhysicalDnsFullyQualified);

				if (_sIdentifikation.Length > 0) 
					bSuccess = true;
				else
				{
					bSuccess = false; 
					_sLastError = "Identifikation could not be determined";
				}
			}
			catch (Exception e) 
			{
				_sLastError = string.Format("Error in InitIdentifikation:\n{0}", e);
				bSuccess = false;
			}
			return(bSuccess);
		}

		/// <summary>
		/// Reads the id for the library's application; any value of 0 or above counts as found.
		/// </summary>
		private bool InitSozialleistungstraegerId()
		{
			bool bSuccess = false;
			try
			{
			    _iSozialleistungstraegerId = RegistryHelper.GetSozialleistungstraegerId(mobjAutoupdateLib.Application);

				if (_iSozialleistungstraegerId >=0) 
					bSuccess = true;
				else
				{
					bSuccess = false; 
					_sLastError = "[AutoupdateLib] Registry-Key CurrentUser 'Allgemein\\SozialleistungstraegerId' was not found";
				}
			}
			catch (Exception e) 
			{
				_sLastError = string.Format("Error in AutoupdateLib.InitSozialleistungstraegerId:\n{0}", e);
				bSuccess = false;
			}
			return(bSuccess);
		}

        /// <summary>
        /// Resolves the service URL and checks that it answers. If the first probe fails, the
        /// failure is logged only as information, and an http URL is switched to https and probed
        /// once more; an https URL that fails is not retried. On success the proxy in use is saved
        /// and logged. On failure the error is logged, stored in _sFehlermeldung and recorded as a
        /// log entry with the URL that was tried.
        /// </summary>
        public bool InitWebService()
        {
            bool bSuccess = false;
            _sBemerkung = "";
            _sFehlermeldung = "";
            try
            {
                _sWebServiceUrl = RegistryHelper.GetWebServiceUrl(mobjAutoupdateLib.Application);
                bSuccess = CheckAutoupdateWebServiceUrl();
                if (!bSuccess)
                {
                    WriteToLog("InitWebService", _sLastError, EventLogEntryType.Information);
                    // Cleared so that the second attempt's error, or none, is what gets reported.
                    _sLastError = "";
                    if (ChangeAutoupdateWebServiceUrlScheme())
                        bSuccess = CheckAutoupdateWebServiceUrl();
                }
                // Proxy settings are saved only for a URL that answered.
                if (bSuccess) SaveProxySettings();

                if (!bSuccess)
                {
                    WriteToLog("InitWebService", _sLastError, EventLogEntryType.Error);
                    _sFehlermeldung = "InitWebService: " + _sLastError;
                    InsertAutoupdateLogEntry(_sWebServiceUrl, 0, false);
                }
                else
                {
                    WriteToLog("InitWebService", GetAutoupdateWebServiceInfo(), EventLogEntryType.Information);
                }
            }
            catch ( Exception e )
            {
                bSuccess = false;
                WriteToLog("InitWebService: " + e.Source, e.Message, EventLogEntryType.Error);
                _sFehlermeldung = "InitWebService " + e.Source + ": " + e.Message;
                InsertAutoupdateLogEntry(_sWebServiceUrl, 0, false);
            }
            return bSuccess;
        }

        /// <summary>
        /// Writes proxySettings.xml into the local installation directory, where a resume run reads
        /// it back in GetAutoupdateWebService. Resume runs skip the write, so the file from the
        /// first run is kept. Example: a proxy at host p1 on port 8080 gives
        /// &lt;ProxySettings&gt;&lt;Host&gt;p1&lt;/Host&gt;&lt;Port&gt;8080&lt;/Port&gt;&lt;/ProxySettings&gt;.
        /// Without a proxy the file is an empty &lt;ProxySettings&gt;&lt;/ProxySettings&gt;.
        /// </summary>
        public void SaveProxySettings()
        {
            if (!_bResumeInstallation)
            {
                string sProxySettingsPath = _sLocalInstallationsverzeichnis + @"\proxySettings.xml";
                string sContent = "<ProxySettings>";

                AutoupdateWebService.AutoupdateWebService objAutoupdateWebService = GetAutoupdateWebService();
                IWebProxy proxy = objAutoupdateWebService.Proxy;
                Uri objWebServiceUri = new Uri(objAutoupdateWebService.Url);
                Uri objProxyUri = proxy.GetProxy(objWebServiceUri);
                // GetProxy returns the target URI itself when the request bypasses the proxy, so
                // only a differing URI means a proxy is in use.
                if (objWebServiceUri != objProxyUri)
                {
                    WebProxy objWebProxy = new WebProxy(objProxyUri);
                    sContent += "<Host>" + objWebProxy.Address.Host + "</Host>" + "<Port>" + objWebProxy.Address.Port + "</Port>";
                }
                sContent += "</ProxySettings>";
                FileHelper.WriteFile(sProxySettingsPath, sContent);
            }
        }

        /// <summary>
        /// Sends a plain request to the service URL through the same proxy the service uses, and
        /// closes any response at once. Any response counts as reachable. An exception, such as a
        /// timeout, a name lookup failure or an HTTP error status, leaves the reason in _sLastError
        /// and returns false.
        /// </summary>
        private bool CheckAutoupdateWebServiceUrl()
        {
            bool bSuccess = false;
            AutoupdateWebService.AutoupdateWebService objAutoupdateWebService = GetAutoupdateWebService();
            WebRequest request = WebRequest.Create(new Uri(objAutoupdateWebService.Url));
            request.Timeout = 15000; // timeout in milliseconds
            request.Proxy = objAutoupdateWebService.Proxy;
            try
            {
                request.GetResponse().Close();
                bSuccess = true;
                _sLastError = "";
            }
            catch (Exception e)
            {
                _sLastError = string.Format("Error in AutoupdateLib.CheckAutoupdateWebServiceUrl (AutoupdateWebService.Url: {0}):\n {1}", objAutoupdateWebService.Url, e);
                bSuccess = false;
            }
            return(bSuccess);
        }

        private bool ChangeAutoupdateWebServiceUrlScheme()
        {
            bool bSuccess = false;
            AutoupdateWebService.AutoupdateWebService objAutoupdateWebService = GetAutoupdateWebService();
            try
            {
                Uri objUri = new Uri(objAutoupdateWebService.Url);
                if (objUri.Scheme == Uri.UriSchemeHttp)
                {
                    _sWebServiceUrl = Uri.UriSchemeHttps + Uri.SchemeDelimiter + objUri.Host + objUri.LocalPath;
                    bSuccess = true;
                    _sLastError = "";
                }
                else
                {
                    _sLastError = string.Format("Error in AutoupdateLib.CheckAutoupdateWebServiceUrl (AutoupdateWebService.Url: {0}):\n is not reachable", objAutoupdateWebService.Url);
                    bSuccess = false;
                }
            }
            catch (Exception e)
            {
                _sLastError = string.Format("Error in AutoupdateLib.CheckAutoupdateWebServiceUrl (AutoupdateWebService.Url: {0}):\n {1}", objAutoupdateWebService.Url, e);
                bSuccess = false;
            }
            return(bSuccess);
        }

        /// <summary>
        /// Builds the log text from the effective URL and, when a proxy is in use, its host and
        /// port, using the same bypass test as SaveProxySettings.
        /// </summary>
        private string GetAutoupdateWebServiceInfo()
        {
            AutoupdateWebService.AutoupdateWebService objAutoupdateWebService = GetAutoupdateWebService();
            string sInfo = "WebserviceUrl: " + GetAutoupdateWebServiceUrl(objAutoupdateWebService);
            IWebProxy proxy = objAutoupdateWebService.Proxy;
            Uri objWebServiceUri = new Uri(objAutoupdateWebService.Url);
            Uri objProxyUri = proxy.GetProxy(objWebServiceUri);
            if (objWebServiceUri != objProxyUri)
            {
                WebProxy objWebProxy = new WebProxy(objProxyUri);
                sInfo += "; ProxyHost: " + objWebProxy.Address.Host + "; ProxyPort: " + objWebProxy.Address.Port;
            }
            return sInfo;
        }

        private string GetAutoupdateWebServiceUrl(AutoupdateWebService.AutoupdateWebService objAutoupdateWebService)
        {
            string sUrl = "";
            if (_sWebServiceUrl != null)
                sUrl = _sWebServiceUrl;
            else
            {
                // Without a registry URL the proxy keeps the URL of App.config.
                sUrl = objAutoupdateWebService.Url;
            }
            return sUrl;
        }

        /// <summary>
        /// Creates a new proxy object on every call, so changes to _sWebServiceUrl or to the resume
        /// state take effect on the next call. The URL is overridden only when the registry gave
        /// one.
        /// </summary>
        private AutoupdateWebService.AutoupdateWebService GetAutoupdateWebService()
        {
            var objAutoupdateWebService = new AutoupdateWebService.AutoupdateWebService();
            if (_sWebServiceUrl != null) objAutoupdateWebService.Url = _sWebServiceUrl;
            objAutoupdateWebService.Proxy =  WebRequest.DefaultWebProxy;
            objAutoupdateWebService.UseDefaultCredentials = true;
            objAutoupdateWebService.Timeout = _iWebServiceTimeout;
            if (!string.IsNullOrEmpty(_sWebServiceUser))
                objAutoupdateWebService.Credentials = new NetworkCredential(_sWebServiceUser, _sWebServicePassword);
            else
                objAutoupdateWebService.Credentials = CredentialCache.DefaultCredentials;
            // In a resume run the saved proxy replaces the system default, but only when both Host
            // and Port are present and non-empty. A missing file or an empty ProxySettings element
            // keeps the default proxy. A non-numeric Port makes Convert.ToInt32 throw.
            if (_bResumeInstallation)
            {
                string sProxySettingsPath = _sLocalInstallationsverzeichnis + @"\proxySettings.xml";
                if (File.Exists(sProxySettingsPath))
                {
                    XmlDocument objProxySettings = new XmlDocument();
                    objProxySettings.Load(sProxySettingsPath);
                    XmlNode objHost = objProxySettings.DocumentElement.SelectSingleNode("Host");
                    XmlNode objPort = objProxySettings.DocumentElement.SelectSingleNode("Port");
                    if (objHost != null && objHost.InnerXml.Length > 0 && objPort != null && objPort.InnerXml.Length > 0)
                    {
                        string sProxyHost = objHost.InnerXml;
                        int iProxyPort = Convert.ToInt32(objPort.InnerXml);
                        objAutoupdateWebService.Proxy = new WebProxy(sProxyHost, iProxyPort);
                    }
                }
            }
            return objAutoupdateWebService;
        }

        /// <summary>
        /// Runs one normal update for the given type. The last-autoupdate time is stored and the
        /// status set to InProgress before the check, so both are recorded even when a later step
        /// fails. InstallUpdate returns true only when the program setup has taken over, and then
        /// parameters and feedback are left to the resume run. In every other outcome, including no
        /// update, a failed download or a completed installation, parameters are saved and feedback
        /// is sent.
        /// </summary>
        public void DoAutoUpdate(AutoupdateLib.eUpdateart pUpdateart)
        {
            bool bSuccess = false;
            WriteToLog("DoAutoUpdate", "gestartet. Updateart: " + pUpdateart.ToString(), EventLogEntryType.Information);
            // If the parameters can't be read, no check runs and no feedback is sent.
            if (InitUpdateart(pUpdateart))
            {
                SetLetzterAutoupdate();
                mobjAutoupdateLib.Status = (int)AutoupdateLib.eAutoupdateStatus.InProgress;
                // Short-circuit evaluation: nothing is downloaded without an available update, and
                // nothing is installed without a download.
                if (CheckUpdateEx() && DownloadUpdate())
                    bSuccess = InstallUpdate();

                if (!bSuccess)
                {
                    SetAutoupdateParameter();
                    SendFeedback(_sApplication + " " + _sUpdateart + "-Autoupdate");
                    // After a completed database update the installed version replaces
                    // _sDatenbankVersion, so a program update run afterwards on this instance
                    // passes the minimum database check with the new value.
                    if (pUpdateart == AutoupdateLib.eUpdateart.Datenbank &&
                        mobjAutoupdateLib.Status == (int)AutoupdateLib.eAutoupdateStatus.Completed)
                        _sDatenbankVersion = mobjAutoupdateLib.InstallVersion;
                }
            }
            WriteToLog("DoAutoUpdate", "beendet", EventLogEntryType.Information);
        }

        /// <summary>
        /// Selects the update type and picks the matching current version; types other than
        /// Programm and Datenbank get an empty version. It clears all per-update state left by a
        /// previous type before reading the stored parameters, and returns whether they could be
        /// read.
        /// </summary>
        private bool InitUpdateart(AutoupdateLib.eUpdateart pUpdateart)
        {
            bool bSuccess = false;
            _sUpdateart = pUpdateart.ToString();
            mobjAutoupdateLib.Updateart = pUpdateart;
            _sVersion = "";
            switch (mobjAutoupdateLib.Updateart)
            {
                case AutoupdateLib.eUpdateart.Programm:
                    _sVersion = _sProgrammVersion;
                    break;
                case AutoupdateLib.eUpdateart.Datenbank:
                    _sVersion = _sDatenbankVersion;
                    break;
            }
            WriteToLog("InitUpdateart", "gestarted. Updateart: " + _sUpdateart + ", Version: " + _sVersion, EventLogEntryType.Information);
            _sUpdateVersion = "";
            for (int i = 0; i < DOWNLOADS; i++)
            {
                _saDownloadURLs[i] = "";
                _saUsers[i] = "";
                _saPassworts[i] = "";
            }
            _sDownloadURL = "";
            _iActiveDownload = 0;
            _sSignatur = "";
            _sBemerkung = "";
            _sFehlermeldung = "";
            _bInstallationAbgeschlossen = false;

            bSuccess = GetAutoupdateParameter();
            WriteToLog("InitUpdateart", "beendet. Resultat: " + bSuccess.ToString(), EventLogEntryType.Information);
            return bSuccess;
        }

        /// <summary>
        /// Asks the service whether an update exists, and on success fills the version, mirror
        /// URLs, users, passwords and signature. It refuses first when automatic updates are off,
        /// when the period since the last update has not passed, or when other users are active.
        /// Those cases return false with a warning in _sFehlermeldung. A NoUpdate status also
        /// returns false, but with an empty message.
        /// </summary>
        private bool CheckUpdateEx()
		{
			bool bSuccess = false;
			WriteToLog("CheckUpdateEx", "gestarted. Updateart: " + _sUpdateart, EventLogEntryType.Information);
			try
			{
				if (!mobjAutoupdateLib.AutomatischerUpdate)
				{
					_sFehlermeldung = "Kein automatischer " + _sUpdateart + "-Update!";
					WriteToLog("CheckUpdateEx", _sFehlermeldung, EventLogEntryType.Warning);
				}
				else if (mobjAutoupdateLib.LetzterUpdate.AddDays(mobjAutoupdateLib.Periodizitaet) >= DateTime.Now)
				{
					_sFehlermeldung = "Kein " + _sUpdateart + "-Update notwendig wegen Periodizität. Letzter Update: " 
						+ mobjAutoupdateLib.LetzterUpdate.ToShortDateString() + ", Periodizität: " + mobjAutoupdateLib.Periodizitaet.ToString();
					WriteToLog("CheckUpdateEx", _sFehlermeldung, EventLogEntryType.Warning);
				}
				else if (!mobjAutoupdateLib.IsLastUser())
				{
					_sFehlermeldung = "Kein " + _sUpdateart + "-Update möglich. Es gibt noch einen anderen Benutzer";
					WriteToLog("CheckUpdateEx", _sFehlermeldung, EventLogEntryType.Warning);
				}
				else
				{
					WriteToLog("CheckUpdateEx", "Version: " + _sVersion + ", FFSVersion: "+ _sFFSVersion + ", Bemerkung: " + _sBemerkung
						, EventLogEntryType.Information);
					AutoupdateWebService.AutoupdateWebService objAutoupdateWebService = GetAutoupdateWebService();
					// The request carries the identity, the application and update type as
					// integers, the current and FFS versions, the remark and the local time.
					string sResult = objAutoupdateWebService.CheckUpdateEx(_sIdentifikation, (int)mobjAutoupdateLib.Application,
						(int)mobjAutoupdateLib.Updateart, _sVersion, _sFFSVersion, _sBemerkung, DateTime.Now);

					if (sResult.Length == 0)
					{
						_sFehlermeldung = "Keine XML-Datei erhalten.";
						WriteToLog("CheckUpdateEx", _sFehlermeldung, EventLogEntryType.Error);
					}
					else
					{
						// The reply is decoded before parsing, then saved as
						// CheckUpdateExResult.xml and archived through the library.
						sResult = XmlHelper.XmlDecode(sResult);
						var objXMLDoc = new XmlDocument();
						objXMLDoc.LoadXml(sResult);
						objXMLDoc.Save(_sLocalInstallationsverzeichnis + @"\CheckUpdateExResult.xml");
						mobjAutoupdateLib.ArchiveFile(_sLocalInstallationsverzeichnis + @"\CheckUpdateExResult.xml");
						
						// A missing or non-numeric status reads as 0.
						mobjAutoupdateLib.Status = GetInnerInt(objXMLDoc, "status");
						WriteToLog("CheckUpdateEx", "Status: " + mobjAutoupdateLib.GetAutoupdateStatusDescription(mobjAutoupdateLib.Status)
							, EventLogEntryType.Information);
						if (mobjAutoupdateLib.Status == (int)AutoupdateLib.eAutoupdateStatus.NoUpdate)
						{
							_sUpdateVersion = "";
							for (int i = 0; i < DOWNLOADS; i++)
							{	
								_saDownloadURLs[i] = "";
								_saUsers[i] = "";
								_saPassworts[i] = "";
							}
							_sSignatur = "";
							_sFehlermeldung = "";
						}
						else if (mobjAutoupdateLib.Status == (int)AutoupdateLib.eAutoupdateStatus.UpdateAvailable)
						{
							_sMinDBVersion = GetInnerText(objXMLDoc, "update/minDBVersion");
							// The two versions are ordered by String.CompareTo, a
							// culture-sensitive string comparison, so their textual form decides
							// the result.
							if (_sDatenbankVersion.CompareTo(_sMinDBVersion) < 0)
							{
								_sFehlermeldung = "Datenbankversion (" + _sDatenbankVersion + ") ist kleiner als minimale Datenbankversion (" + _sMinDBVersion + "). Update wird nicht durchgeführt";
								WriteToLog("CheckUpdateEx", _sFehlermeldung, EventLogEntryType.Warning);
							}
							else
							{
								_sUpdateVersion = GetInnerText(objXMLDoc, "update/updateVersion");
								_saDownloadURLs[0] = GetInnerText(objXMLDoc, "update/downloadURL1");
								_saDownloadURLs[1] = GetInnerText(objXMLDoc, "update/downloadURL2");
								_saDownloadURLs[2] = GetInnerText(objXMLDoc, "update/downloadURL3");
								_saDownloadURLs[3] = GetInnerText(objXMLDoc, "update/downloadURL4");
								_sSignatur = GetInnerText(objXMLDoc, "update/signatur");
								// User names are decoded as Base64 unconditionally. An absent
								// element gives an empty string, which decodes to empty, while
								// text that is not Base64 throws and ends the check in the catch.
								// ASCII decoding turns bytes above 127 into '?'.
								_saUsers[0] = Base64DecodeData(GetInnerText(objXMLDoc, "update/user1"));
								_saUsers[1] = Base64DecodeData(GetInnerText(objXMLDoc, "update/user2"));
								_saUsers[2] = Base64DecodeData(GetInnerText(objXMLDoc, "update/user3"));
								_saUsers[3] = Base64DecodeData(GetInnerText(objXMLDoc, "update/user4"));
                                string sPasswordNotPlain = GetInnerText(objXMLDoc, "update/passwordNotPlain");
                                // Passwords are Base64-decoded only when passwordNotPlain is
                                // exactly "true". Any other value, including "True", takes them as
                                // plain text.
                                if (!string.IsNullOrWhiteSpace(sPasswordNotPlain) && sPasswordNotPlain == "true")
                                {
                                    _saPassworts[0] = Base64DecodeData(GetInnerText(objXMLDoc, "update/passwort1"));
    								_saPassworts[1] = Base64DecodeData(GetInnerText(objXMLDoc, "update/passwort2"));
    								_saPassworts[2] = Base64DecodeData(GetInnerText(objXMLDoc, "update/passwort3"));
    								_saPassworts[3] = Base64DecodeData(GetInnerText(objXMLDoc, "update/passwort4"));
    							}
    							else
    							{
    								_saPassworts[0] = GetInnerText(objXMLDoc, "update/passwort1");
    								_saPassworts[1] = GetInnerText(objXMLDoc, "update/passwort2");
    								_saPassworts[2] = GetInnerText(objXMLDoc, "update/passwort3");
    								_saPassworts[3] = GetInnerText(objXMLDoc, "update/passwort4");
    							}
								_sFehlermeldung = "";
								bSuccess = true;
							}
						}
						else
						{
							// Any status other than NoUpdate or UpdateAvailable is an error: the
							// update data is cleared and the service's error element becomes
							// _sFehlermeldung.
							_sUpdateVersion = "";
							for (int i = 0; i < DOWNLOADS; i++)
							{	
								_saDownloadURLs[i] = "";
								_saUsers[i] = "";
								_saPassworts[i] = "";
							}
							_sSignatur = "";
							_sFehlermeldung = GetInnerText(objXMLDoc, "error");
							WriteToLog("CheckUpdateEx", "Fehlermeldung: " + _sFehlermeldung, EventLogEntryType.Error);
						}
					}
				}

			}
			catch ( Exception e )
			{
				_sFehlermeldung = e.Message;
				WriteToLog("CheckUpdateEx: " + e.Source, _sFehlermeldung, EventLogEntryType.Error);
				bSuccess = false;
			}
			WriteToLog("CheckUpdateEx", "beendet. Resultat: " + bSuccess.ToString() + ", UpdateVersion: " + _sUpdateVersion, EventLogEntryType.Information);
			return(bSuccess);
		}

		/// <summary>
		/// Gets the setup file by trying mirrors 1 to 4 in order until one succeeds. If the stored
		/// DownloadVersion equals the update version and a file exists at the destination path, the
		/// earlier download is reused without contacting the mirror. Otherwise DownloadVersion is
		/// persisted as "0" before downloading and set to the update version only after a
		/// DownloadCompleted status, so an interrupted download never matches by version.
		/// </summary>
		private bool DownloadUpdate()
		{
			string sResult;
			int iDownload = 0;
			bool bSuccess = false;
			WriteToLog("DownloadUpdate", "gestarted. Updateart: " + _sUpdateart, EventLogEntryType.Information);
			try
			{
				// A stored download newer than the offered version is discarded; for example,
				// DownloadVersion "5.2" against UpdateVersion "5.1" resets it. The reset stays in
				// memory until the next parameter save.
				if (string.Compare(mobjAutoupdateLib.DownloadVersion, _sUpdateVersion)> 0)
				{
					WriteToLog("DownloadUpdate", "Download notwendig. DownloadVersion (" + mobjAutoupdateLib.DownloadVersion + ") ist grösser als UpdateVersion (" + _sUpdateVersion + ")", EventLogEntryType.Warning);
					mobjAutoupdateLib.DownloadVersion = "0";
				}
				while (iDownload < DOWNLOADS && !bSuccess)
				{
					_sDownloadURL = _saDownloadURLs[iDownload];
					_iActiveDownload = iDownload + 1;
					string sUser = _saUsers[iDownload];
					string sPasswort = _saPassworts[iDownload];
					// An empty slot is skipped, and DownloadVersion is reset, so no later slot can
					// reuse a file by version match.
					if (_sDownloadURL.Length == 0)
					{
						WriteToLog("DownloadUpdate", "Download nicht möglich. DownloadUrl" 
							+ _iActiveDownload.ToString() + " ist leer", EventLogEntryType.Warning);
						mobjAutoupdateLib.DownloadVersion = "0";
					}
					else
					{
						if ( string.Compare(mobjAutoupdateLib.DownloadVersion, _sUpdateVersion) == 0 )
						{
							// The library computes the destination path from this mirror's URL, so
							// reuse depends on the URL of the current slot.
							_sSetupFile = mobjAutoupdateLib.GetDestinationPath(_sDownloadURL);
							if (File.Exists(_sSetupFile))
							{
								WriteToLog("DownloadUpdate", "Kein Download notwendig. DownloadVersion (" + mobjAutoupdateLib.DownloadVersion + ") entspricht der UpdateVersion (" + _sUpdateVersion + ")", EventLogEntryType.Information);
								bSuccess = true;
							}
						}
						if (!bSuccess)
						{
							if (!SetDownloadVersion("0"))
							{
								_sFehlermeldung = "DownloadVersion konnte nicht zurückgesetzt werden.";
								WriteToLog("DownloadUpdate", _sFehlermeldung, EventLogEntryType.Error);
							}
							else
							{
								WriteToLog("DownloadUpdate", "DownloadURL" + _iActiveDownload.ToString() + ": " + _sDownloadURL, EventLogEntryType.Information);
								// The library returns an XML result. An empty string counts as no
								// result, and the loop moves on to the next mirror.
								sResult = mobjAutoupdateLib.DownloadUpdate(_sDownloadURL, sUser, sPasswort, _sSignatur);
								if (sResult.Length == 0)
								{
									_sFehlermeldung = "Keine XML-Datei erhalten.";
									WriteToLog("DownloadUpdate", _sFehlermeldung, EventLogEntryType.Error);
								}
								else
								{
									var objXMLDoc = new XmlDocument();
									objXMLDoc.LoadXml(sResult);
									objXMLDoc.Save(_sLocalInstallationsverzeichnis + @"\DownloadUpdateResult.xml");
									mobjAutoupdateLib.ArchiveFile(_sLocalInstallationsverzeichnis + @"\DownloadUpdateResult.xml");
									mobjAutoupdateLib.Status = GetInnerInt(objXMLDoc, "status");
									WriteToLog("DownloadUpdate", "Status: " + mobjAutoupdateLib.GetAutoupdateStatusDescription(mobjAutoupdateLib.Status),EventLogEntryType.Information);
									if (mobjAutoupdateLib.Status == (int)AutoupdateLib.eAutoupdateStatus.DownloadCompleted)
									{
										// The result's updatePath, not the computed destination
										// path, becomes the setup file.
										_sSetupFile = GetInnerText(objXMLDoc, "updatePath");
										_sFehlermeldung = "";
										if (!SetDownloadVersion(_sUpdateVersion))
										{
											_sFehlermeldung = "DownloadVersion konnte nicht gespeichert werden.";
											WriteToLog("DownloadUpdate", _sFehlermeldung, EventLogEntryType.Error);
										}
										else
										{
											bSuccess = true;
										}
									}
									else
									{
										_sSetupFile = "";
										_sFehlermeldung = GetInnerText(objXMLDoc, "error");
										_sFehlermeldung = _sFehlermeldung.Replace("\r", "\r\n");
										WriteToLog("DownloadUpdate", "Fehlermeldung: " + _sFehlermeldung, EventLogEntryType.Error);
									}
								}
							}
						}
					}
					// An exception anywhere in the loop jumps to the catch, so later mirrors are
					// not tried.
					iDownload++;
				}

			}
			catch ( Exception e )
			{
				_sFehlermeldung = e.Message;
				WriteToLog("DownloadUpdate: " + e.Source, _sFehlermeldung, EventLogEntryType.Error);
				bSuccess = false;
			}
			// On failure the active mirror is cleared and the specific error is replaced by a
			// summary, so the details remain only in the log.
			if (!bSuccess) 
			{
                _sDownloadURL = "";
                _iActiveDownload = 0;
				_sFehlermeldung = "kein Download mit den " + DOWNLOADS + " Url möglich";
				WriteToLog("DownloadUpdate", "Fehlermeldung: " + _sFehlermeldung, EventLogEntryType.Error);
			}
			WriteToLog("DownloadUpdate", "beendet. Resultat: " + bSuccess.ToString() + ", SetupFile: " + _sSetupFile, EventLogEntryType.Information);
			return(bSuccess);
		}

		/// <summary>
		/// Installs the downloaded setup under a persisted installation lock. It returns true only
		/// when the library reports InstallProgramm, meaning the program setup continues outside
		/// this run and keeps the lock; bSuccess is only logged. A lock younger than four hours
		/// blocks the install, and an older one is treated as stale and overridden.
		/// </summary>
		private bool InstallUpdate()
		{
			string sResult;
			bool bSuccess = false;
			bool bResumeProgrammInstallation = false;
			bool bInstallationAktivGesetzt = false;
			WriteToLog("InstallUpdate", "gestarted. Updateart: " + _sUpdateart, EventLogEntryType.Information);
			sResult = "";
			try 
			{
				if (!mobjAutoupdateLib.AutomatischeInstallation) 
				{
					_sFehlermeldung = "Keine automatische " + _sUpdateart + "-Installation!";
					WriteToLog("InstallUpdate", _sFehlermeldung, EventLogEntryType.Warning);
				}
				else
 				{
					bool bInstall = true;
					if (IsInstallationAktiv()) 
					{
						_sFehlermeldung = _sUpdateart + "-Installation ist aktiv seit " + mobjAutoupdateLib.InstallationAktivSeit.ToString() + "!";
						WriteToLog("InstallUpdate", _sFehlermeldung, EventLogEntryType.Warning);
						// Example: a lock set at 10:00 blocks installs until 14:00, and a run at
						// 14:01 installs anyway.
						if (mobjAutoupdateLib.InstallationAktivSeit.AddHours(4) > DateTime.Now) 
						{
							bInstall = false;
						}
						else
						{
							_sFehlermeldung = _sUpdateart + "-Installation ist mehr als 4 Stunden aktiv. Neue Installation wird durchgeführt.";
							WriteToLog("InstallUpdate", _sFehlermeldung, EventLogEntryType.Information);
						}
					}
					if (bInstall)
					{
						// The lock is written before the last-user check, so any run that reloads
						// parameters in IsInstallationAktiv from here on sees it as set.
						bInstallationAktivGesetzt = SetInstallationAktiv(true);
						if (!bInstallationAktivGesetzt)
						{
							_sFehlermeldung = "Installations-Sperre konnte nicht gesetzt werden.";
							WriteToLog("DownloadUpdate", _sFehlermeldung, EventLogEntryType.Error);
						}
						else if (!mobjAutoupdateLib.IsLastUser()) 
						{
							_sFehlermeldung = "Es gibt noch andere " + _sUpdateart + "-Benutzer!";
							WriteToLog("InstallUpdate", _sFehlermeldung, EventLogEntryType.Warning);
						}
						else
						{
							if (!SetInstallationAktivSeit())
							{
								_sFehlermeldung = "Installations-Zeit konnte nicht gesetzt werden.";
								WriteToLog("DownloadUpdate", _sFehlermeldung, EventLogEntryType.Error);
							}
							else
							{
								WriteToLog("InstallUpdate", "SetupFile: " + _sSetupFile 
									+ ", Version: " + _sVersion 
									+ ", UpdateVersion: " + _sUpdateVersion
									+ ", DownloadURL: " + _sDownloadURL
									+ ", ActiveDownload: " + _iActiveDownload.ToString()
									+ ", SozialleistungstraegerId: " + _iSozialleistungstraegerId.ToString(), EventLogEntryType.Information);
								// An empty result leaves the status unchanged and the installation
								// unfinished.
								sResult = mobjAutoupdateLib.InstallUpdate(_sSetupFile, _sVersion, _sUpdateVersion, _sDownloadURL, _iActiveDownload, _iSozialleistungstraegerId);
								var objXMLDoc = new XmlDocument();
								if (sResult.Length == 0)
								{
									WriteToLog("InstallUpdate", "Keine XML-Datei erhalten.", EventLogEntryType.Error);
								}
								else
								{
									objXMLDoc.LoadXml(sResult);
									mobjAutoupdateLib.Status = GetInnerInt(objXMLDoc, "status");
									WriteToLog("InstallUpdate", "Status: " + mobjAutoupdateLib.GetAutoupdateStatusDescription(mobjAutoupdateLib.Status),EventLogEntryType.Information);
									if (mobjAutoupdateLib.Status == (int)AutoupdateLib.eAutoupdateStatus.InstallProgramm)
									{
										// The whole result is kept in the common directory as
										// ResumeInstallation.xml. InitResume reads the setup file,
										// versions, download, id, language, local directory and
										// connection string from it. The lock stays set for the
										// resume run to release.
										objXMLDoc.Save(_sCommonAutoupdateDataDir + @"\ResumeInstallation.xml");
										bResumeProgrammInstallation = true;
										_bInstallationAbgeschlossen = false;
                                        WriteToLog("InstallUpdate", "ProgrammInstallation In Progress", EventLogEntryType.Information);
									}
									else
									{
										objXMLDoc.Save(_sLocalInstallationsverzeichnis + @"\InstallUpdateResult.xml");
										mobjAutoupdateLib.ArchiveFile(_sLocalInstallationsverzeichnis + @"\InstallUpdateResult.xml");
										if (mobjAutoupdateLib.Status == (int)AutoupdateLib.eAutoupdateStatus.Completed)
										{
											// On Completed the setup is archived, the installed
											// version recorded and DownloadVersion reset, so the
											// next download check does not match the old version.
											mobjAutoupdateLib.ArchiveFile(_sSetupFile);
											mobjAutoupdateLib.InstallVersion = _sUpdateVersion;
											mobjAutoupdateLib.DownloadVersion = "0";
											_bInstallationAbgeschlossen = true;
											mobjAutoupdateLib.LetzterUpdate = DateTime.Now;
											_sFehlermeldung = "";
										}
										else 
										{
											_bInstallationAbgeschlossen = false;
											_sFehlermeldung = GetInnerText(objXMLDoc, "error");
											_sFehlermeldung = _sFehlermeldung.Replace("\r", "\r\n");
											WriteToLog("InstallUpdate", "Fehlermeldung: " + _sFehlermeldung, EventLogEntryType.Error);
										}
									}
								}
							}
						}						
						// Reached on every path inside bInstall, including when setting the lock
						// failed or another user was found. The lock is therefore written back as
						// released unless the setup has taken over.
						if (!bResumeProgrammInstallation)
						{
							if (!SetInstallationAktiv(false))
							{
								_sFehlermeldung += "Installations-Sperre konnte nicht enfernt werden.";
								WriteToLog("InstallUpdate", _sFehlermeldung, EventLogEntryType.Error);
							}
							else
							{
								bSuccess = true;
							}
						}
						else
						{
							bSuccess = true;
						}
					}
				}
			}
			catch (Exception e) 
			{
				_sFehlermeldung = e.Message;
				WriteToLog("InstallUpdate: " + e.Source, _sFehlermeldung, EventLogEntryType.Error);
				// A lock that this run set is released here too, unless the setup already has it.
				if (bInstallationAktivGesetzt && !bResumeProgrammInstallation)
				{
					SetInstallationAktiv(false);
				}
				// Resetting the flag makes the method return false after an exception.
				bResumeProgrammInstallation = false;
			}
			WriteToLog("InstallUpdate", "beendet. Resultat: " + bSuccess.ToString() + ", InstallVersion: " + mobjAutoupdateLib.InstallVersion, EventLogEntryType.Information);
			return(bResumeProgrammInstallation);
		}

		/// <summary>
		/// Prepares a resume run from the state that InstallUpdate saved. Unlike InitApplication,
		/// it takes the local directory, SozialleistungstraegerId, program version and language
		/// from ResumeInstallation.xml instead of the registry, and sets the library's SQL
		/// connection string from the file. The common directory is checked first because the file
		/// lives there. Each failure is logged and returns false at once.
		/// </summary>
		public bool InitResume()
		{
			bool bSuccess = false;
			_sBemerkung = "";
			_sFehlermeldung = "";
			_sVersion = "";
			_sUpdateVersion = "";
			_sDownloadURL = "";
			_iActiveDownload = 0;
			try 
			{
                mobjAutoupdateLib = new AutoupdateLib();
				mobjAutoupdateLib.ResumeInstallation = _bResumeInstallation;
				bSuccess = mobjAutoupdateLib.InitApplication(_sApplication);	
				if (!bSuccess)
				{
				    WriteToLog("InitResume", mobjAutoupdateLib.LastError, EventLogEntryType.Error);
					return bSuccess;
				}

				_sCommonAutoupdateDataDir = mobjAutoupdateLib.CommonInstallationsverzeichnis;
				bSuccess = CheckFolder(_sCommonAutoupdateDataDir);
				if ( !bSuccess )
				{
					WriteToLog("InitResume", "Gemeinsames Installationsverzeichnis '" + _sCommonAutoupdateDataDir + "' nicht vorhanden", EventLogEntryType.Error);
					return bSuccess;
				}

				bSuccess = InitIdentifikation();
				if (!bSuccess)
				{
					WriteToLog("InitResume", _sLastError, EventLogEntryType.Error);
					return bSuccess;
				}
				var objXMLDoc = new XmlDocument();
				string sResumeInstallationFile = _sCommonAutoupdateDataDir + @"\ResumeInstallation.xml";
				// Reset so that a missing resume file returns false even though the checks above
				// succeeded.
				bSuccess = false;	
				if (!File.Exists(sResumeInstallationFile))
				{
					WriteToLog("InitResume", "Resume-Datei '" + sResumeInstallationFile + "' nicht vorhanden", EventLogEntryType.Error);
					return bSuccess;
				}
				objXMLDoc.Load(sResumeInstallationFile);
				_sSetupFile = GetInnerText(objXMLDoc, "setupFile");
				_sResumeUpdateVersion = GetInnerText(objXMLDoc, "updateVersion");
				_sResumeDownloadURL = GetInnerText(objXMLDoc, "downloadURL");
				// Missing numeric elements read as 0.
				_iResumeActiveDownload = GetInnerInt(objXMLDoc, "activeDownload");
				_iSozialleistungstraegerId = GetInnerInt(objXMLDoc, "sozialleistungstraegerId");
                // The saved version becomes the program version, which InitUpdateart uses as
                // _sVersion for a Programm update.
                _sProgrammVersion = GetInnerText(objXMLDoc, "version");
				mobjAutoupdateLib.Language = GetInnerInt(objXMLDoc, "language");
				_sLocalInstallationsverzeichnis = GetInnerText(objXMLDoc, "localAutoupdateDataDir");

				bSuccess = CheckFolder(_sLocalInstallationsverzeichnis);
				if ( !bSuccess )
				{
					WriteToLog("InitResume", "Lokales Installationsverzeichnis '" + _sLocalInstallationsverzeichnis + "' nicht vorhanden", EventLogEntryType.Error);
					return bSuccess;
				}
				// The library also gets the directory from the file, so both sides use the
				// directory of the interrupted run.
				mobjAutoupdateLib.LocalInstallationsverzeichnis = _sLocalInstallationsverzeichnis;

				string sConnectionString = GetInnerText(objXMLDoc, "connectionString");
				bSuccess = mobjAutoupdateLib.InitSqlConnectionString(sConnectionString);
				if (!bSuccess) 
				{
					WriteToLog("InitResume", "connectionString konnt nicht initialisiert werden", EventLogEntryType.Error);
					return(bSuccess);
				}
			}
			catch (Exception e)
			{
				WriteToLog("InitResume: " + e.Source, e.Message, EventLogEntryType.Error);
				bSuccess = false;
			}
			return bSuccess;
		}

		/// <summary>
		/// Finishes a program installation handed off by InstallUpdate. InitUpdateart reloads the
		/// stored parameters, ResumeInstallation evaluates the setup's result and releases the
		/// lock, and parameters are saved only if that worked. The web service is set up only here,
		/// after installing, and feedback is sent only if the service is reachable. The saved proxy
		/// file is archived at the end whatever the outcome.
		/// </summary>
		public void DoResumeInstallation(AutoupdateLib.eUpdateart pUpdateart)
		{
			WriteToLog("DoResumeInstallation", "gestartet. Updateart: " + pUpdateart.ToString(), EventLogEntryType.Information);
			if (InitUpdateart(pUpdateart))
			{
				if (ResumeInstallation())
				{
					SetAutoupdateParameter();
				}
				if (InitWebService())
				{
					SendFeedback(_sApplication + " " + _sUpdateart + "-Autoupdate");
				}
			}
			mobjAutoupdateLib.ArchiveFile(_sLocalInstallationsverzeichnis + @"\proxySettings.xml");
			WriteToLog("DoResumeInstallation", "beendet", EventLogEntryType.Information);
		}

		/// <summary>
		/// Copies the resume values back after InitUpdateart cleared them, then reads the result
		/// from ResumeInstallationResult.xml in the common directory. Completed archives the setup,
		/// deletes parameter.txt from the local directory and records the new version; any other
		/// status takes the error element as the message. Both resume files are archived and the
		/// lock released either way. True means only that the lock was released, not that the
		/// installation succeeded.
		/// </summary>
		private bool ResumeInstallation()
		{
			bool bSuccess = false;
			_sBemerkung = "";
			_sFehlermeldung = "";
			WriteToLog("ResumeInstallation", "gestartet.", EventLogEntryType.Information);
			try
			{
				_sUpdateVersion = _sResumeUpdateVersion;
				_sDownloadURL = _sResumeDownloadURL;
				_iActiveDownload = _iResumeActiveDownload;
				var objXMLDoc = new XmlDocument();
				// The result file must exist; if it is missing, Load throws, and the catch releases
				// the installation lock and returns false.
				objXMLDoc.Load(_sCommonAutoupdateDataDir + @"\ResumeInstallationResult.xml");
				mobjAutoupdateLib.Status = GetInnerInt(objXMLDoc, "status");
				WriteToLog("ResumeInstallation", "Status: " + mobjAutoupdateLib.GetAutoupdateStatusDescription(mobjAutoupdateLib.Status),EventLogEntryType.Information);
				if (mobjAutoupdateLib.Status == (int)AutoupdateLib.eAutoupdateStatus.Completed)
				{	
					mobjAutoupdateLib.ArchiveFile(_sSetupFile);
					File.Delete(_sLocalInstallationsverzeichnis + @"\parameter.txt");
					mobjAutoupdateLib.InstallVersion = _sUpdateVersion;
					mobjAutoupdateLib.DownloadVersion = "0";
					mobjAutoupdateLib.LetzterUpdate = DateTime.Now;
					_bInstallationAbgeschlossen = true;
					_sFehlermeldung = "";
				}
				else
				{
					_bInstallationAbgeschlossen = false;
					_sFehlermeldung = GetInnerText(objXMLDoc, "error");
					_sFehlermeldung = _sFehlermeldung.Replace("\r", "\r\n");
					WriteToLog("ResumeInstallation", "Fehlermeldung: " + _sFehlermeldung, EventLogEntryType.Error);
				}
				mobjAutoupdateLib.ArchiveFile(_sCommonAutoupdateDataDir + @"\ResumeInstallation.xml");
				mobjAutoupdateLib.ArchiveFile(_sCommonAutoupdateDataDir + @"\ResumeInstallationResult.xml");
				if (!SetInstallationAktiv(false))
				{
					_sFehlermeldung += "Installations-Sperre konnte nicht enfernt werden.";
					WriteToLog("ResumeInstallation", _sFehlermeldung, EventLogEntryType.Error);
				}
				else
				{
					bSuccess = true;
				}
			}
			catch (Exception e) 
			{
				_sFehlermeldung = e.Message;
				WriteToLog("ResumeInstallation: " + e.Source, _sFehlermeldung, EventLogEntryType.Error);
				SetInstallationAktiv(false);
				bSuccess = false;
			}
			WriteToLog("ResumeInstallation", "beendet. Resultat: " + bSuccess.ToString() + ", InstallVersion: " + mobjAutoupdateLib.InstallVersion, EventLogEntryType.Information);
			return(bSuccess);
		}

		/// <summary>
		/// Reports the outcome to the service: the current version, status, error and remark, the
		/// finished flag, and the mirror as "&lt;index&gt; &lt;url&gt;". The given remark replaces
		/// _sBemerkung. On a reply the result is saved and archived, and a log entry is inserted
		/// with the effective URL; a missing or unparsable success element counts as false. After
		/// an exception only the log records it, and no log entry is inserted.
		/// </summary>
		private void SendFeedback(string sBemerkung)
		{
			string sResult;
			bool bSuccess = false;
			WriteToLog("SendFeedback", "gestarted. Updateart: " + _sUpdateart, EventLogEntryType.Information);
			_sBemerkung = sBemerkung;
			try 
			{	
				WriteToLog("SendFeedback", "InstallationAbgeschlossen: " + _bInstallationAbgeschlossen.ToString()
					+ ", Version: " + _sVersion + ", Status: " + mobjAutoupdateLib.Status.ToString()
					+ ", Fehlermeldung: " + _sFehlermeldung + ", Bemerkung: "+ _sBemerkung, 
					EventLogEntryType.Information);
				AutoupdateWebService.AutoupdateWebService objAutoupdateWebService = GetAutoupdateWebService();
				sResult = objAutoupdateWebService.SendFeedback(_sIdentifikation, _bInstallationAbgeschlossen,
					(int)mobjAutoupdateLib.Application, (int)mobjAutoupdateLib.Updateart, _sVersion,
					mobjAutoupdateLib.Status, _sFehlermeldung, _sBemerkung, DateTime.Now, 
					_iActiveDownload.ToString() + " " + _sDownloadURL,
					_iSozialleistungstraegerId);

				if (sResult.Length == 0)
				{
					WriteToLog("SendFeedback", "Keine XML-Datei erhalten.", EventLogEntryType.Error);
				}
				else
				{
					sResult = XmlHelper.XmlDecode(sResult);
					var objXMLDoc = new XmlDocument();
					objXMLDoc.LoadXml(sResult);
					objXMLDoc.Save(_sLocalInstallationsverzeichnis + @"\SendFeedbackResult.xml");
					mobjAutoupdateLib.ArchiveFile(_sLocalInstallationsverzeichnis + @"\SendFeedbackResult.xml");
					bSuccess = GetInnerBool(objXMLDoc, "success");
					string sXmlWebServiceUrl = GetAutoupdateWebServiceUrl(objAutoupdateWebService);
					InsertAutoupdateLogEntry(sXmlWebServiceUrl, mobjAutoupdateLib.Status, bSuccess);
					if (!bSuccess)
					{
						_sFehlermeldung = GetInnerText(objXMLDoc, "error");
						_sFehlermeldung = _sFehlermeldung.Replace("\r", "\r\n");
						WriteToLog("SendFeedback", "Fehlermeldung: " + _sFehlermeldung, EventLogEntryType.Error);
					}
					else
					{
						_sFehlermeldung = "";
					}
				}
			}
			catch (Exception e) 
			{
				WriteToLog("SendFeedback: " + e.Source, e.Message, EventLogEntryType.Error);
			}
			WriteToLog("SendFeedback", "beendet. Erfolg: " + bSuccess.ToString(), EventLogEntryType.Information);
		}

		public bool InsertAutoupdateLogEntry(string pstrWebServiceUrl, int piStatus, bool pbSuccess)
		{
			return mobjAutoupdateLib.InsertAutoupdateLogEntry(_iSozialleistungstraegerId, _sIdentifikation, pstrWebServiceUrl,
				_iActiveDownload.ToString() + " " + _sDownloadURL, _sVersion, _sUpdateVersion, piStatus, _sFehlermeldung, _bInstallationAbgeschlossen, pbSuccess);
		}

		/// <summary>
		/// The path is an XPath relative to the root element, so "update/signatur" selects
		/// root/update/signatur. The first match wins, and a missing node gives an empty string.
		/// </summary>
		private string GetInnerText(XmlDocument objXMLDoc, string pstrElement)
		{
			XmlNode objNode = objXMLDoc.DocumentElement.SelectSingleNode(pstrElement);
			if (objNode != null)
				return objNode.InnerText;
			return "";
		}

		/// <summary>
		/// Returns 0 when the element is missing or not an integer, because TryParse leaves its
		/// output at 0 on failure.
		/// </summary>
		private int GetInnerInt(XmlDocument objXMLDoc, string pstrElement)
		{
			int iValue;
			int.TryParse(GetInnerText(objXMLDoc, pstrElement), out iValue);
			return iValue;
		}

		/// <summary>
		/// Returns DateTime.MinValue when the element is missing or not a date.
		/// </summary>
		private DateTime GetInnerDateTime(XmlDocument objXMLDoc, string pstrElement)
		{
			DateTime objValue;
			DateTime.TryParse(GetInnerText(objXMLDoc, pstrElement), out objValue);
			return objValue;
		}

		/// <summary>
		/// Accepts "true" or "false" in any letter case; anything else gives false.
		/// </summary>
		private bool GetInnerBool(XmlDocument objXMLDoc, string pstrElement)
		{
			bool bValue;
			bool.TryParse(GetInnerText(objXMLDoc, pstrElement), out bValue);
			return bValue;
		}

		/// <summary>
		/// An empty string decodes to empty, and invalid Base64 throws FormatException to the
		/// caller.
		/// </summary>
		private string Base64DecodeData(string sData)
		{
			byte[] byteArrayData = Convert.FromBase64String(sData);
			return Encoding.ASCII.GetString(byteArrayData);
		}

		/// <summary>
		/// Writes an empty line to the log file before the first entry of a run, but only when the
		/// library has a log path.
		/// </summary>
		private void StartLog(string sTitle, string sMessage, EventLogEntryType logEntryType)
		{
			if (mobjAutoupdateLib.LogPath != null)
			{
				var swLog = new StreamWriter(mobjAutoupdateLib.LogPath, true);
				swLog.WriteLine();
				swLog.Close();
			}
			WriteToLog(sTitle, sMessage, logEntryType);
		}

		/// <summary>
		/// Appends one timestamped line per call, opening and closing the file each time. If the
		/// file can't be written, for example because the library object or its log path is not yet
		/// set, the entry goes to the Windows Application event log instead. That entry uses the
		/// source "&lt;application&gt; Autoupdate" and event id 100.
		/// </summary>
		private void WriteToLog(string sTitle, string sMessage, EventLogEntryType logEntryType)
		{
            try
            {
                var swLog = new StreamWriter(mobjAutoupdateLib.LogPath, true);
                swLog.WriteLine(DateTime.Now + " -" + logEntryType + "- " + sTitle
                                + ": " + sMessage);
                swLog.Close();
            }
            catch (Exception)
            {
                var objEventLog = new EventLog("Application") { Source = _sApplication + " Autoupdate" };
                objEventLog.WriteEntry("AutoupdateConsole - " + sTitle + ": " + sMessage, logEntryType, 100);
            }
		}

		/// <summary>
		/// Wraps the library's parameter read; a false result and an exception both give false, and
		/// both are logged.
		/// </summary>
		private bool GetAutoupdateParameter()
		{
			bool bSuccess = false;
			try
			{
				if (mobjAutoupdateLib.GetAutoupdateParameter())
				{
					bSuccess = true;
				}
				else
				{
					WriteToLog("GetAutoupdateParameter", "AutoupdateParameter konnten nicht gelesen werden", EventLogEntryType.Error);
				}
			}
			catch (Exception e) 
			{
				WriteToLog("GetAutoupdateParameter: " + e.Source, e.Message, EventLogEntryType.Error);
				bSuccess = false;
			}
			return bSuccess;
		}

		/// <summary>
		/// Wraps the library's parameter save and logs the library's LastError on failure. Each Set
		/// helper below changes one library property and then calls this.
		/// </summary>
		private bool SetAutoupdateParameter()
		{
			bool bSuccess = false;
			try
			{
				if (mobjAutoupdateLib.SetAutoupdateParameter())
				{
					bSuccess = true;
				}
				else
				{
                    WriteToLog("SetAutoupdateParameter", string.Format("AutoupdateParameter konnten nicht gespeichert werden\n{0}",
                                                                       mobjAutoupdateLib.LastError), EventLogEntryType.Error);
				}
			}
			catch (Exception e) 
			{
				WriteToLog("SetAutoupdateParameter: " + e.Source, e.Message, EventLogEntryType.Error);
				bSuccess = false;
			}
			return bSuccess;
		}

		private bool SetDownloadVersion(string sDownloadVersion)
		{
			mobjAutoupdateLib.DownloadVersion = sDownloadVersion;
			return(SetAutoupdateParameter());
		}

		/// <summary>
		/// Reloads the parameters first, so a lock written by another run is seen. If the reload
		/// fails, the value already in memory is returned.
		/// </summary>
		private bool IsInstallationAktiv()
		{
			GetAutoupdateParameter();
			return mobjAutoupdateLib.InstallationAktiv;
		}

		private bool SetInstallationAktiv(bool bInstallationAktiv)
		{
			mobjAutoupdateLib.InstallationAktiv = bInstallationAktiv;
			return(SetAutoupdateParameter());
		}

		private bool SetInstallationAktivSeit()
		{
			mobjAutoupdateLib.InstallationAktivSeit = DateTime.Now;
			return(SetAutoupdateParameter());
		}

		private bool SetLetzterAutoupdate()
		{
			mobjAutoupdateLib.LetzterAutoupdate = DateTime.Now;
			return(SetAutoupdateParameter());
		}

		/// <summary>
		/// Returns whether the folder exists, creating it if needed. Missing parents are handled
		/// first by recursion on the part before the last backslash; for example, C:\a\b checks
		/// C:\a. An empty string returns false. A path without a backslash makes Substring throw,
		/// which is logged and returns false.
		/// </summary>
		private bool CheckFolder(string sFolder)
		{
			var bSuccess = false;
			if (sFolder.Length > 0)
			{
				bSuccess =  Directory.Exists(sFolder);
				if (!bSuccess)
				{
					try
					{
						string sParent = sFolder.Substring(0, sFolder.LastIndexOf('\\'));
						CheckFolder(sParent);
						Directory.CreateDirectory(sFolder);
						bSuccess = true;
					}
					catch (Exception e)
					{
						WriteToLog(e.Source, e.Message, EventLogEntryType.Error);
						bSuccess = false;
					}
				}
			}
			return bSuccess;
		}
	}
}
