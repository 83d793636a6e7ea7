/*
 * Shows an about window with the application title and the executing assembly's version. Its Reset
 * button asks for Yes/No confirmation and, on Yes, deletes the "pos" key through Regkey, which the
 * prompt describes as the saved start-up position and size of dialogs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Reflection;
using BelsaVia;
using FenmeRia;
using configCAA = configNameSpace.configCAA;
using System;
using ZenbeRel;

namespace CleanAgentAssistant.windows
{
    public partial class helpAbout : Window
    {
        public helpAbout()
        {
            InitializeComponent();

            Title = configCAA.titleCAA;
            label2.Text = string.Format(res.Str("Version:{0}"), Assembly.GetExecutingAssembly().GetName().Version.ToString());
            Icon = res.imageSourceIcon("vInert_icon");
            btnReset.Text = res.Str("Reset");

            btnReset.Click += new EventHandler(this.BtnReset_Click);
        }

        private void BtnReset_Click(object sender, EventArgs e)
        {
            System.Windows.Forms.DialogResult dlgResult = MsgBox.Show(res.Str("Do you want to reset the start up screen position and size for the Viking dialogs?\n\nClick Yes to reset to default size and location."), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Information);
            // Any answer other than Yes leaves the stored values in place.
            if (dlgResult == System.Windows.Forms.DialogResult.Yes)
            {
                Regkey.deleteKeyLU("pos");
            }
        }
    }
}
