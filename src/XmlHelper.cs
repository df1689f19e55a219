namespace AutoupdateClient
{
	internal static class XmlHelper
	{
		/// <summary>
		/// Undoes one level of XML escaping; "&amp;" goes last, so "&amp;lt;" becomes "&lt;".
		/// </summary>
		public static string XmlDecode(string pstrText)
		{
			return pstrText.Replace("&lt;", "<").Replace("&gt;", ">").Replace("&quot;", "\"")
				.Replace("&apos;", "'").Replace("&amp;", "&");
		}
	}
}
