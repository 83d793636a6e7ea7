/*
 * Shows and edits program defaults stored in configNameSpace.config_vList: three toggles for
 * line-id rules and non-pipe extraction, and two initial line names. The toggles are written on
 * click as "on" or "off" strings and read back in localize. localize runs on every Loaded, so the
 * page shows the stored config each time it appears. The two names are properties that read and
 * write config directly for XAML binding.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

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
            // Setting DataContext to this page lets bindings to valWeld and valThread resolve
            // against its properties.
            this.DataContext = this;
        }

        /// <summary>
        /// There is no backing field: every get and set goes straight to config, so a value changed
        /// elsewhere is returned on the next read.
        /// </summary>
        public string valWeld
        {
            get
            {
                return configNameSpace.config_vList.initialWeldLineName;
            }
            set
            {
                configNameSpace.config_vList.initialWeldLineName = value;
            }
        }
        public string valThread
        {
            get
            {
                return configNameSpace.config_vList.initialThreadLineName;
            }
            set
            {
                configNameSpace.config_vList.initialThreadLineName = value;
            }
        }
        public Dictionary<string, int> dUnits = new Dictionary<string, int>() { { "Metric", 2 }, { "US Imperial", 1 } };


        void eventsOn()
        {
            btnEnforceUniqueLines.Click += BtnEnforceUniqueLines_Click;
            btnAutoIncrementNewLines.Click += BtnAutoIncrementNewLines_Click;
            btnExtractNonPipes.Click += BtnExtractNonPipes_Click;
        }

        private void BtnExtractNonPipes_Click(object sender, EventArgs e)
        {
            // localize reads any stored value other than "on" back as unselected.
            configNameSpace.config_vList.extractNonPipes = btnExtractNonPipes.Selected ? "on":"off";
        }

        private void BtnAutoIncrementNewLines_Click(object sender, EventArgs e)
        {
            configNameSpace.config_vList.autoIncrementNewLines = btnAutoIncrementNewLines.Selected ? "on" : "off";
        }

        private void BtnEnforceUniqueLines_Click(object sender, EventArgs e)
        {
            configNameSpace.config_vList.enforceUniqueLines = btnEnforceUniqueLines.Selected ? "on" : "off";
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
            lblEnforceUniqueLines.Text = ZenbeRel.res.Str("Enforce unique line ids");
            // Toggle state is refreshed from config here rather than in the constructor, so it is
            // read again on every Loaded.
            btnEnforceUniqueLines.Selected = configNameSpace.config_vList.enforceUniqueLines == "on" ;

            lblAutoIncrementNewLines.Text = ZenbeRel.res.Str("Increment line id when adding");
            btnAutoIncrementNewLines.Selected = configNameSpace.config_vList.autoIncrementNewLines == "on";

            lblExtractNonPipes.Text = ZenbeRel.res.Str("Extract non-pipe elements");
            btnExtractNonPipes.Selected = configNameSpace.config_vList.extractNonPipes == "on";

            lblThread.Text = ZenbeRel.res.Str("Initial thread line name");
            lblWeld.Text = ZenbeRel.res.Str("Initial weld line name");

        }
        void bindControls()
        {

        }
    }
}
