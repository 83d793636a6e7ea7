/*
 * Turns a panel id into a new WPF page and shows it in the docked window's main frame. The only
 * page, Panel_Hanger, points its two frames at relative XAML URIs when loaded. It hooks the
 * localization and size events while loaded and unhooks them on unload.
 */
using System;
using System.Windows.Controls;

using BelsaVia;
using DalsaVia;
using ZenbeRel;


namespace GalbeNo {
	public static class panel {
		public enum panelId { 
			Panel_Hanger,
		}
		public static void goToPage(panelId pId, object obj = null) {
			Page pg;
			switch (pId) {
				case panelId.Panel_Hanger:		pg = new Panel_Hanger();	break;
				
				default:
					log.fatal(log.eApp.vDesign, "Unknown panelId: " + pId, true);
					// Ids without a case are logged as fatal and then thrown, so no navigation
					// happens.
					throw new Exception("Unknown page: " + pId);
			}

			// The dockable pane is hidden and shown again only when command data is present; the
			// frame navigates either way.
			if(appInfo.rt.commandData != null) {
				var dp = appInfo.rt.commandData.Application.GetDockablePane(appInfo.dockablePaneId);
				dp.Hide();
				dp.Show();
			}
			appInfo.dockedWindow._mainFrame.Navigate(pg);
		}
	}

	public partial class Panel_Hanger : Page {
		public Panel_Hanger() {
			InitializeComponent();
			localize();
		}
		private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e) {
			eventsOn();
			load();
		}
		private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e) {
			eventsOff();
		}
		private void eventsOn() {
			// Detaching first means a repeated Loaded never adds the same handlers twice.
			eventsOff();
			res.localizationEvent += localize;
			this.SizeChanged += Panel_Hanger_SizeChanged;
		}
		private void eventsOff() {
			res.localizationEvent -= localize;
			this.SizeChanged -= Panel_Hanger_SizeChanged;
		}

		private void load() {
			frameHangerContent.Source = new Uri("frames/frame hangerSelect.xaml?Revit", UriKind.Relative);
			frameHangerOptions.Source = new Uri("frames/frame hangerOptions.xaml", UriKind.Relative);
		}
		private void Panel_Hanger_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) {
		}
		private void localize(string name = "") { 
			

		}
	}
}
