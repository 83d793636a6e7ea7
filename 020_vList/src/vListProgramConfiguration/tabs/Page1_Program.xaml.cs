/*
 * Program settings page. It binds the language and length-keypad combo boxes and several toggles,
 * and each change writes straight to a static config_vList property. Toggles are stored as
 * "on"/"off" strings, except showAllColumns, which is a bool. localize sets the label texts and
 * also reloads every toggle from configuration; it runs on Page_Loaded and after each language
 * change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace vListProgramConfiguration.tabs;

/// <summary>
///     Interaction logic for page1.xaml.
/// </summary>
public partial class Page1_Program : Page
{
    /// <summary>
    /// Maps display names to culture codes; choosing "Español" stores "es".
    /// </summary>
    private static readonly Dictionary<string, string> LanguageItems = new()
    {
        { "English", "en" },
        { "Español", "es" }
    };

    public Page1_Program()
    {
        InitializeComponent();
        bindControls();
        // Runs after bindControls, so the initial selections made there raise no handlers and
        // write nothing back to configuration.
        eventsOn();
    }

    private void eventsOn()
    {
        btnPipDetails.Click += BtnPipDetails_Click;
        cbxLengthKeypadType.SelectionChanged += CbxLengthKeypadType_SelectionChanged;
        btn300.Click += Btn300_Click;
        btn45.Click += Btn45_Click;
        btnUseImp.Click += BtnUseImp_Click;
        cbxLanguage.SelectionChanged += CbxLanguage_SelectionChanged;
    }

    private void CbxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a null or empty selection, so no culture change is attempted.
        if (cbxLanguage.SelectedValue is not string s || string.IsNullOrEmpty(s)) return;
        configNameSpace.config_vList.language = s;
        res.setCulture(s, true, false);
        // Re-applies this page's labels in the newly set culture.
        localize();
    }

    private void BtnUseImp_Click(object sender, EventArgs e)
    {
        configNameSpace.config_vList.UseImp = btnUseImp.Selected ? "on" : "off";
    }


    private void Btn45_Click(object sender, EventArgs e)
    {
        configNameSpace.config_vList.ShowOutAt45 = btn45.Selected ? "on" : "off";
    }

    private void Btn300_Click(object sender, EventArgs e)
    {
        configNameSpace.config_vList.Include300 = btn300.Selected ? "on" : "off";
    }

    private void CbxLengthKeypadType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The SelectedValue is the Key of a dLengthKeypadType entry, so those keys must be int for
        // this unboxing cast.
        configNameSpace.config_vList.LengthKeyPadType = (int)cbxLengthKeypadType.SelectedValue;
    }

    private void BtnPipDetails_Click(object sender, EventArgs e)
    {
        configNameSpace.config_vList.showAllColumns = btnPipDetails.Selected;
    }


    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        localize();
    }

    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
    }

    public void localize()
    {
        lblPipeDetails.ToolTip = btnPipDetails.ToolTip =
            "Show additional columns in grids";
        lblPipeDetails.Text = res.Str("Show all columns");
        // Because localize re-reads configuration, each call resets the toggles to their stored
        // values.
        btnPipDetails.Selected = configNameSpace.config_vList.showAllColumns;
        var partialLang = res.Str("Selectlanguage");
        // When res.Str returns the key unchanged because no translation exists, the spaced English
        // text is shown instead.
        lblLanguage.Text = partialLang == "Selectlanguage" ? "Select language" : partialLang;

        lblLengthKeypadType.Text = "Length input key pad type";
        lbl300.ToolTip = btn300.ToolTip = "Show 300# fittings";
        lbl300.Text = "Include 300# fittings";
        btn300.Selected = configNameSpace.config_vList.Include300 == "on";

        lbl45.ToolTip = btn45.ToolTip = " Show 45 degree angles for outlets/make on fittings";
        lbl45.Text = "Enable outlets on 45";
        btn45.Selected = configNameSpace.config_vList.ShowOutAt45 == "on";


        btnUseImp.ToolTip = txtUseImp.ToolTip =
            "When importing outlets from Revit, use imported or domestic first.";
        txtUseImp.Text = "Use imported outlets";
        btnUseImp.Selected = configNameSpace.config_vList.UseImp == "on";
    }

    private void bindControls()
    {
        // Items are KeyValuePair entries: the name (Key) is displayed and the code (Value) is
        // selected.
        cbxLanguage.ItemsSource = LanguageItems;
        cbxLanguage.DisplayMemberPath = "Key";
        cbxLanguage.SelectedValuePath = "Value";
        cbxLanguage.SelectedValue = configNameSpace.config_vList.language;

        cbxLengthKeypadType.ItemsSource = configNameSpace.config_vList.dLengthKeypadType;
        // The roles are the reverse of the language box: Key is the stored value and Value is the
        // displayed text.
        cbxLengthKeypadType.SelectedValuePath = "Key";
        cbxLengthKeypadType.DisplayMemberPath = "Value"; // to display
        cbxLengthKeypadType.SelectedValue = configNameSpace.config_vList.LengthKeyPadType;
    }
}
