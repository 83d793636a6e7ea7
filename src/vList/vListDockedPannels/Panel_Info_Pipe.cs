/*
 * Shows a pipe's family, type, segment, material, manufacturer, length, diameter and id on a WPF
 * page. The constructor reads the family and type names from the pipe's PipeType and reads the
 * segment name straight from the pipe. It hands four built-in parameters, each with its value and
 * label controls, to panelUtil.sete. The captions are set only when the page loads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Windows;
using System.Windows.Controls;

namespace vListDockedPannels
{
    public partial class Panel_Info_Pipe : Page
    {
        public Panel_Info_Pipe(object ele)
        {
            InitializeComponent();
            Element elem = (Element)ele;
            // Both casts need ele to be a Pipe; the Element view is used for the parameter calls
            // and the id.
            Pipe pipe = (Pipe)ele;
            PipeType pipeType = pipe.PipeType;
            valFamilyName.Text = pipeType.FamilyName;
            valTypeName.Text = pipeType.Name;
            // A pipe with no segment shows the fixed text Undefined, which is not passed through
            // ZenbeRel.res.Str, instead of failing on the Name lookup.
            if (pipe.PipeSegment != null)
            {
                valPipeSegment.Text = pipe.PipeSegment.Name;
            }
            else
            {
                valPipeSegment.Text = "Undefined";
            }
            vListDockedPannelsUtils.panelUtil.sete(elem,BuiltInParameter.RBS_PIPE_MATERIAL_PARAM, valMaterial, lblMaterial);
            vListDockedPannelsUtils.panelUtil.sete(elem,BuiltInParameter.RBS_MANUFACTURER_PARAM , valManufacturer, lblManufacturer);
            vListDockedPannelsUtils.panelUtil.sete(elem, BuiltInParameter.CURVE_ELEM_LENGTH, valLen, lblLen);
            vListDockedPannelsUtils.panelUtil.sete(elem, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);
            valElement.Text = elem.Id + "";
        }

        private void localize()
        {
            lblFamilyName.Text = ZenbeRel.res.Str("Family Name");
            lblTypeName.Text = ZenbeRel.res.Str("Type Name");
            lblDiameter.Text = ZenbeRel.res.Str("Diameter");
            lblLen.Text = ZenbeRel.res.Str("Length");
            lblPipeSegment.Text = ZenbeRel.res.Str("Pipe Segment");
            lblSchedule.Text = ZenbeRel.res.Str("Schedule");
            lblMaterial.Text = ZenbeRel.res.Str("Material");
            lblManufacturer.Text = ZenbeRel.res.Str("Manufacturer");
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
