/*
 * Edits the rounding step for trace lengths. The combo box lists config_vList.dLengthRevitRoundTo,
 * showing each value's text and selecting by its integer key, and each valid selection writes that
 * key straight to config_vList.revitLengthRoundTo.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using configNameSpace;


namespace vListProgramConfiguration.tabs
{
    public partial class Page3_Revit : Page
    {
        public Page3_Revit()
        {
            InitializeComponent();
            bindControls();
            eventsOn();
        }
        private void eventsOn()
        {
            Unloaded += Page_Unloaded;
        }
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handler removes itself, undoing the subscription made in eventsOn.
            this.Unloaded -= Page_Unloaded;
        }
        public void localize()
        {
            lblRoundTo.Text = res.Str("Trace length rounding");
        }
        private void bindControls()
        {
            // The handler is detached while ItemsSource and the initial value are set, so filling
            // the list writes nothing back to config. It is attached again at the end.
            cbxRoundTo.SelectionChanged -= CbxRoundTo_SelectionChanged;
            cbxRoundTo.SelectedValuePath = "Key";
            cbxRoundTo.DisplayMemberPath = "Display";
            // Each dictionary value is shown as its ToString text, while the integer key is what
            // SelectedValue holds.
            cbxRoundTo.ItemsSource = config_vList.dLengthRevitRoundTo.Select(kv => new m<int, string>(kv.Key, kv.Value.ToString())).ToList();
            cbxRoundTo.SelectedValue = config_vList.revitLengthRoundTo;
            cbxRoundTo.SelectionChanged += CbxRoundTo_SelectionChanged;
        }
        private void CbxRoundTo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The pattern match skips a null or non-int SelectedValue, such as a cleared
            // selection, so config keeps its previous value.
            if (cbxRoundTo.SelectedValue is int roundTo)
            {
                config_vList.revitLengthRoundTo = roundTo;
            }
        }
    }
}
