/*
 * Lists pipe-type mappings in a grid and lets the user reassign a mapping's pipe through a modal
 * wizard. reloadDataGrid re-queries mapPipeType.readAllPipeTypes with the show-all toggle state on
 * page load, on a toggle click and after a pipe is chosen. btnPipeType_MouseUp swaps
 * DalsaVia.appInfo.wizardWindow for a new wizard opened on Page90_ChoosePipe, then restores the
 * previous reference after the dialog closes. Unless the choice was canceled, it writes
 * config.PipeCom to the current row.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vListData;
using static vListData.table;
using vListWizard;

namespace vListMapManager.tabs;

/// <summary>
///     Interaction logic for page1.xaml.
/// </summary>
public partial class Page0_MapPipeTypes : Page
{
    private vWizard tempWizardWindow;

    public Page0_MapPipeTypes()
    {
        InitializeComponent();
        bindControls();
        eventsOn();
        DataContext = this;
    }

    #region Events

    private void eventsOn()
    {
        // Detaching first keeps a repeated call from subscribing the click handler twice.
        eventsOff();

        btnShowAll.Click += BtnShowAll_Click;
    }

    private void eventsOff()
    {
        btnShowAll.Click -= BtnShowAll_Click;
    }

    private void BtnShowAll_Click(object sender, EventArgs e)
    {
        reloadDataGrid();
    }


    private void Page_Loaded(object sender, RoutedEventArgs e)
    {
        reloadDataGrid();
        localize();
    }


    private void Page_Unloaded(object sender, RoutedEventArgs e)
    {
    }

    #endregion

    #region Methods

    public void localize()
    {
        lblShowAll.Text = res.Str("Show all mappings");

        hdrPipeType.Header = res.Str("Pipe Type");
        hdrOwner.Header = res.Str("Owner");
    }


    private void bindControls()
    {
        // The toggle starts selected, so the first load passes true to readAllPipeTypes.
        btnShowAll.Selected = true;
    }

    private void reloadDataGrid()
    {
        // Clearing the source first makes the grid drop its old view before the freshly queried
        // one is bound.
        dgvMappings.ItemsSource = null;
        dgvMappings.ItemsSource = mapPipeType.readAllPipeTypes(btnShowAll.Selected).DefaultView;
    }

    private void btnPipeType_MouseUp(object sender, MouseButtonEventArgs e)
    {
        // Keeps the existing wizard reference so it can be put back once the modal dialog returns.
        var tmpWiz = DalsaVia.appInfo.wizardWindow;
        tempWizardWindow = new vWizard();
        DalsaVia.appInfo.wizardWindow = tempWizardWindow;

        tempWizardWindow._mainFrame.Navigate(new Page90_ChoosePipe(tempWizardWindow));
        tempWizardWindow.ShowDialog();
        DalsaVia.appInfo.wizardWindow = tmpWiz;

        // Read after the dialog closes; the grid's current item is the row being reassigned.
        var row = (DataRowView)dgvMappings.CurrentItem;
        // isCanceled is static state on Page90_ChoosePipe, so the outcome is read from the type,
        // not from the wizard instance.
        if (!Page90_ChoosePipe.isCanceled)
            mapPipeType.setPipeGuid(row, config.PipeCom, "lanvozo");
        reloadDataGrid();
    }

    #endregion
}
