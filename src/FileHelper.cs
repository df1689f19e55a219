/*
 * Writes a string to a file, creating or replacing it.
 */
using System.IO;

namespace AutoupdateClient
{
	internal static class FileHelper
	{
		public static void WriteFile(string pstrPath, string pstrContent)
		{
			File.WriteAllText(pstrPath, pstrContent);
		}
	}
}
