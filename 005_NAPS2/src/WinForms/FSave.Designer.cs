namespace NAPS2.WinForms
{
	partial class FSave
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FSave));
			this.lblName = new System.Windows.Forms.Label();
			this.lblType = new System.Windows.Forms.Label();
			this.lblQuality = new System.Windows.Forms.Label();
			this.comBFileName = new System.Windows.Forms.ComboBox();
			this.comBFormat = new System.Windows.Forms.ComboBox();
			this.trackBarQuality = new System.Windows.Forms.TrackBar();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnAbbrechen = new System.Windows.Forms.Button();
			this.lblProzent = new System.Windows.Forms.Label();
			((System.ComponentModel.ISupportInitialize)(this.trackBarQuality)).BeginInit();
			this.SuspendLayout();
			// 
			// lblName
			// 
			resources.ApplyResources(this.lblName, "lblName");
			this.lblName.Name = "lblName";
			// 
			// lblType
			// 
			resources.ApplyResources(this.lblType, "lblType");
			this.lblType.Name = "lblType";
			// 
			// lblQuality
			// 
			resources.ApplyResources(this.lblQuality, "lblQuality");
			this.lblQuality.Name = "lblQuality";
			// 
			// comBFileName
			// 
			resources.ApplyResources(this.comBFileName, "comBFileName");
			this.comBFileName.FormattingEnabled = true;
			this.comBFileName.Name = "comBFileName";
			this.comBFileName.TextChanged += new System.EventHandler(this.comBFileName_TextChanged);
			this.comBFileName.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.comBFileName_KeyPress);
			// 
			// comBFormat
			// 
			resources.ApplyResources(this.comBFormat, "comBFormat");
			this.comBFormat.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comBFormat.FormattingEnabled = true;
			this.comBFormat.Name = "comBFormat";
			this.comBFormat.SelectedIndexChanged += new System.EventHandler(this.comBFormat_SelectedIndexChanged);
			// 
			// trackBarQuality
			// 
			resources.ApplyResources(this.trackBarQuality, "trackBarQuality");
			this.trackBarQuality.Maximum = 100;
			this.trackBarQuality.Minimum = 5;
			this.trackBarQuality.Name = "trackBarQuality";
			this.trackBarQuality.TickFrequency = 5;
			this.trackBarQuality.Value = 80;
			this.trackBarQuality.Scroll += new System.EventHandler(this.trackBarQuality_Scroll);
			// 
			// btnOK
			// 
			resources.ApplyResources(this.btnOK, "btnOK");
			this.btnOK.Name = "btnOK";
			this.btnOK.UseVisualStyleBackColor = true;
			this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
			// 
			// btnAbbrechen
			// 
			resources.ApplyResources(this.btnAbbrechen, "btnAbbrechen");
			this.btnAbbrechen.Name = "btnAbbrechen";
			this.btnAbbrechen.UseVisualStyleBackColor = true;
			this.btnAbbrechen.Click += new System.EventHandler(this.btnAbbrechen_Click);
			// 
			// lblProzent
			// 
			resources.ApplyResources(this.lblProzent, "lblProzent");
			this.lblProzent.Name = "lblProzent";
			// 
			// FSave
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.Window;
			this.Controls.Add(this.lblProzent);
			this.Controls.Add(this.btnAbbrechen);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.trackBarQuality);
			this.Controls.Add(this.comBFormat);
			this.Controls.Add(this.comBFileName);
			this.Controls.Add(this.lblQuality);
			this.Controls.Add(this.lblType);
			this.Controls.Add(this.lblName);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "FSave";
			this.Load += new System.EventHandler(this.FSave_Load);
			((System.ComponentModel.ISupportInitialize)(this.trackBarQuality)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#endregion

		private System.Windows.Forms.Label lblName;
		private System.Windows.Forms.Label lblType;
		private System.Windows.Forms.Label lblQuality;
		private System.Windows.Forms.ComboBox comBFileName;
		private System.Windows.Forms.ComboBox comBFormat;
		private System.Windows.Forms.TrackBar trackBarQuality;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnAbbrechen;
		private System.Windows.Forms.Label lblProzent;
	}
}
