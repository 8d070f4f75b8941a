/*
 * Fixed URI scheme and path segment that FormUri builds endpoint addresses from.
 */
namespace WcfLib
{
	public static class Constants
	{
		public const string BINDING = "net.tcp";
		public const string SOLROVIA_TAG = "SOLROVIA";
	}
}
