/*
 * Shows a sprinkler's description, part number, model, temperature rating, K-factor and id. It
 * reads the four specs from the family type rather than from the placed instance.
 */
using Autodesk.Revit.DB;
using System.Windows;
using System.Windows.Controls;

namespace vListDockedPannels
{
    public partial class Panel_Info_Sprinkler : Page
    {
        public Panel_Info_Sprinkler(object ele)
        {
            InitializeComponent();
            Element elem = (Element)ele;
            FamilySymbol famSym = (elem as FamilyInstance).Symbol;
            valDescription.Text = elem.Name;
            set(famSym, "Part Number", valPartNumber);
            set(famSym, "Model", valModel);
            set(famSym, "Temperature Rating", valTemp);
            set(famSym, "K-Factor", valKFactor);

            valElement.Text = elem.Id + "";
        }

        /// <summary>
        /// Finds the parameter on the type by the name that ZenbeRel.res.Str returns for v, so the
        /// lookup depends on that returned name. A missing parameter leaves the TextBlock
        /// unchanged.
        /// </summary>
        private void set(FamilySymbol famSym, string v, TextBlock val)
        {
            Parameter param = famSym.LookupParameter(ZenbeRel.res.Str(v));
            if (param == null) return;
            // A numeric zero counts as unset and shows empty text; otherwise AsValueString gives
            // the unit-formatted value. For example, a K-Factor double of 0 shows nothing, while a
            // nonzero one shows its display string. Other storage types use AsString.
            if (param.StorageType == StorageType.Integer)
            {
                val.Text = param.AsInteger() == 0 ? "" : param.AsValueString();
            }
            else if (param.StorageType == StorageType.Double)
            {
                val.Text = param.AsDouble() == 0 ? "" : param.AsValueString();
            }
            else
                val.Text = param.AsString();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        // ---------------------------------------------------------------------

        private void localize()
        {
            lblPartNumber.Text = ZenbeRel.res.Str("Part Number");
            lblModel.Text = ZenbeRel.res.Str("Model (SIN)");
            lblDescription.Text = ZenbeRel.res.Str("Description");
            lblTemp.Text = ZenbeRel.res.Str("Temperature");
            lblKFactor.Text = ZenbeRel.res.Str("K-Factor");


        }


    }

}
