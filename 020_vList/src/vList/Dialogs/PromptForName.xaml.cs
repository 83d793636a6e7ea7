/*
 * Dialog that asks for a new name and can show a current one above the input. OK or Enter in the
 * input box stores the typed text in NewName, and Cancel clears it. Callers read NewName after
 * ShowDialog returns.
 */
using System.Windows.Input;
using ZenbeRel;

namespace vList.Dialogs
{
	/// <summary>
	/// Interaction logic for PromptForName.xaml
	/// </summary>
	public partial class PromptForName 
	{
		/// <summary>
		/// Stays empty if the window is closed in any way other than OK or Enter.
		/// </summary>
		public string NewName { get; set; } = "";
		private readonly string currentName = "";

		/// <summary>
		/// CurrentName is only read here and is never written back.
		/// </summary>
		public PromptForName(ref string CurrentName)
		{
			InitializeComponent();
			Icon = res.imageSourceIcon("CM_Icon");

			Title = "Enter schedule name";
			currentName = CurrentName;

			btnOk.MouseUp += new MouseButtonEventHandler(btnOk_MouseUp);
			btnCancel.MouseUp += BtnCancel_MouseUp;
			valNew.PreviewKeyDown += ValNew_PreviewKeyDown;
			Topmost = true;

			localize();
		}

		private void ValNew_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				e.Handled = true;
				NewName = valNew.Text;
				Close();
			}
		}

		private void localize()
		{
			lblOld.Text = res.Str("Current schedule name");
			lblNew.Text = res.Str("New schedule name");
			valOld.Text = currentName;

			// With no current name the old-name row is collapsed and focus goes straight to the
			// input.
			if (currentName == "")
			{
				lblOld.Visibility = valOld.Visibility = System.Windows.Visibility.Collapsed;
				valNew.Focus();
			}
			else if (valOld.IsEnabled == false)
			{
				valNew.Focus();
			}
			else
			{
				valOld.Focus();
			}
			// The input always starts empty, even when a current name is shown.
			valNew.Text = "";
		}
		private void btnOk_MouseUp(object sender, MouseButtonEventArgs e)
		{
			btnOk.Selected = false;
			NewName = valNew.Text;
			Close();
		}

		private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
		{
			btnCancel.Selected = false;
			NewName = "";
			Close();
		}
	}
}
