/*
 * Shared helpers for the web help. One pings a fixed host to test whether web help can be reached,
 * and the other opens a localized help page in the default handler.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace NAPS2.TalderexInterface
{
	public static class WebHelpBase
	{
		public static bool CheckWebHelp()
		{
			var p = new Ping();
			try
			{
				// Any exception from the ping, for example when the host cannot be resolved, is
				// treated as "not available".
				var reply = p.Send("webhelp-a.example");

				if (reply == null)
					return false;

				return (reply.Status == IPStatus.Success);
			}
			catch (Exception)
			{
				return false;
			}
			finally
			{
				p.Dispose();
			}
		}

		public static void ShowWebHilfe (string url, string culture, int contextId)
		{
			var cult = culture == "en" ? "EN" : "DE";
			Process.Start(String.Format("{0}{1}/index.html?contextid={2}", url, cult, contextId));
		}
	}
}
