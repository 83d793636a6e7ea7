/*
 * Shows a Revit pipe fitting's family name, type name, calculated size, diameter and element id in
 * a properties page, with the labels localized when the page loads.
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
    /// Interaction logic for Panel_Info_Pipe_Fitting.xaml
    /// </summary>
    public partial class Panel_Info_Pipe_Fitting : Page {
        public Panel_Info_Pipe_Fitting(object ele) {
            InitializeComponent();
            Element _ele = (Element)ele;
            // The element must be a FamilyInstance; otherwise the as-cast gives null and reading
            // Symbol throws a NullReferenceException.
            FamilyInstance inst = _ele as FamilyInstance;
            FamilySymbol type = inst.Symbol;

            // The family name comes from the instance's type, while the type name comes from the
            // element itself.
            valFamilyName.Text = type.FamilyName;
            valTypeName.Text = _ele.Name;
            // A missing size or diameter parameter hides that row's label and value.
            panelUtil.sete(_ele, BuiltInParameter.RBS_CALCULATED_SIZE, valSize, lblSize);
            panelUtil.sete(_ele, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);
            valElement.Text = _ele.Id.ToString();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
        }

        private void localize() {
            lblTitle.Text = ZenbeRel.res.Str("Pipe fitting properties");
            lblFamilyName.Text = ZenbeRel.res.Str("Family Name");
            lblTypeName.Text = ZenbeRel.res.Str("Type Name");
            lblDiameter.Text = ZenbeRel.res.Str("Diameter");
            lblSize.Text = ZenbeRel.res.Str("Size");
        }
    }
}
