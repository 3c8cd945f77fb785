namespace NAPS2.TalderexInterface
{
	public enum ExternAppKey
	{
		/// <summary>
		/// None is the zero value, so an unset key reads as None.
		/// </summary>
		None,
		AkuWinOffice,
		DocFarm
	}
}
