/*
 * Sizes and places the wizard window for line creation, hosts the createLines frame, and stores
 * the given InterfacePaths in the static currentPipeLine. Only the most recently built page stays
 * subscribed to vWizard.wizardEvent. A "closing" event records the window position so the next
 * instance opens in the same place, and "stocklistdone" closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ControlLib;
using RevitTraceInterface;
using Autodesk.Revit.DB;
using FenmeRia;
using vListData;

namespace vListWizard
{
	public partial class Page50_CreateLine : Page
	{
		static double startupX = 0;
		static double startupY = 0;
		public static InterfacePaths currentPipeLine;
		static Page50_CreateLine subscribedPage;

		//  Constructors
		public Page50_CreateLine(object extraData)
		{
			DalsaVia.appInfo.wizardWindow.Width = 300f;
			DalsaVia.appInfo.wizardWindow.Height = 450f;

			InitializeComponent();

			// Both zero means no position has been saved yet, so the first window opens centred.
			if (startupX == 0 && startupY == 0)
			{
				DalsaVia.appInfo.wizardWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
			}
			else
			{
				DalsaVia.appInfo.wizardWindow.WindowStartupLocation = WindowStartupLocation.Manual;
				DalsaVia.appInfo.wizardWindow.Top = startupY;
				DalsaVia.appInfo.wizardWindow.Left = startupX;
			}

			currentPipeLine = (InterfacePaths)extraData;

			frameCreateLines.Source = new Uri("../../frames/frame createLines.xaml", UriKind.Relative);

			// Detaches the previous instance so an older page does not also handle events meant
			// for this one.
			if (subscribedPage != null)
				vWizard.wizardEvent -= subscribedPage.VWizard_wizardEvent;
			vWizard.wizardEvent -= VWizard_wizardEvent;
			vWizard.wizardEvent += VWizard_wizardEvent;
			subscribedPage = this;
		}
		//  Events

		private void VWizard_wizardEvent(string action, object obj1 = null, object obj2 = null)
		{
			if (action == "stocklistdone")
			{
				DalsaVia.appInfo.wizardWindow?.close();
			}
			else if (action == "closing")
			{
				try
				{
					// obj1 is taken as Top and obj2 as Left; if either cast fails, the empty catch
					// keeps the last saved position.
					startupY = (double)obj1;
					startupX = (double)obj2;
				}
				catch { }
			}
		}

		//  Window
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
		}
		private void Window_UnLoaded(object sender, RoutedEventArgs e)
		{
		}
	}
}
