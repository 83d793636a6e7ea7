/*
 * Preferences page that edits the default sprinkler and node prefixes and two trace options, all
 * stored in configHA. The prefix properties read straight from configHA and validate a value
 * before writing it. When loaded, the page sets itself as DataContext so its bindings reach these
 * properties.
 */
using ControlLib;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using ZenbeRel;
using vCalcData;
using configNameSpace;

namespace vCalc.configuration
{
  /// <summary>
  /// Interaction logic for Page0_Preferences.xaml
  /// </summary>
  public partial class Page0_Preferences : Page
  {
    /// <summary>
    /// A rejected value is not stored, so the getter keeps returning the previous prefix.
    /// </summary>
    public string sprinklerPrefix {
      get { return configHA.sprinklerPrefix; }
      set { writeSprinklerPrefix(value); }
    }

    public string nodePrefix {
      get { return configHA.nodePrefix; }
      set { writeNodePrefix(value); }
    }

    public Page0_Preferences()
    {
      InitializeComponent();
    }

    private void writeSprinklerPrefix(string value)
    {
      // Blank or all-space values are refused with a message. The prefix must also differ from the
      // node prefix, compared as exact strings.
      if (value.Trim() == "")
      {
        MsgBox.Show(res.Str("The sprinkler prefix can not be spaces or blank."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        return;
      }
      if (nodePrefix == value)
      {
        MsgBox.Show(res.Str("The sprinkler prefix can not match the node prefix."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        return;
      }

      configHA.sprinklerPrefix = value;
    }
    private void writeNodePrefix(string value)
    {
      // The same two rules as for the sprinkler prefix, mirrored.
      if (string.IsNullOrWhiteSpace(value))
      {
        MsgBox.Show(res.Str("The node prefix can not be spaces or blank."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        return;
      }
      if (sprinklerPrefix == value)
      {
        MsgBox.Show(res.Str("The node prefix can not match the sprinkler prefix."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
        return;
      }

      configHA.nodePrefix = value;
    }

    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      DataContext = this;
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
    }
    public void localize()
    {
      lblSprinklerPrefix.Text = res.Str("Default sprinkler prefix");
      lblNodePrefix.Text = res.Str("Default node prefix");
      lblAddEndItems.Text = res.Str("Include 1 connector end elements in Trace");
      lblAddThroughTees.Text = res.Str("Include through tees/crosses in Trace");
      // Besides setting texts, this attaches the toggle handlers and shows each toggle as selected
      // when its configHA value is 1. The handlers write 1 when the toggle is selected and 0
      // otherwise.
      btnAddEndItems.Click += BtnAddEndItems_Click;
      btnAddEndItems.Selected = configHA.AddEndItemsToTrace == 1;
      btnAddThroughTees.Click += BtnAddThroughTees_Click;
      btnAddThroughTees.Selected = configHA.AddThroughTeesToTrace == 1;
    }

    private void BtnAddEndItems_Click(object sender, System.EventArgs e)
    {
      configHA.AddEndItemsToTrace = btnAddEndItems.Selected == true ? 1 : 0;
    }
    private void BtnAddThroughTees_Click(object sender, System.EventArgs e)
    {
      configHA.AddThroughTeesToTrace = btnAddThroughTees.Selected == true ? 1 : 0;
    }

  }

}
