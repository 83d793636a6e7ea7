/*
 * Shows a topmost, screen-centred dialog listing the flex pipe lengths that
 * `table.eqlCurve.readForPopup` returns for one component GID. On Next, it stores the chosen
 * length in `flexlen` and appends a GID/length pair to `table.pipes.FlexGidLen` before closing.
 * `validFlexComponent` becomes false when the lookup found no lengths. The constructor stores the
 * GID before `bindControls` runs, because the lookup reads it.
 */
using ControlLib;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenbeRel;
using FenmeRia;
using vCalcData;
using configNameSpace;

namespace vCalc.tabs;

/// <summary>
///     Interaction logic for tab02 prompt flex length.xaml
/// </summary>
public partial class PromptForFlexLength : Window
{
    public string flexGid;
    public double flexlen { get; internal set; }
    public bool validFlexComponent = true;


    public PromptForFlexLength(string flexGID)
    {
        flexGid = flexGID;
        var screenPos = Mouse.GetPosition(DalsaVia.appInfo.mainWindow);

        InitializeComponent();
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Topmost = true;

        localize();
        bindControls();
        eventsOn();
    }

    private void eventsOn()
    {
        res.localizationEvent += localize;
        // Unsubscribing on close stops the shared localization event from calling into this window
        // after it has gone.
        Closed += (s, e) => res.localizationEvent -= localize;
        btnOk.Click += BtnOk_Click;
    }

    private void BtnOk_Click(object sender, EventArgs e)
    {
        flexlen = (double)cbxSiz.SelectedValue;
        // Each pair is written as the GID, `qtyIdxSeperator`, the length with two decimals, then
        // `pairSeperator`; a length of 1.5 becomes "1.50". Pairs from repeated prompts accumulate
        // in the same string.
        table.pipes.FlexGidLen += flexGid + configHA.qtyIdxSeperator + flexlen.ToString("N2") + configHA.pairSeperator;

        Close();
    }

    private void localize(string name = "")
    {
        lbl1.Text = res.Str("Select a flex pipe length and tap Next.");
        lblsiz.Text = res.Str("Flex pipe length");
        btnOk.Text = res.Str("Next");
        Icon = res.imageSourceIcon("viking1");
        Title = res.Str("Select length");
    }

    private void bindControls()
    {
        var lens = table.eqlCurve.readForPopup(flexGid);
        // An empty lookup leaves the combo box with nothing to select.
        validFlexComponent = lens.Count > 0;
        cbxSiz.ItemsSource = lens;
        cbxSiz.DisplayMemberPath = "Value";
        cbxSiz.SelectedValuePath = "Key";
        cbxSiz.SelectedIndex = 0;
    }

    private void PromptForDiameter_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }

        // Pass on to base for other behaviors.
        base.OnKeyDown(e);
    }
}
