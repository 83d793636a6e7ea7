/*
 * Shows the wizard's welcome page. On load it sizes the shared wizard window to 400 by 250, sets
 * the title, and fills the labels and button captions through res.Str.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using ZenbeRel;
using vListData;
using vListReports;

namespace vListWizard
{
	public partial class Page01_Open : Page
	{
		//  Constructors
		public Page01_Open()
		{
			InitializeComponent();

			btnOpen.Click += BtnOpen_Click;
			btnNew.Click += BtnNew_Click;
		}
		//  Buttons

		private void BtnNew_Click(object sender, EventArgs e)
		{
		}
		private void BtnOpen_Click(object sender, EventArgs e)
		{
		}

		//  Window
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			localize();
			DalsaVia.appInfo.wizardWindow.Width = 400f;
			DalsaVia.appInfo.wizardWindow.Height = 250f;
		}

		//  Routines
		private void localize()
		{
			lbl1.Text = res.Str("Welcome to Viking's vList wizard.");
			lbl2.Text = res.Str("This wizard will guide you through the design and calculation of a hydraulic system.");
			lbl3.Text = res.Str("To start a new design, click New");
			lbl4.Text = res.Str("To open an existing design, click Open");
			btnNew.Text = res.Str("New");
			btnOpen.Text = res.Str("Open");

			// The title is assigned directly rather than through res.Str, so it reads the same in
			// every language.
			DalsaVia.appInfo.wizardWindow.wTitle.Text = "vList";
		}
		private void btnNext_Click(object sender, EventArgs e)
		{

		}
	}
}
