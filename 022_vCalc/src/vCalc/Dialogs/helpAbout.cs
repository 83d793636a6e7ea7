/*
 * Shows the about window with the assembly version and a reset button. After a Yes in a
 * confirmation box, the button deletes the stored "pos" registry entry that holds saved dialog
 * positions and sizes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using DalsaVia;
using ZenbeRel;

namespace vCalc.Dialogs
{
	public partial class helpAbout : Window
	{
		public helpAbout()
		{
			this.InitializeComponent();
			label2.Text = "Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
			this.Icon = res.imageSourceIcon("vCalc_icon");
			this.btnReset.Text = res.Str("Reset");
			btnReset.Click += BtnReset_Click;
		}

		private void BtnReset_Click(object sender, EventArgs e)
		{
			if (BelsaVia.MsgBox.Show(res.Str("Do you want to reset the start up screen position and size for the Viking dialogs?")
				+ System.Environment.NewLine + System.Environment.NewLine + res.Str("Click Yes to reset to default size and location."),
				System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information) == System.Windows.Forms.DialogResult.Yes)
			{
				// Only a Yes answer reaches this deletion; No leaves the saved positions
				// untouched.
				BelsaVia.Regkey.deleteKeyLU("pos");
			}
		}
	}
}
