using System;
using NAPS2.Lang.Resources;

namespace NAPS2
{
	public static class EnumExtensions
	{
		/// <summary>
		/// The value's localized description: the TalderexResources string named like the value, else its name.
		/// </summary>
		public static string Description(this Enum value)
		{
			return TalderexResources.ResourceManager.GetString(value.ToString(), TalderexResources.Culture) ?? value.ToString();
		}
	}
}
