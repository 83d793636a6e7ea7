/*
 * Shows the About window with the assembly version and a Reset button. After the user answers Yes
 * to a confirmation prompt, the button deletes the stored "pos" value through Regkey.deleteKeyLU,
 * which the prompt describes as resetting saved dialog positions and sizes.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using CleanAgentAssistant.configNameSpace;
using BelsaVia;
using ZenbeRel;
using static CleanAgentAssistant.configNameSpace.configCAA;
using MsgBox = BelsaVia.MsgBox;

namespace CleanAgentAssistant.windows
{
    /// <summary>
    /// Interaction logic for helpAbout.xaml
    /// </summary>
    public partial class helpAbout : Window
    {
        public helpAbout()
        {
            InitializeComponent();
            Title = titleCAA;
            //version
            label2.Text = string.Format(res.Str("Version:{0}"), Assembly.GetExecutingAssembly().GetName().Version.ToString());

            this.Icon = res.imageSourceIcon("vInert_icon");

            btnReset.Text = res.Str("Reset");
            btnReset.Click += BtnReset_Click;
        }

        void BtnReset_Click(object sender, EventArgs e)
        {
            DialogResult dr = MsgBox.Show(res.Str("Do you want to reset the start up screen position and size for the Viking dialogs?\n\nClick Yes to reset to default size and location."), MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
            // Only an explicit Yes deletes the "pos" value. No leaves it untouched.
            if (dr == System.Windows.Forms.DialogResult.Yes)
            {
                Regkey.deleteKeyLU("pos");
            }
        }
    }
}
