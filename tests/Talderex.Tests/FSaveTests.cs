/*
 * Drives the FSave save dialog without user input. The dialog is built from an image count, a
 * two-entry string list and a JPEG quality. The static TalderexScannerContext.ScannerMode is set
 * before each construction because the constructor reads it. Test parallelization is disabled for
 * the whole assembly. Private event handlers are called through reflection with the form as
 * sender, and results are read back through DocumentName, Format, Quality and DialogResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using NAPS2.Scan;
using NAPS2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talderex.Tests
{
	public class FSaveTests
	{
		/// <summary>
		/// The mode is set before `new`, because the title is fixed at construction and an
		/// undefined mode makes the constructor throw.
		/// </summary>
		private static FSave Open(int imageCount = 1, int quality = 80, TalderexScannerMode mode = TalderexScannerMode.SaveScan)
		{
			TalderexScannerContext.ScannerMode = mode;
			return new FSave(imageCount, new List<string> { "Rechnung", "Lieferschein" }, quality);
		}

		private static T Control<T>(Form form, string name) where T : Control => (T)form.Controls[name];

		/// <summary>
		/// Looks up a private instance handler by name and calls it with (form, args), the way
		/// WinForms would raise the event.
		/// </summary>
		private static void Raise(FSave form, string handler, EventArgs args) =>
			typeof(FSave).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { form, args });

		[Fact]
		public void NamedPdfIsAcceptedWithOk()
		{
			using (var form = Open())
			{
				Control<ComboBox>(form, "comBFileName").Text = "Rechnung 4711";
				Raise(form, "btnOK_Click", EventArgs.Empty);
				Assert.Equal(DialogResult.OK, form.DialogResult);
				Assert.Equal("Rechnung 4711", form.DocumentName);
				// Format defaults to "pdf", and Quality stays at the constructor value.
				Assert.Equal("pdf", form.Format);
				Assert.Equal(80, form.Quality);
			}
		}

		[Fact]
		public void JpegIsOfferedOnlyForASingleImage()
		{
			using (var one = Open(1))
			using (var two = Open(2))
			{
				// "jpg" is offered only when imageCount is 1; with 2 images only "pdf" remains.
				Assert.Equal(new[] { "pdf", "jpg" }, ((List<string>)Control<ComboBox>(one, "comBFormat").DataSource).ToArray());
				Assert.Equal(new[] { "pdf" }, ((List<string>)Control<ComboBox>(two, "comBFormat").DataSource).ToArray());
			}
		}

		[Fact]
		public void OkNeedsANameAndEnterActsAsOk()
		{
			using (var form = Open())
			{
				var name = Control<ComboBox>(form, "comBFileName");
				Assert.Equal("", name.Text);
				name.Text = "   ";
				// A name of only spaces disables OK. The handler call below also leaves
				// DialogResult at None, so the click handler checks the name itself too.
				Assert.False(Control<Button>(form, "btnOK").Enabled);
				Raise(form, "btnOK_Click", EventArgs.Empty);
				Assert.Equal(DialogResult.None, form.DialogResult);

				name.Text = "Angebot";
				Assert.True(Control<Button>(form, "btnOK").Enabled);
				Raise(form, "comBFileName_KeyPress", new KeyPressEventArgs('a'));
				Assert.Equal(DialogResult.None, form.DialogResult);
				// Only '\r' (Enter) in the name box acts as OK; 'a' does nothing.
				Raise(form, "comBFileName_KeyPress", new KeyPressEventArgs('\r'));
				Assert.Equal(DialogResult.OK, form.DialogResult);
				Assert.Equal("Angebot", form.DocumentName);
			}
		}

		[Fact]
		public void AbbrechenClearsTheResults()
		{
			using (var form = Open())
			{
				Control<ComboBox>(form, "comBFileName").Text = "Rechnung";
				Raise(form, "btnOK_Click", EventArgs.Empty);
				// Abbrechen after an accepted OK changes the result to Abort and resets
				// DocumentName and Format to empty strings.
				Raise(form, "btnAbbrechen_Click", EventArgs.Empty);
				Assert.Equal(DialogResult.Abort, form.DialogResult);
				Assert.Equal("", form.DocumentName);
				Assert.Equal("", form.Format);
			}
		}

		[Fact]
		public void TitleFollowsTheScannerMode()
		{
			using (var save = Open(mode: TalderexScannerMode.SaveScan))
			using (var scan = Open(mode: TalderexScannerMode.ScanOnly))
			{
				Assert.Equal("Scannen und Speichern", save.Text);
				Assert.Equal("Scannen", scan.Text);
			}
			// Open leaves ScannerMode at 7 after this throw; each later Open sets it again.
			Assert.Throws<ArgumentOutOfRangeException>(() => Open(mode: (TalderexScannerMode)7));
		}

		[Fact]
		public void QualityControlsShowOnlyForJpeg()
		{
			using (var form = Open(1, 70))
			{
				// The form is shown because Visible reads false for controls on a form that isn't
				// shown.
				form.Show();
				var track = Control<TrackBar>(form, "trackBarQuality");
				var format = Control<ComboBox>(form, "comBFormat");
				var height = form.Height;
				Assert.False(track.Visible);
				Assert.Equal("(70%)", Control<Label>(form, "lblProzent").Text);

				// Index 1 is "jpg". Choosing it shows the quality controls and makes the form 40
				// pixels taller; going back to index 0 reverses both.
				format.SelectedIndex = 1;
				Assert.True(track.Visible);
				Assert.True(Control<Label>(form, "lblQuality").Visible);
				Assert.Equal(height + 40, form.Height);

				track.Value = 55;
				// Setting Value does not raise Scroll, so the handler is called directly. It
				// copies 55 into Quality and the label.
				Raise(form, "trackBarQuality_Scroll", EventArgs.Empty);
				Assert.Equal(55, form.Quality);
				Assert.Equal("(55%)", Control<Label>(form, "lblProzent").Text);

				format.SelectedIndex = 0;
				Assert.False(track.Visible);
				Assert.Equal(height, form.Height);
			}
		}
	}
}
