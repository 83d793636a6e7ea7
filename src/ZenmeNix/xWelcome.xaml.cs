/*
 * Start page of the installer. It picks a UI language, shows the welcome text and the installed
 * vCalc version, and opens xSetupOptionsDialog for language and re-authorization choices. Language
 * changes raise res.localizationEvent; the page retranslates itself on that event and unsubscribes
 * when it unloads. The dialog's re-authorization choice is kept in changeAuthorization and applied
 * to App.alreadyAuthorized only when Next is pressed, before moving to xTerms. The dialog is built
 * entirely in code and retranslates its own controls when its language selection changes.
 */
using System;
using utilsNameSpace;
using ZenbeRel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ZenmeNix {
    /// <summary>
    /// Interaction logic for xWelcome.xaml
    /// </summary>
    public partial class xWelcome : Page {
        public xWelcome() {
            InitializeComponent();
        }
		void Window_Loaded(object sender, RoutedEventArgs e) {
			// With no stored language, a Spanish UI culture selects "es" and any other selects
			// "en"; for example, "fr" gives "en".
			if (res.LanguageNoDefault == null) res.setCulture(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en", false, false);
			res.setCulture(res.Language, false, false);

			img.Source = res.imageSource("zenmenix");
            btnNext.Click -= btnNext_Click;
            btnNext.Click += btnNext_Click;
            btnOptions.Click -= btnOptions_Click;
            btnOptions.Click += btnOptions_Click;
            // The lambda is kept in a local so the same delegate instance can be removed on
            // Unloaded; a fresh lambda there would not match.
            res.localizationEventDelegate onLanguage = language => { applyText(); };
            res.localizationEvent += onLanguage;
            // Without this removal, the static event would keep a reference to the page and keep
            // updating it after navigation away.
            Unloaded += (s, a) => res.localizationEvent -= onLanguage;
            applyText();
        }
        void applyText() {
            lbl1.Text = res.Str("Welcome to the Zenvizo installation. ") + Environment.NewLine + Environment.NewLine + res.Str("This process will register and install the Zenvizo Revit addins and desktop applications on your system.") + Environment.NewLine + Environment.NewLine + res.Str("You will need to restart Revit to see the Zenvizo addins.");
            btnNext.Text = res.Str("OK");
            btnOptions.Text = res.Str("Options");
            // When no vCalc.exe is found, the version part is empty and the label ends in a
            // trailing space.
            lblVersion.Text = res.Str(".net & .core version") + " " + getVCalcVersion();
        }
        /// <summary>Reads the vCalc.exe file version from the known install locations.</summary>
        private static string getVCalcVersion() {
            // Candidates are tried in order and the first existing file wins, so the fixed Program
            // Files path takes priority over the application folder.
            string[] candidates = new string[] {
                @"c:\Program Files\Zenvizo\net\vCalc.exe",
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "vCalc.exe"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bin", "vCalc.exe"),
                };
            foreach (string path in candidates) {
                try {
                    if (File.Exists(path)) {
                        return FileVersionInfo.GetVersionInfo(path).FileVersion;
                    }
                } catch (Exception) {
                    // Guarantee this method never throws: version display is best-effort.
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Holds the dialog's checkbox value between openings, for the life of this page instance
        /// only.
        /// </summary>
        bool changeAuthorization;
        void btnOptions_Click(object sender, EventArgs e) {
            var dlg = new xSetupOptionsDialog(changeAuthorization) {
                Owner = Window.GetWindow(this)
            };
            // ShowDialog returns a nullable bool; closing the dialog any way other than OK yields
            // false, so the previous choice is kept.
            if (dlg.ShowDialog().GetValueOrDefault()) {
                changeAuthorization = dlg.ChangeAuthorization;
            }
            // Refreshes the text after the dialog in case its language selection changed the
            // culture.
            applyText();
        }
        void btnNext_Click(object sender, System.EventArgs e) {
            if (changeAuthorization) {
                // Only clears the flag; leaving the box unchecked keeps App.alreadyAuthorized as
                // it was for this run.
                App.alreadyAuthorized = false;
            }
            NavigationService.Navigate(new xTerms());
        }
    }

    // Modal options dialog (programmatic; no new .xaml to wire).
    public class xSetupOptionsDialog : Window {
        /// <summary>
        /// Created with the instance, before the constructor body runs, so the constructor and
        /// handlers can configure them.
        /// </summary>
        readonly ComboBox cmbLanguage = new ComboBox() { Width = 160, Margin = new Thickness(0, 4, 0, 12) };
        readonly CheckBox cbxReAuth = new CheckBox() { Margin = new Thickness(0, 0, 0, 12) };

        /// <summary>
        /// Read by the caller after ShowDialog; an unset (null) state counts as false.
        /// </summary>
        public bool ChangeAuthorization => cbxReAuth.IsChecked.GetValueOrDefault();

        public xSetupOptionsDialog(bool changeAuth) {
            Title = res.Str("Options");
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;

            cmbLanguage.Items.Add(new ComboBoxItem { Content = "English", Tag = "en" });
            cmbLanguage.Items.Add(new ComboBoxItem { Content = "Español", Tag = "es" });
            // The initial index is set before SelectionChanged is attached below, so opening the
            // dialog does not call setCulture.
            cmbLanguage.SelectedIndex = res.getCulture().StartsWith("es") ? 1 : 0;

            cbxReAuth.Content = res.Str("Change authorization code");
            cbxReAuth.IsChecked = changeAuth;
            // Only meaningful when an authorization already exists (re-registration run).
            cbxReAuth.Visibility = App.alreadyAuthorized ? Visibility.Visible : Visibility.Collapsed;

            var ok = new Button { Content = res.Str("OK"), Width = 70, IsDefault = true, HorizontalAlignment = HorizontalAlignment.Right };
            var lblLanguage = new TextBlock { Text = res.Str("Language") };
            cmbLanguage.SelectionChanged += (s, e) => {
                // Tag holds the culture code; the dialog's controls are built in code, so each
                // label is reassigned by hand to pick up the new language.
                res.setCulture((cmbLanguage.SelectedItem as ComboBoxItem).Tag as string, true, true);
                Title = res.Str("Options");
                ok.Content = res.Str("OK");
                lblLanguage.Text = res.Str("Language");
                cbxReAuth.Content = res.Str("Change authorization code");
            };
            // There is no Cancel button; closing the window without OK makes ShowDialog return
            // false.
            ok.Click += (s, e) => { DialogResult = true; };

            var panel = new StackPanel { Margin = new Thickness(16) };
            panel.Children.Add(lblLanguage);
            panel.Children.Add(cmbLanguage);
            panel.Children.Add(cbxReAuth);
            panel.Children.Add(ok);
            Content = panel;
        }
    }
}
