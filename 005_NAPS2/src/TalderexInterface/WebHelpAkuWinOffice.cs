/*
 * Opens the AkuWinOffice help. It uses web help at a fixed context id when a ping succeeds, and
 * otherwise falls back to a local CHM file found next to the application's parent directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace NAPS2.TalderexInterface
{
	public static class WebHelpAkuWinOffice
	{
		/// <summary>
		/// Caches the ping result for the life of the process, so availability is checked at most
		/// once.
		/// </summary>
		private static bool? _webHelpIsAvailable;

		public static void Show(Control parent, string culture)
		{
			if (WebHelpIsAvailable)
			{
				WebHelpBase.ShowWebHilfe("http://webhelp-b.example/", culture, 194);
			}
			else
			{
				ShowHilfe(parent, culture);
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

		private static void ShowHilfe(Control parent, string culture)
		{
			var helpFileNames = new List<string>
				{
					"AkuWinOffice.chm",
					"AkuWin_Office_NG.chm",
				};

			var location = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			if (location == null)
			{
				return;
			}

			var parentDir = Directory.GetParent(location).FullName;
			// Only "en" selects the English folder, and every other culture falls back to "de".
			var helpFilePath = culture == "en" ? Path.Combine(parentDir, "en") : Path.Combine(parentDir, "de");
			// Tries the two file names in list order, so the first one that exists wins.
			var helpFileName = helpFileNames.FirstOrDefault(name => File.Exists(Path.Combine(helpFilePath, name)));
			
			// If neither file exists, helpFileName is null, so the exception carries no file name.
			if (string.IsNullOrEmpty(helpFileName))
			{
				//The system cannot find the file specified
				throw new FileNotFoundException(helpFileName);
			}

			Help.ShowHelp(parent, Path.Combine(helpFilePath, helpFileName), HelpNavigator.TopicId, "194");
		}
	}
}
