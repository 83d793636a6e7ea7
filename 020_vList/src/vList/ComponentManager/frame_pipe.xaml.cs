/*
 * Lists the pipe sizes (diameter and part number) of the currently selected component in the
 * dgvPipe grid, with a location page in a frame. Page_Loaded sets the headers, loads the rows and
 * subscribes to the localization, choice-change, configuration-change and cell-edit events, and
 * Page_Unloaded removes them. A committed cell edit is written back through table.componentPipe
 * and the grid is then reloaded. The grid also reloads on a configuration change or when a
 * pipe-type component becomes active.
 */
using System;
using System.Collections.Generic;
using System.Data;

using System.Windows;
using System.Windows.Controls;

using FenmeRia;
using BelsaVia;
using ZenbeRel;

using vListData;

using vList.Properties;
using vList.windows;
using vList.helpers;

using Zenvizo;
using vListRevit;
using vList.RevitCmdNameSpace;

namespace vList.ComponentManager 
{
    /// <summary>
    /// Interaction logic for frame_pipe.xaml
    /// </summary>
    public partial class frame_pipe : Page
    {

        public frame_pipe()
        {
            InitializeComponent();

            // The path climbs three folders to reach the shared frames directory.
            frameLocation.Source = new Uri(@"../../../frames/frame location.xaml", UriKind.Relative);
        }

        #region methods

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            ComponentMgr.activeChoiceChangedEvent -= ComponentMgr_activeChoiceChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent -= config_vList_configurationChangedEvent;
            // The grid's own edit handler is switched with the shared events, so edits are only
            // written while the page is loaded.
            dgvPipe.CellEditEnding -= DgvPipe_CellEditEnding;
        }

        private void eventsOn()
        {
            eventsOff();
            res.localizationEvent += localize;
            ComponentMgr.activeChoiceChangedEvent += ComponentMgr_activeChoiceChangedEvent;
            configNameSpace.config_vList.configurationChangedEvent += config_vList_configurationChangedEvent;
            dgvPipe.CellEditEnding += DgvPipe_CellEditEnding;
        }

        private void config_vList_configurationChangedEvent(string config)
        {
            bindControls();
        }

        private void DgvPipe_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e) 
        {
            // Only a committed edit is written; a cancelled one, such as one ended with Escape, is
            // dropped.
            if (e.EditAction == DataGridEditAction.Cancel)
                return;

            // These casts require rows that come from a DataView and a column whose editor is a
            // TextBox. Any other editor throws InvalidCastException here.
            DataRow line = ((DataRowView)e.Row.Item).Row;
            string value = ((TextBox)e.EditingElement).Text;

            // The handler writes the edited text into the row through the table layer, then
            // reloads so the grid shows the values as stored.
            vListData.table.componentPipe.setLineFieldValue(line, value);

            bindControls();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
            bindControls();
            eventsOn();

            return;
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {
            lblPipeTitle.Text = res.Str("Pipe ");

            // The {0} placeholder in the localized text receives the inch unit label.
            hdrPipeSize.Header = string.Format(res.Str("Diameter [{0}]"),
                ConvertMetricImperial.strInch);
            hdrPartNumber.Header = "Part Number";
        }

        private void bindControls()
        {
            // Rows come from the component whose GID the data layer currently holds, so the grid
            // follows that selection rather than any state of this page.
            dgvPipe.ItemsSource = (System.Collections.IEnumerable)table.componentPipe.readAllSizesForPipe(vListData.table.components.GID);
        }

        private void ComponentMgr_activeChoiceChangedEvent(ComponentMgr.ActiveChoice activeChoice)
        {
            // Category and CategoryMember leave the grid untouched. Component reloads only for the
            // four pipe category types checked below. Any other type breaks out early and keeps
            // the rows already shown.
            switch (activeChoice)
            {
                case ComponentMgr.ActiveChoice.Category:
                case ComponentMgr.ActiveChoice.CategoryMember:
                    break;
                case ComponentMgr.ActiveChoice.Component:
                    Category.eCategoryType categoryType = (Category.eCategoryType)table.category.ECategoryType;

                    if ((categoryType != Category.eCategoryType.Pipe_Insulation) &&
                        (categoryType != Category.eCategoryType.Pipe_Type) &&
                        (categoryType != Category.eCategoryType.System_Pipe_Insulation) &&
                        (categoryType != Category.eCategoryType.System_Pipe_Type))
                    {
                        break;
                    }

                    bindControls();

                    break;
            }
        }
        #endregion
    }
}
