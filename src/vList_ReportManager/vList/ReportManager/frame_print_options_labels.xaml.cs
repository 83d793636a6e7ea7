/*
 * Turns the welded and threaded label toggles and the four range boxes into integer flags and
 * range bounds on the shared Options.opt. Every click or text change ends in getOnOff, which
 * resets the bounds to 0 and writes each flag as 1 or 0 from the toggles. It then lets non-empty
 * range text switch its label group back on. Before that recompute, the click handlers keep the
 * toggles consistent: turning a group off clears its dependents, and an All toggle empties and
 * locks its range boxes. Handlers are attached on load, detached on unload, and typing in the
 * range boxes is limited to digits.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ControlLib;
using vListReports.reports.common;
using ZenbeRel;

namespace vList.ReportManager
{
  public partial class Frame_Print_Options_Labels : Page
  {
    public Frame_Print_Options_Labels()
    {
      InitializeComponent();

      // Both label groups start on with no range, so the range boxes start disabled to match.
      btnWelded.Selected     = true;
      btnThreaded.Selected   = true;
      btnWAll.Selected       = true;
      btnTAll.Selected       = true;

      tbTFrom.IsEnabled               = false;
      tbTTo.IsEnabled                 = false;
      tbWFrom.IsEnabled               = false;
      tbWTo.IsEnabled                 = false;

      btnNipples.Selected    = false;
      btnSepNipples.Selected = false;
      btnSepWeld.Selected    = false;
      // Writes the initial toggle state into Options.opt at construction, before Loaded attaches
      // any handler.
      getOnOff();
    }
    //************************************************************************************
    private void eventsOn()
    {
      // Detaching first means a repeated Loaded leaves exactly one subscription per event.
      eventsOff();
      btnNipples.Click          += BtnNipples_Click;
      btnWelded.Click           += BtnWelded_Click;
      btnThreaded.Click         += BtnThreaded_Click;
      btnSepNipples.Click       += BtnSepNipples_Click;
      btnSepWeld.Click          += BtnSepWeld_Click;
      btnTAll.Click             += BtnTAll_Click;
      btnWAll.Click             += BtnWAll_Click;

      // All four range boxes share one filter that rejects typed non-digit text.
      tbWFrom.PreviewTextInput        += NumberValidationTextBox;
      tbTFrom.PreviewTextInput        += NumberValidationTextBox;
      tbWTo.PreviewTextInput          += NumberValidationTextBox;
      tbTTo.PreviewTextInput          += NumberValidationTextBox;

      // Each text handler only recomputes, so typing or clearing a bound updates Options.opt at
      // once.
      tbWFrom.TextChanged             += TbWFrom_TextChanged;
      tbWTo.TextChanged               += TbWTo_TextChanged;
      tbTFrom.TextChanged             += TbTFrom_TextChanged;
      tbTTo.TextChanged               += TbTTo_TextChanged;

    }

    private void TbTTo_TextChanged(object sender, TextChangedEventArgs e)
    {
      getOnOff();
    }

    private void TbTFrom_TextChanged(object sender, TextChangedEventArgs e)
    {
      getOnOff();
    }

    private void TbWTo_TextChanged(object sender, TextChangedEventArgs e)
    {
      getOnOff();
    }

    private void TbWFrom_TextChanged(object sender, TextChangedEventArgs e)
    {
      getOnOff();
    }
    //************************************************************************************
    private void BtnThreaded_Click(object sender, EventArgs e)
    {
      // Turning Threaded on resets it to All with empty, locked range boxes. Turning it off also
      // clears All, Include Nipples and Separate Nipples.
      if (btnThreaded.Selected)
      {
        btnTAll.Selected   = true;
        // Clearing a box that held text fires its TextChanged handler, so getOnOff may run for
        // each box before the explicit call below.
        tbTFrom.Text       = null;
        tbTTo.Text         = null;
        tbTFrom.IsEnabled  = false;
        tbTTo.IsEnabled    = false;
      }
      else
      {
        btnTAll.Selected            = false;
        btnNipples.Selected         = false;
        btnSepNipples.Selected      = false;
        tbTFrom.Text                = null;
        tbTTo.Text                  = null;
      }
      getOnOff();
    }
    //************************************************************************************
    private void BtnWAll_Click(object sender, EventArgs e)
    {
      // With All on, the boxes are emptied and locked. With All off, they are unlocked for a
      // From/To range but left empty.
      if (btnWAll.Selected)
      {
        tbWFrom.Text            = null;
        tbWTo.Text              = null;

        tbWFrom.IsEnabled       = false;
        tbWTo.IsEnabled         = false;
      }
      else
      {
        tbWFrom.IsEnabled       = true;
        tbWTo.IsEnabled         = true;
      }

      getOnOff();
    }
    //************************************************************************************
    private void BtnTAll_Click(object sender, EventArgs e)
    {
      // Mirrors the welded All handler for the threaded range boxes.
      if (btnTAll.Selected)
      {
        tbTFrom.Text      = null;
        tbTTo.Text        = null;

        tbTFrom.IsEnabled = false;
        tbTTo.IsEnabled   = false;
      }
      else
      {
        tbTFrom.IsEnabled = true;
        tbTTo.IsEnabled   = true;
      }

      getOnOff();
    }
    //************************************************************************************
    private void BtnSepWeld_Click(object sender, EventArgs e)
    {
      // Only the flag changes here, so a recompute is all that is needed.
      getOnOff();
    }
    //************************************************************************************
    private void BtnSepNipples_Click(object sender, EventArgs e)
    {
      getOnOff();
    }
    //************************************************************************************
    private void BtnWelded_Click(object sender, EventArgs e)
    {
      // Welded mirrors Threaded: turning it on restores an unrestricted, locked range, and turning
      // it off clears All and Separate Non-Welded.
      if (btnWelded.Selected)
      {
        btnWAll.Selected          = true;
        tbWFrom.Text              = null;
        tbWTo.Text                = null;
        tbWFrom.IsEnabled         = false;
        tbWTo.IsEnabled           = false;
      }
      else
      {
        btnWAll.Selected          = false;
        btnSepWeld.Selected       = false;
        tbWFrom.Text              = null;
        tbWTo.Text                = null;
      }
      getOnOff();
    }
    //************************************************************************************
    private void BtnNipples_Click(object sender, EventArgs e)
    {
      // Separate Nipples is cleared whenever Include Nipples is switched off; switching Include
      // Nipples on leaves Separate Nipples as it was.
      if (!btnNipples.Selected)
      {
        btnSepNipples.Selected    = false;
      }
      getOnOff();
    }
    //************************************************************************************
    private void eventsOff()
    {
      // This must list the same handlers as eventsOn, so that Unloaded leaves none attached.
      btnNipples.Click          -= BtnNipples_Click;
      btnWelded.Click           -= BtnWelded_Click;
      btnThreaded.Click         -= BtnThreaded_Click;
      btnSepNipples.Click       -= BtnSepNipples_Click;
      btnSepWeld.Click          -= BtnSepWeld_Click;
      btnTAll.Click             -= BtnTAll_Click;
      btnWAll.Click             -= BtnWAll_Click;

      tbWFrom.PreviewTextInput        -= NumberValidationTextBox;
      tbTFrom.PreviewTextInput        -= NumberValidationTextBox;
      tbWTo.PreviewTextInput          -= NumberValidationTextBox;
      tbTTo.PreviewTextInput          -= NumberValidationTextBox;

      tbWFrom.TextChanged             -= TbWFrom_TextChanged;
      tbWTo.TextChanged               -= TbWTo_TextChanged;
      tbTFrom.TextChanged             -= TbTFrom_TextChanged;
      tbTTo.TextChanged               -= TbTTo_TextChanged;    
    }
    //************************************************************************************
    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
      localize();
      bindControls();
      eventsOn();
    }
    //************************************************************************************
    private void bindControls()
    {
      DataContext       = Options.opt;
    }
    //************************************************************************************
    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
      eventsOff();
    }
    //************************************************************************************
    public void localize(string name = "")
    {
      // These texts are set as fixed strings, and the name parameter is not used.
      lblOptType.Text               = "Optimization Type";
      lblOptType.ToolTip            = "Select the method for the project's optimization of pipes.";
      lblAll.Text                   = "All";
      lblAll.ToolTip                = "When selected, all Welded Labels will be included in the Welded Label Set";
      lblNipples.Text               = "Include Nipples";
      lblNipples.ToolTip            = "When selected, Nipple labels will be included in Threaded Label Set";
      lblSepNipples.Text            = "Separate Nipples";
      lblSepNipples.ToolTip         = "When selected, Nipple Labels will appear at the end of the Threaded Label Set";
      lblSepWeld.Text               = "Separate Non-Welded";
      lblSepWeld.ToolTip            = "When selected, Non-Weld pipe labels will appear at the end of the Welded Label Set";
      lblTAll.Text                  = "All";
      lblTAll.ToolTip               = "When selected, all Threaded Labels will be included in the Threaded Label Set";
      lblThreaded.Text              = "Threaded";
      lblThreaded.ToolTip           = "When selected, Threaded Labels will be included in the Label Output";
      lblWelded.Text                = "Welded";
      lblWelded.ToolTip             = "When selected, Welded Labels will be included in the Label Output";

      tbTFrom.ToolTip               = "Enter a number here to apply a range to Threaded Labels";
      tbTTo.ToolTip                 = "Enter a number here to apply a range to Threaded Labels";
      tbWFrom.ToolTip               = "Enter a number here to apply a range to Welded Labels";
      tbWTo.ToolTip                 = "Enter a number here to apply a range to Welded Labels";
    }
    //************************************************************************************
    private void getOnOff()
    {
      // The bounds are reset on every call, so a box that was emptied leaves 0 rather than its
      // previous value.
      Options.opt.wFrom             = 0;
      Options.opt.wTo               = 0;
      Options.opt.tFrom             = 0;
      Options.opt.tTo               = 0;

      // Each label group sets two flags together from its toggle. The range flags are the inverse
      // of the matching All toggle, and hangers are always switched off here.
      Options.opt.doThreadLabels    = ((bool)      btnThreaded.Selected)     ? 1:0;
      Options.opt.doThreaded        = ((bool)      btnThreaded.Selected)     ? 1:0;
      Options.opt.doSepNipples      = ((bool)      btnSepNipples.Selected)   ? 1:0;
      Options.opt.doSepWelded       = ((bool)      btnSepWeld.Selected)      ? 1:0;
      Options.opt.doNipples         = ((bool)      btnNipples.Selected)      ? 1:0;
      Options.opt.doWeldLabels      = ((bool)      btnWelded.Selected)       ? 1:0;
      Options.opt.doWelded          = ((bool)      btnWelded.Selected)       ? 1:0;
      Options.opt.doWeldRange       = (!(bool)     btnWAll.Selected)         ? 1:0;
      Options.opt.doThreadRange     = (!(bool)     btnTAll.Selected)         ? 1:0;
      Options.opt.doHangers         = 0;

      // With All off, the group's flags drop to 0 until a bound is entered below. For example,
      // Threaded on, All off and both boxes empty gives doThreadRange 1 but doThreaded and
      // doThreadLabels 0.
      if (!btnTAll.Selected)
      {
        Options.opt.doThreaded      = 0;
        Options.opt.doThreadLabels  = 0;
      }

      if (!btnWAll.Selected)
      {
        Options.opt.doWelded        = 0;
        Options.opt.doWeldLabels    = 0;
      }

      // Any non-blank bound turns its group back on. Text that fails to parse, such as a number
      // beyond int.MaxValue, stores 0 but still sets the flags. For example, From "5" with To
      // empty gives wFrom 5, wTo 0 and doWelded 1.
      if (tbWFrom.Text.Trim().Length > 0)
      {
        Options.opt.wFrom           = int.TryParse(tbWFrom.Text.Trim(), out int wFrom) ? wFrom : 0;
        Options.opt.doWelded        = 1;
        Options.opt.doWeldLabels    = 1;
      }

      if (tbWTo.Text.Trim().Length > 0)
      {
        Options.opt.wTo             = int.TryParse(tbWTo.Text.Trim(), out int wTo) ? wTo : 0;
        Options.opt.doWelded        = 1;
        Options.opt.doWeldLabels    = 1;
      }

      // The threaded bounds follow the same rule. For example, From "10" and To "20" give tFrom
      // 10, tTo 20, and both threaded flags set to 1.
      if (tbTFrom.Text.Trim().Length > 0)
      {
        Options.opt.tFrom           = int.TryParse(tbTFrom.Text.Trim(), out int tFrom) ? tFrom : 0;
        Options.opt.doThreaded      = 1;
        Options.opt.doThreadLabels  = 1;
      }

      if (tbTTo.Text.Trim().Length > 0)
      {
        Options.opt.tTo             = int.TryParse(tbTTo.Text.Trim(), out int tTo) ? tTo : 0;
        Options.opt.doThreaded      = 1;
        Options.opt.doThreadLabels  = 1;
      }

      // With the first optimization type selected and nipples excluded, Separate Nipples is forced
      // off in both the toggle and Options.opt. With any other type it keeps its state.
      if (cbxOptimizationType.SelectedIndex == 0 && Options.opt.doNipples == 0)
      {
        btnSepNipples.Selected      = false;
        Options.opt.doSepNipples    = 0;
      }
    }
    //************************************************************************************
    private void NumberValidationTextBox(object sender, TextCompositionEventArgs e)
    {
      // The pattern matches any run of non-digits, so marking the event handled drops that input
      // while digits pass. A minus sign or decimal point is rejected too, so only non-negative
      // whole numbers can be typed.
      Regex regex                   = new Regex("[^0-9]+");
      e.Handled                     = regex.IsMatch(e.Text);
    }
  }
}
