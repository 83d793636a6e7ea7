/*
 * Edits project defaults for line handling. Three toggle buttons map to config_vList settings
 * stored as the strings "on" or "off", and two text properties read and write the initial thread
 * and weld line names. The toggle handlers are wired in the constructor and each click writes the
 * button's state back to config. On every Loaded, localize refreshes the label texts and each
 * toggle's Selected state from config. The page is its own DataContext, so XAML bindings can reach
 * valWeld and valThread.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using configNameSpace;
using ZenbeRel;
using BelsaVia;
using ControlLib;
using m;

namespace vListProgramConfiguration.tabs
{
    /// <summary>
    /// Interaction logic for Page0_Defaults.xaml
    /// </summary>
    public partial class Page0_Defaults : Page
    {
        public Page0_Defaults()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
            // With the page as DataContext, XAML bindings resolve against its public properties,
            // such as valWeld and valThread.
            this.DataContext = this;
        }
        private void eventsOn()
        {
            btnEnforceUniqueLines.Click += BtnEnforceUniqueLines_Click;
            btnAutoIncrementNewLines.Click += BtnAutoIncrementNewLines_Click;
            btnExtractNonPipes.Click += BtnExtractNonPipes_Click;
        }

        private void BtnExtractNonPipes_Click(object sender, EventArgs e)
        {
            // Only "on" or "off" is ever written here, and localize treats anything other than
            // exactly "on" as unselected.
            config_vList.extractNonPipes = btnExtractNonPipes.Selected ? "on" : "off";
        }

        private void BtnAutoIncrementNewLines_Click(object sender, EventArgs e)
        {
            config_vList.autoIncrementNewLines = btnAutoIncrementNewLines.Selected ? "on" : "off";
        }

        private void BtnEnforceUniqueLines_Click(object sender, EventArgs e)
        {
            config_vList.enforceUniqueLines = btnEnforceUniqueLines.Selected ? "on" : "off";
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
            lblEnforceUniqueLines.Text = res.Str("Enforce unique line ids");
            // The comparison is exact and case-sensitive, so "On" or an empty value shows as
            // unselected.
            btnEnforceUniqueLines.Selected = (config_vList.enforceUniqueLines == "on");
            lblAutoIncrementNewLines.Text = res.Str("Increment line id when adding");
            btnAutoIncrementNewLines.Selected = (config_vList.autoIncrementNewLines == "on");
            lblExtractNonPipes.Text = res.Str("Extract non-pipe elements");
            btnExtractNonPipes.Selected = (config_vList.extractNonPipes == "on");
            lblThread.Text = res.Str("Initial thread line name");
            lblWeld.Text = res.Str("Initial weld line name");
        }
        private void bindControls()
        {
        }

        /// <summary>
        /// No change notification is raised, so a bound control shows changes made to config
        /// elsewhere only when it reads the property again.
        /// </summary>
        public string valWeld
        {
            get { return config_vList.initialWeldLineName; } 
            set
            {
                config_vList.initialWeldLineName = value;
            }
        }

        public string valThread
        {
            get { return config_vList.initialThreadLineName; } 
            set
            {
                config_vList.initialThreadLineName = value;
            }
        }

        /// <summary>
        /// Maps unit-system labels to numeric codes, with Metric mapped to 2 and US Imperial to 1.
        /// </summary>
        public Dictionary<string, int> dUnits = new Dictionary<string, int>()
        {
            { "Metric", 2 },
            { "US Imperial", 1 }
        };
    }
}
