/*
 * Lets the user pick a hanger-kit part in three linked levels (subcategory, component, part), all
 * held on table.config. On load it fills the first two lists, binds to the config and listens to
 * ConfigData.configChangedEvent. Each change reloads the level below and clears the lower
 * selections. The static isCanceled stays true until OK is clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using vListData;
using ZenbeRel;

namespace vListWizard
{
	public partial class Page80_PickAPart : Page
	{
		public static bool isCanceled = false;
		//  Constructors
		public Page80_PickAPart()
		{
			DalsaVia.appInfo.wizardWindow.Width = 250f;
			DalsaVia.appInfo.wizardWindow.Height = 180f;

			InitializeComponent();
			isCanceled = true;
		}

		//  Buttons
		private void BtnNext_Click(object sender, EventArgs e)
		{
			isCanceled = false;
			DalsaVia.appInfo.wizardWindow.close();
		}


		//  Window
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
			// Calls the handler directly to run the PartCat and then the PartSub case, which fill
			// the subcategory and component lists; each call ends in eventsOn, so subscription is
			// already in place here.
			ConfigData_configChangedEvent("PartCat", "");
			ConfigData_configChangedEvent("PartSub", "");
			bindControls();
			eventsOn();
		}
		private void Window_UnLoaded(object sender, RoutedEventArgs e)
		{
			eventsOff();
		}

		//  Routines
		private void eventsOn()
		{
			eventsOff();
			btnNext.Click += BtnNext_Click;
			ConfigData.configChangedEvent += ConfigData_configChangedEvent;
		}
		private void eventsOff()
		{
			btnNext.Click -= BtnNext_Click;
			ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
		}
		private void ConfigData_configChangedEvent(string actionName, string id)
		{
			// Detaching during the update means that, if the assignments below raise
			// configChangedEvent, this handler is not re-entered.
			eventsOff();
			switch (actionName)
			{
				case "PartCat":
					table.config.SubParts = table.componentHangerKits.getPartSubCategories();
					// A new category clears both lower picks, for example PartCom "A" and PartPart
					// "B" both become "".
					table.config.PartCom = table.config.PartPart = "";
					break;
				case "PartSub":
					table.config.ComParts = table.componentHangerKits.getPartsForSubCategory(table.config.PartSub);
					table.config.PartCom = table.config.PartPart = "";
					break;
				case "PartCom":
					table.config.PartParts = table.componentHangerKits.getPartsForComponent(table.config.PartCom);
					table.config.PartPart = "";
					break;
			}
			eventsOn();
			bindControls();
		}
		private void bindControls()
		{
			DataContext = null;
			DataContext = table.config;
		}
		private void localize()
		{
			btnNext.Text = res.Str("OK");
			DalsaVia.appInfo.wizardWindow.wTitle.Text = "Select A Part";

			lblSub.Text = "Subcategory";
			lblCom.Text = "Component";
			lblPart.Text = "Part";
		}
	}
}
