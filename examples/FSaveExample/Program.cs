using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NAPS2.Scan;
using NAPS2.WinForms;

namespace FSaveExample
{
	// Usage: FSaveExample.exe [SaveScan|ScanOnly] [imageCount] [quality]
	internal static class Program
	{
		/// <summary>
		/// WinForms dialogs need a single-threaded apartment.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			// The mode name is matched case-insensitively, and an unknown name throws
			// ArgumentException.
			TalderexScannerContext.ScannerMode = args.Length > 0
				? (TalderexScannerMode)Enum.Parse(typeof(TalderexScannerMode), args[0], true)
				: TalderexScannerMode.SaveScan;
			// Defaults are one image and quality 80. A non-numeric argument throws
			// FormatException.
			var imageCount = args.Length > 1 ? int.Parse(args[1]) : 1;
			var quality = args.Length > 2 ? int.Parse(args[2]) : 80;
			Application.EnableVisualStyles();
			using (var dialog = new FSave(imageCount, new List<string> { "Rechnung", "Lieferschein", "Angebot" }, quality))
			{
				var result = dialog.ShowDialog();
				Console.WriteLine("Result: " + result);
				Console.WriteLine("DocumentName: " + dialog.DocumentName);
				Console.WriteLine("Format: " + dialog.Format);
				Console.WriteLine("Quality: " + dialog.Quality);
			}
		}
	}
}
