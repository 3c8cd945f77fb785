/*
 * Checks a file's length against a byte limit. When the limit is exceeded, it hands a formatted
 * message to a caller-supplied callback, and the callback's answer becomes the result.
 */
using System;
using System.IO;
using NAPS2.Lang.Resources;

namespace NAPS2.TalderexInterface
{
	public static class TalderexFileSizeChekcer
	{
		public static bool IsTooBig(string talderexFileName, long maxFileSizeInBytes, Func<string, bool> errorFunc)
		{
			var isTooBig = false;
			var info = new FileInfo(talderexFileName);
			if (info.Length > maxFileSizeInBytes)
			{
				// Sizes under 1024 print as bytes, and larger ones as whole kilobytes by integer
				// division. For example, 2500 bytes prints as "2 kB".
				var actualSizeString = (info.Length < 1024 ? info.Length + " Byte" : (info.Length / 1024) + " kB");
				var maxSizeString = (maxFileSizeInBytes < 1024 ? maxFileSizeInBytes + " Byte" : (maxFileSizeInBytes / 1024) + " kB");
				// A file that is too big yields true only if errorFunc returns true, so the
				// callback decides the outcome.
				isTooBig = errorFunc(string.Format(TalderexResources.DateiZuGross, actualSizeString, maxSizeString));
			}

			return isTooBig;
		}
	}
}
