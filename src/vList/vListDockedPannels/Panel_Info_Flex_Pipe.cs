/*
 * Fills a WPF page with a flex pipe element's details. The constructor writes the type name, the
 * element id and two diameter parameters into value controls. The label captions are set later, by
 * the Loaded handler through ZenbeRel.res.Str, so they only appear once the page has loaded.
 */
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;

namespace vListDockedPannels
{
    public partial class Panel_Info_Flex_Pipe : Page
    {
        public Panel_Info_Flex_Pipe(object ele)
        {
            InitializeComponent();
            // ele must be a Revit Element; any other object makes this cast throw
            // InvalidCastException.
            Element e = (Element)ele;
            valTypeName.Text = e.Name;
            vListDockedPannelsUtils.panelUtil.sete(e, BuiltInParameter.RBS_REFERENCE_DIAMETER_PARAM, valSize, lblSize);
            vListDockedPannelsUtils.panelUtil.sete(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);
            valElement.Text = e.Id + "";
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
            lblTitle.Text = ZenbeRel.res.Str("Flex pipe properties");
            lblTypeName.Text = ZenbeRel.res.Str("Type Name");
            lblDiameter.Text = ZenbeRel.res.Str("Diameter");
            lblSize.Text = ZenbeRel.res.Str("Size");
        }
    }
}
