/*
 * Shows a Revit flex pipe element's type name, calculated size, diameter and element id in a
 * properties page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using vCalcPanels;
using vCalcPanelsUtils;
using vCalc.helpers;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB;

namespace vCalcPanels {
    /// <summary>
    /// Interaction logic for Panel_Info_Flex_Pipe.xaml
    /// </summary>
    public partial class Panel_Info_Flex_Pipe : Page {
        public Panel_Info_Flex_Pipe(object ele) {
            InitializeComponent();
            // The argument must be a Revit Element; anything else throws an InvalidCastException
            // here.
            Element _ele = (Element)ele;

            valTypeName.Text = _ele.Name;
            // sete hides both the label and the value when the element lacks the parameter.
            panelUtil.sete(_ele, BuiltInParameter.RBS_CALCULATED_SIZE, valSize, lblSize);
            panelUtil.sete(_ele, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);
            valElement.Text = _ele.Id.ToString();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            // Label texts are set on Loaded, after the constructor has already decided which rows
            // are visible.
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
        }

        private void localize() {
            lblTitle.Text = ZenbeRel.res.Str("Flex pipe properties");
            lblTypeName.Text = ZenbeRel.res.Str("Type Name");
            lblDiameter.Text = ZenbeRel.res.Str("Diameter");
            lblSize.Text = ZenbeRel.res.Str("Size");
        }
    }
}
