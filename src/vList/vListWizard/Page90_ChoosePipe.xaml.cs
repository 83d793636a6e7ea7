/*
 * Lets the user pick a pipe by category, subcategory and component on table.config, sizing and
 * titling the window through the given vWizard. Changes to PipeCat or PipeSub run the matching
 * lookup and rebind the controls. The static isCanceled tells the caller whether OK was clicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using vListData;
using ZenbeRel;

namespace vListWizard
{
	public partial class Page90_ChoosePipe : Page
	{
		public static bool isCanceled = false;
		private readonly vWizard parent;

		//  Constructors
		public Page90_ChoosePipe(vWizard parent)
		{
			this.parent = parent;
			parent.Width = 250f;
			parent.Height = 175f;
			parent.wTitle.Text = "Pick a pipe";

			InitializeComponent();
			btnNext.Click += BtnNext_Click;

			// Set here so that closing the window any way other than OK reports a cancel.
			Page90_ChoosePipe.isCanceled = true;
		}

		//  Events
		private void ConfigData_configChangedEvent(string actionName, string id)
		{
			switch (actionName)
			{
				case "PipeCat":
					table.subCategory.getSubCategoryPipes(table.config.PipeCat);
					bindControls();
					break;
				case "PipeSub":
					table.components.getComponentsPipes(table.config.PipeSub);
					bindControls();
					break;
			}
		}
		//  Buttons
		private void BtnNext_Click(object sender, EventArgs e)
		{
			parent.close();
			Page90_ChoosePipe.isCanceled = false;
		}

		//  Window
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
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
			// Unsubscribing first prevents a double subscription when Loaded fires again.
			eventsOff();
			ConfigData.configChangedEvent += ConfigData_configChangedEvent;
		}
		private void eventsOff()
		{
			ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
		}
		private void localize()
		{
			btnNext.Text = res.Str("OK");
			lblCat.Text = "Category";
			lblSub.Text = "Subcategory";
			lblCom.Text = "Component";
		}
		private void bindControls()
		{
			// Setting null first forces the bindings to refresh against the same config object.
			DataContext = null;
			DataContext = table.config;
		}
	}
}
