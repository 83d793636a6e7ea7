/*
 * Shows details of a selected family instance: family and type names, size and diameter
 * parameters, part number, model and the element id. Its label texts are localized when the page
 * loads.
 */
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using vCalcPanels;
using BelsaVia;
using ZenbeRel;
using vCalcPanelsUtils;

namespace vCalcPanels
{
    /// <summary>
    /// Interaction logic for Panel Info Component.xaml
    /// </summary>
    public partial class Panel_Info_Component : Page
    {
        public Panel_Info_Component(Object ele)
        {
            InitializeComponent();
            Element e = (Element)ele;
            // The element must be a FamilyInstance, because the as-cast gives null for anything
            // else and reading Symbol then throws.
            FamilySymbol fs = (e as FamilyInstance).Symbol;
            valFamilyName.Text = fs.FamilyName;
            valTypeName.Text = e.Name;
            panelUtil.sete(e, BuiltInParameter.RBS_FITTING_SIZE_PARAM, valSize, lblSize);
            panelUtil.sete(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);
            panelUtil.set(fs, "Part Number", valPartNumber);
            // Part number is read from the type first. When that leaves the text empty, an
            // instance parameter with an alternative name is tried, and the model field below
            // follows the same order.
            if (valPartNumber.Text == "")
            {
                panelUtil.setes(e, "Viking Part Number", valPartNumber, lblPartNumber);
            }
            panelUtil.set(fs, "Model", valModel);
            if (valModel.Text == "")
            {
                panelUtil.setes(e, "Viking Model", valModel, lblModel);
            }
            valElement.Text = e.Id.ToString();
        }
        #region EventHandling
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        void localize()
        {
            lblPartNumber.Text = res.Str("Part Number");
            lblModel.Text = res.Str("Model");
            lblFamilyName.Text = res.Str("Family Name");
            lblTypeName.Text = res.Str("Type Name");
            lblDiameter.Text = res.Str("Diameter");
            lblSize.Text = res.Str("Size");
        }
    }
}
