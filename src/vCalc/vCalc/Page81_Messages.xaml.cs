/*
 * Shows a messages frame inside a vWizard host window and closes that host when OK is clicked or
 * when fileManager reports a project change. The constructor picks the host: the passed object if
 * it is not null, otherwise vWizard.mainWindow. It also adds a query suffix to the frame URI that
 * tells the frame which kind of host it sits in. The projectChangedEvent subscription is added at
 * construction and removed on Unloaded. Window_Loaded removes and then re-adds it.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using vCalc.helpers;

namespace vCalc
{
	/// <summary>
	/// Interaction logic for Page81_Messages.xaml
	/// </summary>
	public partial class Page81_Messages : Page
	{
		private vWizard parent = DalsaVia.appInfo.wizardWindow;
		public Page81_Messages(object obj)
		{
			this.InitializeComponent();
			// With a host object the frame URI ends in "?wiz", otherwise in "?mainWindowTab".
			string prefix = (obj != null)
							? "?wiz"
							: "?mainWindowTab";
			// A non-null obj that is not a vWizard makes this cast throw InvalidCastException.
			parent = (obj != null)
				? (vWizard)obj : (vWizard)vWizard.mainWindow;

			frameMessages.Source = new Uri("../../tabs/frames/frame messages.xaml" + prefix, UriKind.Relative);

			eventsOn();
		}

		private void eventsOn()
		{
            btnOk.Click += BtnOk_Click;
            // A project change closes this page's host window. The handler is removed when the
            // page unloads, so the subscription does not stay after the window closes.
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Unloaded += Page_Unloaded;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
			// The null arguments are harmless because BtnOk_Click never reads sender or e.
			BtnOk_Click(null, null);
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            parent?.Close();
            // After this, the null-conditional makes a second call skip Close, for example OK
            // clicked after a project change has already closed the host.
            parent = null;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// Removing first means a page that unloaded and loaded again ends with exactly one
			// subscription, not two.
			fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
			fileManager.projectChangedEvent += FileManager_projectChangedEvent;
			localize();
		}

		void localize()
		{
			parent.wTitle.Text = ZenbeRel.res.Str("Current messages");
			btnOk.Text = "Ok";
		}
	}
}
