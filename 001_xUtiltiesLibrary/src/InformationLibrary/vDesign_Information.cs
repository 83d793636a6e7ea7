using System;
using System.Windows;
using System.Reflection;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

using utilsNameSpace;
using configNameSpace;
using Zenvizo;
using ZenbeRel;

#if(x64)
using utilsDataNameSpace;
#endif

namespace InformationLibrary {
	/// <summary>
	/// Interaction logic for xHelpAbout.xaml
	/// </summary>
	public partial class xHelpAbout : Window {
		public xHelpAbout() {
			InitializeComponent();	

			Loaded += (object sender, RoutedEventArgs args) => {
				res.localizationEvent -= RefreshTranslations;
				res.localizationEvent += RefreshTranslations;
				RefreshTranslations("");
			};

			Unloaded += (object sender, RoutedEventArgs args) => {
				res.localizationEvent -= RefreshTranslations;
			};
			RefreshTranslations("");
			this.Icon = res.imageSourceIcon("zenvizo1");
			btnReset.Click += BtnReset_Click;
		}
		private void RefreshTranslations(string language) {
			
			this.Dispatcher.Invoke(() => {
				label2.Text = string.Format(res.Str("Version: {0}"), Assembly.GetExecutingAssembly().GetName().Version);
			});
		}
		private void BtnReset_Click(object sender, EventArgs e) {
			msgBox mbx = new msgBox(res.Str("Do you want to reset the start up screen position and size for the Zenvizo dialogs?") + Environment.NewLine + Environment.NewLine + res.Str("Click Yes to reset to default size and location."), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Asterisk);
			if(mbx.result == System.Windows.Forms.DialogResult.Yes)
				utilsNameSpace.config.deleteKeyLU("pos");
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class information : IExternalCommand {
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			try {
				Zenvizo.vDesign.thisApp.ShowInformationLibrary();
				return Result.Succeeded;
			}
			catch (Exception e) {
				message = e.Message;
				return Result.Failed;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class notification : IExternalCommand {
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			try {
				Zenvizo.vDesign.thisApp.ShowInformationLibrary();
				return Result.Succeeded;
			}
			catch (Exception e) {
				message = e.Message;
				return Result.Failed;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class webpage : IExternalCommand {
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			try {
				utilsNameSpace.help.help.showHelp(utilsNameSpace.config.DigitialURL, false);
				return Result.Succeeded;
			}
			catch (Exception e) {
				message = e.Message;
				return Result.Failed;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class contactusds : IExternalCommand {
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			try {
				utilsNameSpace.help.help.showHelp(configNameSpace.configCommon.ContactUs(configNameSpace.configCommon.isEMEA), false);
				return Result.Succeeded;
			}
			catch (Exception e) {
				message = e.Message;
				return Result.Failed;
			}
		}
	}

	[Transaction(TransactionMode.Manual)]
	[Regeneration(RegenerationOption.Manual)]
	public class UpdateAvailable : IExternalCommand {
		public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements) {
			try {
				new BelsaVia.Network.Tracking("StartPage", "R", "Ribbon GetUpdate", "", "");
				BelsaVia.goToUrl.go(configCommon.downloadUrl);

				return Result.Succeeded;
			}
			catch (Exception e) {
				message = e.Message;
				return Result.Failed;
			}
		}
	}
}
