/*
 * Information page for one picked Revit element. The constructor fills family name, type name,
 * size, diameter, part number, model and element id from the element and its family symbol, and
 * Page_Loaded later sets the localized label texts. Part number and model are read from the symbol
 * first, and are looked up on the element under a second name only when that first read left the
 * text empty.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows;
using System.Windows.Controls;
using ZenbeRel;
using vListDockedPannelsUtils;
using static vListDockedPannelsUtils.panelUtil;




namespace vListDockedPannels
{
    /// <summary>
    /// Associate UI with code
    /// </summary>
    public partial class Panel_Info_Component : Page
    {
        private const BuiltInParameter sizeParameter = (BuiltInParameter)(-1150434);
        private const BuiltInParameter diameterParameter = (BuiltInParameter)(-1140225);

        public Panel_Info_Component(object ele) {
            InitializeComponent();

            // The argument must be an Element that is a FamilyInstance; anything else fails either
            // at this cast or when Symbol is read from a null fi.
            Element element = (Element)ele;
            FamilyInstance fi = element as FamilyInstance;
            FamilySymbol fs = fi.Symbol;

            valFamilyName.Text = fs.FamilyName;
            // The type name comes from the element's own Name, while the family name comes from
            // its symbol.
            valTypeName.Text = element.Name;

            // Size
            sete(element, sizeParameter, valSize, lblSize);

            // Diameter
            sete(element, diameterParameter, valDiameter, lblDiameter);

            // Part Number
            set(fs, "Part Number", valPartNumber);
            if (valPartNumber.Text == "") {
                setes(element, "Viking Part Number", valPartNumber, lblPartNumber);
            }

            // Model
            set(fs, "Model", valModel);
            if (valModel.Text == "") {
                setes(element, "Viking Model", valModel, lblModel);
            }


            // Element Ids
            valElement.Text = element.Id.ToString();
        }
        //***************************************************************
        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
        }
        //***************************************************************
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
        }
        //***************************************************************
        private void localize() {
            lblPartNumber.Text = res.Str("Part Number");
            lblModel.Text = res.Str("Model");
            lblFamilyName.Text = res.Str("Family Name");
            lblTypeName.Text = res.Str("Type Name");
            lblDiameter.Text = res.Str("Diameter");
            lblSize.Text = res.Str("Size");
        }
        //***************************************************************
    }
}
