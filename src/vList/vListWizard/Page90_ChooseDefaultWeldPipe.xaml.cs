/*
 * Lets the user choose the default weld pipe by category, subcategory and component, held on
 * table.config. A change to WeldPipeCat or WeldPipeSub runs the matching lookup and rebinds. After
 * every config event, whatever its name, the weld-pipe cache in componentKeyPad is reset. The
 * window is sized, titled and closed through the vWizard passed in.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using vListData;
using ZenbeRel;

namespace vListWizard
{
	public partial class Page90_ChooseDefaultWeldPipe : Page
	{
		private readonly vWizard parent;

		//  Constructors
		public Page90_ChooseDefaultWeldPipe(vWizard parent)
		{
			this.parent = parent;
			parent.Width = 250f;
			parent.Height = 175f;

			InitializeComponent();
			// Click is wired once here, while the config subscription follows Loaded and Unloaded.
			btnNext.Click += BtnNext_Click;
		}

		//  Events
		private void ConfigData_configChangedEvent(string actionName, string id)
		{
			switch (actionName)
			{
				case "WeldPipeCat":
					table.subCategory.getSubCategoryPipes(table.config.WeldPipeCat);
					bindControls();
					break;
				case "WeldPipeSub":
					table.components.getComponentsPipes(table.config.WeldPipeSub);
					bindControls();
					break;
			}

			// Runs for every action name, including those that match neither case above.
			table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.WeldPipe);
		}

		//  Buttons
		private void BtnNext_Click(object sender, EventArgs e)
		{
			// Resets the weld-pipe cache on confirm, as config changes also reset the weld-pipe
			// cache.
			table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.WeldPipe);
			parent.close();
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

		//  Misc
		private void eventsOn()
		{
			// Unsubscribing first keeps a repeated Loaded from adding the handler twice.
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
			parent.wTitle.Text = "Select Pipe Type ";

			lblCat.Text = "Category";
			lblSub.Text = "Subcategory";
			lblCom.Text = "Component";
		}
		private void bindControls()
		{
			DataContext = null;
			DataContext = table.config;
		}
	}
}
