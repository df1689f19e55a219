using System.Net;

namespace AutoupdateClient
{
	internal static class Computer
	{
		public enum COMPUTER_NAME_FORMAT
		{
			ComputerNamePhysicalDnsFullyQualified = 7
		}

		/// <summary>
		/// The name is resolved through DNS, so it is the fully qualified one where the resolver
		/// knows the domain.
		/// </summary>
		public static string GetComputerName(COMPUTER_NAME_FORMAT pFormat)
		{
			return Dns.GetHostEntry(Dns.GetHostName()).HostName;
		}
	}
}
