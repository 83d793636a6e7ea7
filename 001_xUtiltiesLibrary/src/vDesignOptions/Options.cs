/*
 * Window for choosing the language and the product market, toggling legacy pipe types, and
 * resetting saved dialog positions. The constructor localizes, binds the combo boxes and only then
 * attaches handlers, so the first SelectedValue assignments in bindControls fire no handlers.
 * Market and legacy changes write configCommon and call the static vDesignOptionsChanged delegate
 * with a short action name. A language change sets the culture, and the localization event runs
 * localize again while the window is open.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

using utilsNameSpace;
using configNameSpace;
using ZenbeRel;
using Zenvizo.Language;

namespace vDesignOptions {
	/// <summary>
	/// Interaction logic for Options.xaml
	/// </summary>
	public partial class Options : Window {
		public delegate void vDesignOptionsChangedEventDelegate(string action);
		/// <summary>
		/// The field is static, so subscribers are shared by every Options window; each call checks
		/// it for null first.
		/// </summary>
		public static vDesignOptionsChangedEventDelegate vDesignOptionsChanged;

		public Options() {
			InitializeComponent();
			localize();
			bindControls();
			eventsOn();

			// The handler is removed on Closed, so a closed window no longer reacts to culture
			// changes.
			res.localizationEvent += OnLanguageChanged;
			Closed += (object sender, EventArgs args) => {
				res.localizationEvent -= OnLanguageChanged;
			};
		}

		private void localize() {
			this.Title = "vDesign - " + res.Str("Options");
			lblLanguage.Text = res.Str("Language");
			btnReset.Text = res.Str("Reset");
			lblReset.Text = res.Str("Reset the Zenvizo start up screen position");
			lblMarket.Text = res.Str("Products Market");
			lblShowLegacyPipeTypes.Text = res.Str("Show Legacy Pipe Type");
			btnShowLegacyPipeTypes.Selected = configCommon.ShowLegacyPipeTypes == 1;
		}

		private void eventsOn() {
			btnReset.Click += BtnReset_Click;
			btnShowLegacyPipeTypes.Click += BtnShowLegacyPipeTypes_Click;
			cbxMarket.SelectionChanged += CbxMarket_SelectionChanged;
			cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
		}
		private void OnLanguageChanged(string language) {
			this.Dispatcher.Invoke(() => {
				localize();
				// Setting SelectedValue raises SelectionChanged again, but the culture check in
				// that handler stops it from setting the culture a second time when they match.
				cbxLanguage.SelectedValue = language;
			});
		}
		private void CbxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// Only a string value that differs from the current culture is applied.
			if (cbxLanguage.SelectedValue is string lang && lang != res.getCulture()) {
				res.setCulture(lang, true);
			}
		}
		private void BtnReset_Click(object sender, EventArgs e) {
			msgBox mbx = new msgBox(res.Str("Do you want to reset the start up screen position and size for the Zenvizo dialogs?") + Environment.NewLine + Environment.NewLine + res.Str("Click Yes to reset to default size and location."), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk);
			if(mbx.result == System.Windows.Forms.DialogResult.Yes)
				utilsNameSpace.config.deleteKeyLU("pos");
		}

		private void bindControls() {
			// Keys are culture codes, used as the selected value; values are the names shown to
			// the user.
			cbxLanguage.ItemsSource = new Dictionary<string, string>() { { "en", "English" }, { "es", "Español" }, };
			cbxLanguage.DisplayMemberPath = "Value";
			cbxLanguage.SelectedValuePath = "Key";
			cbxLanguage.SelectedValue = res.getCulture();

			cbxMarket.ItemsSource = configCommon.dMarketComponent;
			cbxMarket.DisplayMemberPath = "Key";
			cbxMarket.SelectedValuePath = "Value";
			cbxMarket.SelectedValue = configCommon.Market;
		}

		private void CbxMarket_SelectionChanged(object sender, SelectionChangedEventArgs e) {
			// SelectedValue is unboxed to int, so dMarketComponent values must be boxed ints.
			configCommon.Market = (int)cbxMarket.SelectedValue;
			vDesignOptionsChanged?.Invoke("market");
		}
		private void BtnShowLegacyPipeTypes_Click(object sender, EventArgs e) {
			// Stores 1 when selected and 0 otherwise, which matches the == 1 test in localize.
			configCommon.ShowLegacyPipeTypes = (int)(btnShowLegacyPipeTypes.Selected == true ? 1 : 0);
			vDesignOptionsChanged?.Invoke("ShowLegacyPipeTypes");
		}
	}
}
