/*
 * URL encoding for the query strings the interface sends to its web services.
 */
namespace mChat.Net
{
	public class HttpUtility
	{
		public static string UrlEncode(string str)
		{
			return System.Web.HttpUtility.UrlEncode(str);
		}
	}
}
