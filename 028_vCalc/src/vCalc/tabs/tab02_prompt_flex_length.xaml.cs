/*
 * Dialog that asks for the length of one flex pipe, identified by a gid string. The constructor
 * fills a combo box with the lengths found for that gid, keyed by numeric length and shown by
 * text. Pressing the button stores the chosen length in flexlen, appends a gid-and-length pair to
 * the shared pipes table's FlexGidLen string, and closes. Callers read validFlexComponent to learn
 * whether any length existed, and flexlen for the choice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using vCalcData;
using VikingControls;
using vCalc.factory;
using CommonCmdNameSpace;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using configNameSpace;
using ControlLib;
using System.Drawing;
using WinForms = System.Windows.Forms;

namespace vCalc.tabs
{
    /// <summary>
    /// Interaction logic for PromptForFlexLength.xaml
    /// </summary>
    public partial class PromptForFlexLength : Window
    {
        public string flexGid = "";
        public double flexlen { get; internal set; } = 0d;
        public bool validFlexComponent = true;

        public PromptForFlexLength(string flexGID)
        {
            flexGid = flexGID;

            System.Windows.Point mousePointInPopupSpace = Mouse.GetPosition(DalsaVia.appInfo.mainWindow);
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
           
            this.Topmost = true;
            localize();
            bindControls();
            eventsOn();
        }

        #region Events

        private void eventsOn()
        {
            // Re-localizes when the language changes; the handler is removed on Closed so the
            // event does not keep a closed dialog alive.
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);
            this.Closed += (s, e) => ZenbeRel.res.localizationEvent -= localize;
            btnOk.Click += BtnOk_Click;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            
            // SelectedValue is the dictionary key, a double, because SelectedValuePath is "Key".
            // It needs an item selected, which bindControls arranges whenever any length exists.
            flexlen = (double)cbxSiz.SelectedValue;
            // Each click appends one pair. For example, 1.5 is written as "1.50", and 1234.5 as
            // "1,234.50" under an English culture, because N2 adds group separators.
            vCalcData.table.pipes.FlexGidLen += flexGid + configHA.qtyIdxSeperator + flexlen.ToString("N2") + configHA.pairSeperator;

            this.Close();
        }

        #endregion

        #region Localize and Bind Controls

        private void localize(string name = "")
        {
            lbl1.Text = res.Str("Select a flex pipe length and tap Next.");
            lblsiz.Text = res.Str("Flex pipe length");
            btnOk.Text = res.Str("Next");

            Icon = ZenbeRel.res.imageSourceIcon("viking1");
            this.Title = ZenbeRel.res.Str("Select length");
         }

        private void bindControls()
        {
            Dictionary<double, string> listLens = vCalcData.table.eqlCurve.readForPopup(flexGid);

            // An empty lookup marks the gid as having no selectable length.
            validFlexComponent = listLens.Count > 0;
            cbxSiz.ItemsSource = listLens;
            cbxSiz.DisplayMemberPath = "Value";
            cbxSiz.SelectedValuePath = "Key";
            cbxSiz.SelectedIndex = 0;
        }
        #endregion


        #region User keys and mouse entries

        private void PromptForDiameter_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape closes without touching flexlen or FlexGidLen, so flexlen stays 0.
            if (e.Key == Key.Escape)
            {
                Close();
            }
            base.OnKeyDown(e);
        }
        #endregion
    }
}
