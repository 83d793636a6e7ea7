/*
 * Shows a pipe fitting's family name, type name, size, diameter and element id. The constructor
 * fills the values and the Loaded handler fills the captions.
 */
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;

namespace vListDockedPannels
{
    public partial class Panel_Info_Pipe_Fitting : Page
    {
        public Panel_Info_Pipe_Fitting(object ele)
        {
            InitializeComponent();
            Element elem = (Element)ele;
            // ele must be a FamilyInstance: for any other Element the as-cast gives null and
            // reading Symbol throws NullReferenceException. The family name comes from this type
            // symbol.
            FamilySymbol famSym = (elem as FamilyInstance).Symbol;
            valFamilyName.Text = famSym.FamilyName;
            valTypeName.Text = elem.Name;
            // Size reads the reference diameter parameter, while Diameter reads the pipe diameter
            // parameter.
            vListDockedPannelsUtils.panelUtil.sete(elem,BuiltInParameter.RBS_REFERENCE_DIAMETER_PARAM, valSize, lblSize);
            vListDockedPannelsUtils.panelUtil.sete(elem, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);
            valElement.Text = elem.Id +"";
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        // -----------------------------------------------------------------
        
        private void localize()
        {
            lblTitle.Text = ZenbeRel.res.Str("Pipe fitting properties");
            lblFamilyName.Text = ZenbeRel.res.Str("Family Name");
            lblTypeName.Text = ZenbeRel.res.Str("Type Name");
            lblDiameter.Text = ZenbeRel.res.Str("Diameter");
            lblSize.Text = ZenbeRel.res.Str("Size");
        }
    }
}
