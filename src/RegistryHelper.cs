using System;
using Microsoft.Win32;

namespace AutoupdateClient
{
	internal static class RegistryHelper
	{
		/// <summary>
		/// -1 when the value is missing.
		/// </summary>
		public static int GetSozialleistungstraegerId(AutoupdateLib.eApplication pApplication)
		{
			object objValue = Registry.GetValue(@"HKEY_CURRENT_USER\Software\" + pApplication + @"\Allgemein", "SozialleistungstraegerId", null);
			return objValue == null ? -1 : Convert.ToInt32(objValue);
		}

		/// <summary>
		/// null when the value is missing; the proxy then keeps the URL of App.config.
		/// </summary>
		public static string GetWebServiceUrl(AutoupdateLib.eApplication pApplication)
		{
			return Registry.GetValue(@"HKEY_LOCAL_MACHINE\Software\" + pApplication, "AutoupdateWebServiceUrl", null) as string;
		}
	}
}
