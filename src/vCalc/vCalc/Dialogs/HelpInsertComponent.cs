/*
 * Help window that shows a localized image and title for inserting a component, with an OK button
 * that only closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;

namespace vCalc.Dialogs
{
	/// <summary>
	/// Interaction logic for HelpInsertComponent.xaml
	/// </summary>
	public partial class HelpInsertComponent : Window
	{
		public HelpInsertComponent()
		{
			this.InitializeComponent();
			this.imgHelp.Source = res.imageSource("insertComponent");
			this.btnOk.Text = res.Str("OK");
			this.Icon = res.imageSourceIcon("CM_Icon");
			this.Title = res.Str("Insert Component Help");
			btnOk.Click += BtnOk_Click;
		}
		private void BtnOk_Click(object sender, EventArgs e)
		{
			this.Close();
		}
	}
}
