/*
 * A start page for the wizard: the New and Open buttons are wired to click handlers that do
 * nothing yet. When Window_Loaded runs, it fills the logo, labels and button captions through the
 * resource lookup and sizes the host window to 400 by 250.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace vCalc
{
	/// <summary>
	/// Interaction logic for Page01 Open.xaml
	/// </summary>
	public partial class Page01_Open : Page
	{
		/// <summary>
		/// The cast takes the static mainWindow as a vWizard; Window_Loaded and localize resize and
		/// retitle this window.
		/// </summary>
		private vWizard mainForm = (vWizard)vCalc.vWizard.mainWindow;
		private vWizard f = DalsaVia.appInfo.wizardWindow;
		public Page01_Open()
		{
			InitializeComponent();

			// Wire up Button events
			btnOpen.Click += btnOpen_Click;
            btnNew.Click += btnNew_Click;
		}

		private void btnNew_Click(object sender, EventArgs e)
		{
		}
		
		private void btnOpen_Click(object sender, EventArgs e)
		{
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
			mainForm.Width = 400;
			mainForm.Height = 250;
        }


		void localize()
		{
			imgLogo.Source = ZenbeRel.res.imageSource("vikingSplash");
			lbl1.Text = ZenbeRel.res.Str("Welcome to Viking's vCalc wizard.");
			lbl2.Text = ZenbeRel.res.Str("This wizard will guide you through the design and calculation of a hydraulic system.");
			lbl3.Text = ZenbeRel.res.Str("To start a new design, click New");
			lbl4.Text = ZenbeRel.res.Str("To open an existing design, click Open");
			btnNew.Text=ZenbeRel.res.Str("New");
			btnOpen.Text=ZenbeRel.res.Str("Open");
			// The title comes from configHA rather than from the resource lookup, so it is not
			// passed through Str.
			mainForm.wTitle.Text = configNameSpace.configHA.title;
		}

		private void btnNext_Click(object sender, EventArgs e)
		{

		}
	}
}
