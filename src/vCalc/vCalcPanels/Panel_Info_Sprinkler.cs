/*
 * Shows a sprinkler's description, part number, model, temperature rating, K-factor and element
 * id, read from the instance and its family type.
 */
using Autodesk.Revit.DB;
using ControlLib;
using System.Windows;
using System.Windows.Controls;
using vCalcPanels;
using BelsaVia;
using ZenbeRel;

namespace vCalcPanels
{
    /// <summary>
    /// Interaction logic for Panel Info Sprinkler.xaml
    /// </summary>
    public partial class Panel_Info_Sprinkler : Page
    {
        public Panel_Info_Sprinkler(object ele)
        {
            InitializeComponent();
            Element e = (Element)ele;
            // The element must be a FamilyInstance, since Symbol is read from the as-cast result.
            FamilySymbol fs = (e as FamilyInstance).Symbol;
            valDescription.Text = e.Name;
            set(fs, "Part Number", valPartNumber);
            set(fs, "Model", valModel);
            set(fs, "Temperature Rating", valTemp);
            set(fs, "K-Factor", valKFactor);
            valElement.Text = e.Id.ToString();
        }

        void set(FamilySymbol famSym, string v, TextBlock val)
        {
            // The parameter name is passed through res.Str, so the lookup uses the localized name.
            // When no parameter matches, the field keeps its current text.
            Parameter p = famSym.LookupParameter(res.Str(v));
            Autodesk.Revit.DB.StorageType st;
            if (p == null) return;
            st = p.StorageType;
            if (st == StorageType.Double)
            {
                // Numeric zero shows as blank, and any other value uses AsValueString, the display
                // form with units. So a double of 0 gives an empty field.
                val.Text = (p.AsDouble() == 0) ? "" : p.AsValueString();
            }
            else if (st == StorageType.Integer)
            {
                val.Text = (p.AsInteger() == 0) ? "" : p.AsValueString();
            }
            else
            {
                // Every remaining storage type, strings included, is read with AsString.
                val.Text = p.AsString();
            }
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
            lblModel.Text = res.Str("Model (SIN)");
            lblDescription.Text = res.Str("Description");
            lblTemp.Text = res.Str("Temperature");
            lblKFactor.Text = res.Str("K-Factor");
        }
    }
}
