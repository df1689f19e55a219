/*
 * A SOAP client built on SoapHttpClientProtocol. Each method sends its arguments as the wrapped
 * request elements of its action and returns the single string result. The constructor takes the
 * endpoint from App.config, and the caller may overwrite Url afterwards.
 */
using System;
using System.Configuration;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace AutoupdateClient.AutoupdateWebService
{
	/// <summary>
	/// Client proxy of the ASMX update service (SOAP 1.1, document/literal). Its replies are XML
	/// strings, escaped once more; XmlHelper.XmlDecode undoes that.
	/// </summary>
	[WebServiceBinding(Name = "AutoupdateWebServiceSoap", Namespace = "http://tempuri.org/")]
	public class AutoupdateWebService : SoapHttpClientProtocol
	{
		public AutoupdateWebService()
		{
			// Null when appSettings has no AutoupdateWebServiceUrl key.
			Url = ConfigurationManager.AppSettings["AutoupdateWebServiceUrl"];
		}

		[SoapDocumentMethod("http://tempuri.org/CheckUpdateEx", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string CheckUpdateEx(string identifikation, int application, int updateart, string version, string ffsVersion, string bemerkung, DateTime datum)
		{
			// The array must follow the method's parameter order, because Invoke maps each
			// position to a parameter whose name becomes the request element. Element 0 of the
			// returned array is the result.
			return (string)Invoke("CheckUpdateEx", new object[] { identifikation, application, updateart, version, ffsVersion, bemerkung, datum })[0];
		}

		[SoapDocumentMethod("http://tempuri.org/SendFeedback", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public string SendFeedback(string identifikation, bool installationAbgeschlossen, int application, int updateart, string version, int status, string fehlermeldung, string bemerkung, DateTime datum, string downloadURL, int sozialleistungstraegerId)
		{
			// Renaming a parameter of this method changes the element name sent on the wire.
			return (string)Invoke("SendFeedback", new object[] { identifikation, installationAbgeschlossen, application, updateart, version, status, fehlermeldung, bemerkung, datum, downloadURL, sozialleistungstraegerId })[0];
		}
	}
}
