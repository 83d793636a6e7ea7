/*
 * Shows read-only details of one Revit element: family and type names, pipe size and diameter,
 * part number, model and element id. The constructor fills these values from the element and its
 * family symbol through the panelUtil helpers. Labels are translated when the page loads.
 */
using Autodesk.Revit.DB;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using vListDockedPannelsUtils;
using FenmeRia;

namespace vListDockedPannels{
    public partial class Panel_Info_Component : Page
    {
        public Panel_Info_Component(object ele){
            InitializeComponent();

            // The argument must be a family instance. A non-Element throws on this cast, and any
            // other element makes the as cast null, so reading Symbol throws.
            Element element = (Element)ele;
            FamilySymbol symbol = (element as FamilyInstance).Symbol;
            
            valFamilyName.Text = symbol.FamilyName;
            valTypeName.Text = element.Name;

            panelUtil.sete(element, BuiltInParameter.RBS_PIPE_NOMINAL_DIAMETER_IMPERIAL, valSize, lblSize);
            panelUtil.sete(element, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);

            panelUtil.set(symbol, "Part Number", valPartNumber);
            // When the symbol gives no part number, the element's own part-number parameter is
            // tried instead; Model uses the same fallback.
            if (valPartNumber.Text == ""){
                panelUtil.setes(element, "Zenvizo Part Number", valPartNumber, lblPartNumber);
            }

            panelUtil.set(symbol, "Model", valModel);
            if (valModel.Text == ""){
                panelUtil.setes(element, "Zenvizo Model", valModel, lblModel);
            }
            
            valElement.Text = element.Id.ToString();

        }

        private void Page_Loaded(object sender, RoutedEventArgs e){
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e){
        }

        // Controls
        private void localize(){
            lblPartNumber.Text = ZenbeRel.res.Str("Part Number");
            lblModel.Text = ZenbeRel.res.Str("Model");
            lblFamilyName.Text = ZenbeRel.res.Str("Family Name");
            lblTypeName.Text = ZenbeRel.res.Str("Type Name");
            lblDiameter.Text = ZenbeRel.res.Str("Diameter");
            lblSize.Text = ZenbeRel.res.Str("Size");

        }
    }
}
