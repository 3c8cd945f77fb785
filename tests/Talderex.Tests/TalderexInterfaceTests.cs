/*
 * Tests helpers from the Talderex interface. Quality presets map to percentages, Switch runs the
 * action that matches an app key, and the file-size check asks a callback only above a limit. The
 * help windows are tested where no web help is present. Undefined enum values throw
 * ArgumentOutOfRangeException.
 */
using System;
using System.IO;
using System.Windows.Forms;
using NAPS2;
using NAPS2.TalderexInterface;
using Xunit;

namespace Talderex.Tests
{
	public class TalderexInterfaceTests
	{
		[Fact]
		public void QualityPresetsMapToPercent()
		{
			Assert.Equal(100, QualityTypController.GetQualityOfEnum(QualityTyp.QualityStepOne));
			Assert.Equal(80, QualityTypController.GetQualityOfEnum(QualityTyp.QualityStepTwo));
			Assert.Equal(70, QualityTypController.GetQualityOfEnum(QualityTyp.QualityStepThree));
			Assert.Equal(50, QualityTypController.GetQualityOfEnum(QualityTyp.QualityStepFour));
			// Only the four defined presets map (100, 80, 70, 50); 9 throws.
			Assert.Throws<ArgumentOutOfRangeException>(() => QualityTypController.GetQualityOfEnum((QualityTyp)9));
			Assert.Equal("Archiv", QualityTyp.QualityStepOne.Description());
		}

		[Fact]
		public void SwitchRunsTheActionOfTheKey()
		{
			var ran = "";
			// The actions are in the order None, AkuWinOffice, DocFarm. DocFarm adds "d" and None
			// adds "n", so the result is "dn"; AkuWinOffice picks the second function and returns
			// 2.
			ExternAppKey.DocFarm.Switch(() => ran += "n", () => ran += "a", () => ran += "d");
			ExternAppKey.None.Switch(() => ran += "n", () => ran += "a", () => ran += "d");
			Assert.Equal("dn", ran);
			Assert.Equal(2, ExternAppKey.AkuWinOffice.Switch(() => 1, () => 2, () => 3));
			Assert.Throws<ArgumentOutOfRangeException>(() => ((ExternAppKey)5).Switch(() => { }, () => { }, () => { }));
			Assert.Throws<ArgumentOutOfRangeException>(() => ((ExternAppKey)5).Switch(() => 1, () => 2, () => 3));
		}

		/// <summary>
		/// A size equal to the limit passes. Sizes under 1 kB are shown in bytes, and larger ones
		/// in whole kB with no rounding up: 3000 bytes is 2.93 kB, shown as 2, and 2048 is shown as
		/// 2.
		/// </summary>
		[Theory]
		[InlineData(499, 500, false, null)]
		[InlineData(500, 500, false, null)]
		[InlineData(600, 500, true, "Aktuelle Dateigröße: 600 Byte. Zurzeit max. zulässige Dateigröße: 500 Byte.")]
		[InlineData(3000, 2048, true, "Aktuelle Dateigröße: 2 kB. Zurzeit max. zulässige Dateigröße: 2 kB.")]
		public void IsTooBigAsksOnlyAboveTheLimit(int length, long limit, bool asked, string message)
		{
			var file = Path.GetTempFileName();
			try
			{
				File.WriteAllBytes(file, new byte[length]);
				string seen = null;
				// The result is true only if the file is over the limit and the callback answers
				// true. With a callback that says false, the result is false even above the limit.
				Assert.Equal(asked, TalderexFileSizeChekcer.IsTooBig(file, limit, text => { seen = text; return true; }));
				if (asked) Assert.Contains(message, seen);
				else Assert.Null(seen);
				Assert.False(TalderexFileSizeChekcer.IsTooBig(file, limit, text => false));
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void HelpWithoutWebHelp()
		{
			using (var parent = new Form())
			{
				// With no web help present, DocFarm's Show returns without error, while
				// AkuWinOffice's throws FileNotFoundException.
				WebHelpDocFarm.Show(parent, "de");
				Assert.Throws<FileNotFoundException>(() => WebHelpAkuWinOffice.Show(parent, "en"));
			}
		}
	}
}
