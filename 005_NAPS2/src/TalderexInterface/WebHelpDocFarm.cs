/*
 * Opens the DocFarm web help at a fixed context id, using a cached ping check. Unlike the
 * AkuWinOffice variant, it does nothing when web help is unavailable.
 */
using System.Windows.Forms;

namespace NAPS2.TalderexInterface
{
	public static class WebHelpDocFarm
	{
		private static bool? _webHelpIsAvailable;

		public static void Show(Control parent, string culture)
		{
			if (WebHelpIsAvailable)
			{
				WebHelpBase.ShowWebHilfe("http://webhelp-a.example/", culture, 109);
			}
		}

		private static bool WebHelpIsAvailable
		{
			get
			{
				if (!_webHelpIsAvailable.HasValue)
				{
					_webHelpIsAvailable = WebHelpBase.CheckWebHelp();
				}
				return _webHelpIsAvailable.Value;
			}
		}
	}
}
