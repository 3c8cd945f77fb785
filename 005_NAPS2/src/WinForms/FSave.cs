/*
 * Save dialog that collects a document name, an output format and, for JPG, a quality percentage.
 * The caller reads the DocumentName, Format and Quality properties after the dialog closes. OK (or
 * Enter in the name box) closes the dialog with DialogResult.OK only when both name and format are
 * non-blank. Cancel closes it with Abort and clears both values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Linq;
using NAPS2.TalderexInterface;
using NAPS2.Lang.Resources;
using NAPS2.Scan;

namespace NAPS2.WinForms
{
	public partial class FSave : Form
	{
		private const string PDF = "pdf";
		private const string JPG = "jpg";

		public FSave(int imageCount, List<string> dateinamensvorgaben, int quality)
		{
			InitializeComponent();
			Text = GetWindowTitle();
			comBFileName.DataSource = dateinamensvorgaben;
			// Clears the selection so the name box does not start filled with the first preset
			// name.
			comBFileName.SelectedItem = null;
			// Setting Value in code does not raise the Scroll handler, so Quality and the percent
			// label are set here directly.
			SetQuality(quality);
			// The track bar range is 5–100, so a quality outside that range makes this assignment
			// throw.
			trackBarQuality.Value = quality;
			// JPG is offered only when there are fewer than two images, and PDF is listed first.
			comBFormat.DataSource = imageCount < 2
					? new List<string> { PDF, JPG }
					: new List<string> { PDF };
			var enabled = JPG.Equals(comBFormat.SelectedValue.ToString(), StringComparison.InvariantCultureIgnoreCase);
			SetQualityControlsVisibility(enabled);
		}

		public string DocumentName { get; private set; }

		public string Format { get; private set; }

		public int Quality { get; private set; }

		public string Pdf
		{
			get { return PDF; }
		}

		public string Jpg
		{
			get { return JPG; }
		}

		private void comBFileName_KeyPress(object sender, KeyPressEventArgs e)
		{
			// Pressing Enter in the name box acts like clicking OK.
			if (e.KeyChar == (char)Keys.Enter)
			{
				Ok();
			}
		}

		private void btnOK_Click(object sender, EventArgs e)
		{
			Ok();
		}

		/// <summary>
		/// Fields that are blank leave the dialog open without any message, and the last non-null
		/// values stay stored in the properties.
		/// </summary>
		private void Ok()
		{
			if (comBFileName.Text != null)
			{
				DocumentName = comBFileName.Text;
			}

			if (comBFormat.SelectedValue != null)
			{
				Format = comBFormat.SelectedValue.ToString();
			}

			if (!string.IsNullOrWhiteSpace(DocumentName) && !string.IsNullOrWhiteSpace(Format))
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}

		private void btnAbbrechen_Click(object sender, EventArgs e)
		{
			DocumentName = string.Empty;
			Format = string.Empty;
			DialogResult = DialogResult.Abort;
			Close();
		}

		/// <summary>
		/// Keeps OK disabled while the name is empty or whitespace, so clicking OK requires a name.
		/// Pressing Enter still calls Ok, which repeats the check.
		/// </summary>
		private void comBFileName_TextChanged(object sender, EventArgs e)
		{
			EnableOkIfNameExists();
		}

		private void EnableOkIfNameExists()
		{
			btnOK.Enabled = !string.IsNullOrWhiteSpace(comBFileName.Text);
		}

		private void FSave_Load(object sender, EventArgs e)
		{
			comBFileName.Select();
			EnableOkIfNameExists();
		}

		private void AddQualityTypItems(ComboBox combo)
		{
			foreach (var item in Enum.GetValues(typeof(QualityTyp)))
			{
				combo.Items.Add(item);
			}

			combo.Format += Combo_Format;
		}

		/// <summary>
		/// Shows each QualityTyp item by its Description() text instead of its enum name.
		/// </summary>
		private void Combo_Format(object sender, ListControlConvertEventArgs e)
		{
			e.Value = ((Enum)e.ListItem).Description();
		}

		private void trackBarQuality_Scroll(object sender, EventArgs e)
		{
			SetQuality(trackBarQuality.Value);
		}

		private void SetQuality(int quality)
		{
			Quality = quality;
			lblProzent.Text = string.Format("({0}%)", Quality);
		}

		private void comBFormat_SelectedIndexChanged(object sender, EventArgs e)
		{
			var enabled = JPG.Equals(comBFormat.SelectedValue.ToString(), StringComparison.InvariantCultureIgnoreCase);
			// SetQualityControlsVisibility shifts Height by 40 on every call. This guard skips the
			// call when visibility already matches, so the height changes only on a real toggle.
			if (trackBarQuality.Visible != enabled)
			{
				SetQualityControlsVisibility(enabled);
			}
		}

		private void SetQualityControlsVisibility(bool visible)
		{
			trackBarQuality.Visible = visible;
			lblQuality.Visible = visible;
			lblProzent.Visible = visible;
			// Showing the controls adds 40 pixels and hiding them removes 40, so calls must
			// alternate to keep the form's height consistent.
			Height += visible ? 40 : -40;
		}

		private static string GetWindowTitle()
		{
			// The title depends on the static scanner mode, and any mode other than SaveScan or
			// ScanOnly throws.
			switch (TalderexScannerContext.ScannerMode)
			{
				case TalderexScannerMode.SaveScan:
					return TalderexResources.SaveDialogWindowTitleSaveScan;
				case TalderexScannerMode.ScanOnly:
					return TalderexResources.SaveDialogWindowTitleScanOnly;
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
	}
}
