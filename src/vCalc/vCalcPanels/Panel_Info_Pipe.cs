/*
 * Shows a selected pipe's type, segment, material, manufacturer, length, diameter and element id,
 * with label texts set from res when the page loads.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using ControlLib;
using System;
using System.Windows;
using System.Windows.Controls;
using vCalcPanels;
using vCalcPanelsUtils;
using BelsaVia;
using ZenbeRel;

namespace vCalcPanels
{
    /// <summary>
    /// Interaction logic for Panel Info Pipe.xaml
    /// </summary>
    public partial class Panel_Info_Pipe : Page
    {
        public Panel_Info_Pipe(object ele)
        {
            InitializeComponent();
            // The argument must be a Pipe: any other Element passes this cast but fails the next
            // one with InvalidCastException.
            Element e = (Element)ele;
            Pipe inst = (Pipe)ele;
            PipeType pp = inst.PipeType;
            valFamilyName.Text = pp.FamilyName;
            valTypeName.Text = pp.Name;
            // Type and segment names come straight from the pipe's API objects, while the built-in
            // parameters below go through panelUtil together with their matching label controls.
            valPipeSegment.Text = inst.PipeSegment.Name;
            panelUtil.sete(e, BuiltInParameter.RBS_MATERIAL_MENU_NAME_PARAM, valMaterial, lblMaterial);
            panelUtil.sete(e, BuiltInParameter.RBS_PIPE_MANUFACTURER_PARAM, valManufacturer, lblManufacturer);
            panelUtil.sete(e, BuiltInParameter.CURVE_ELEM_LENGTH, valLen, lblLen);
            panelUtil.sete(e, BuiltInParameter.RBS_PIPE_DIAMETER_PARAM, valDiameter, lblDiameter);
            valElement.Text = e.Id.ToString();
        }
        /// <summary>
        /// Runs from Page_Loaded rather than the constructor, so label texts are set once the page
        /// is loaded into its frame.
        /// </summary>
        void localize()
        {
            lblFamilyName.Text = res.Str("Family Name");
            lblTypeName.Text = res.Str("Type Name");
            lblDiameter.Text = res.Str("Diameter");
            lblLen.Text = res.Str("Length");
            lblPipeSegment.Text = res.Str("Pipe Segment");
            lblSchedule.Text = res.Str("Schedule");
            lblMaterial.Text = res.Str("Material");
            lblManufacturer.Text = res.Str("Manufacturer");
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
    }
}
