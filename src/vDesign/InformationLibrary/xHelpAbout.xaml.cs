/*
 * About window that shows the running assembly's version in the current language and offers a
 * button to clear saved dialog positions. Translations are set once in the constructor and again
 * on each Loaded. The window listens to res.localizationEvent only between Loaded and Unloaded.
 */
using System;
using Autodesk.Revit;
using System.Windows;
using System.Windows.Controls;
using RevitCmdNameSpace;
using System.Reflection;
using Autodesk.Revit.UI;
using System.Windows.Threading;
using System.Linq.Expressions;
using ZenbeRel;
using FenmeRia;
using System.Web;
using System.Windows.Forms;
using utilsNameSpace;

namespace InformationLibrary {
    public partial class xHelpAbout : Window {
        public xHelpAbout() {
            InitializeComponent();

            Loaded += (sender, args) => {
                // Removing before adding keeps a repeated Loaded from subscribing the handler
                // twice, which would refresh the text twice per language change.
                res.localizationEvent -= RefreshTranslations;
                res.localizationEvent += RefreshTranslations;
                RefreshTranslations("");
            };

            Unloaded += (sender, args) => {
                res.localizationEvent -= RefreshTranslations;
            };
            RefreshTranslations("");

            Icon = res.imageSourceIcon("viking1");

            btnReset.Click += BtnReset_Click;
        }

        private void RefreshTranslations(string language) {
            // Dispatcher.Invoke runs the update on the window's own thread, which WPF controls
            // require if the localization event is raised from another thread.
            Dispatcher.Invoke(() => {
                label2.Text = string.Format(res.Str("Version: {0}"), Assembly.GetExecutingAssembly().GetName().Version);
            });
        }

        private void BtnReset_Click(object sender, EventArgs e) {
            msgBox msg = new msgBox(
                res.Str("Do you want to reset the start up screen position and size for the Viking dialogs?")+
                    Environment.NewLine + 
                    Environment.NewLine +
                    res.Str("Click Yes to reset to default size and location."),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            // Only a Yes answer deletes the stored pos key; No or closing the box leaves the saved
            // positions as they are.
            if (msg.result == System.Windows.Forms.DialogResult.Yes) {
                utilsNameSpace.config.deleteKeyLU("pos");
            }
        }
    }
}
