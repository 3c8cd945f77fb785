namespace NAPS2.Scan
{
	public enum TalderexScannerMode
	{
		SaveScan,
		ScanOnly
	}

	/// <summary>
	/// The mode the scanner was started in; the caller sets it before showing the save dialog.
	/// </summary>
	public static class TalderexScannerContext
	{
		public static TalderexScannerMode ScannerMode { get; set; }
	}
}
