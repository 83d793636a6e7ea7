/*
 * Binds the trace length rounding combo box to config. Entries from dLengthRevitRoundTo are
 * wrapped as m items and the stored revitLengthRoundTo is preselected. Each later selection writes
 * its int key back to config.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace vListProgramConfiguration.tabs
{
    /// <summary>
    /// Interaction logic for Page3_Revit.xaml
    /// </summary>
    public partial class Page3_Revit : Page
    {
        public Page3_Revit()
        {
            InitializeComponent();
            bindControls();
            eventsOn();

        }
        void eventsOn()
        {
            this.Unloaded += Page_Unloaded;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removes itself, so this handler runs once for the subscription made in eventsOn.
            this.Unloaded -= Page_Unloaded;
        }

        public void localize()
        {
            lblRoundTo.Text = ZenbeRel.res.Str("Trace length rounding");
        }
        void bindControls()
        {
            //Round To -----------------------------------------
            cbxRoundTo.SelectionChanged -= CbxRoundTo_SelectionChanged;
            // The handler is detached above and reattached at the end, so filling and preselecting
            // the list does not write config.
            cbxRoundTo.SelectedValuePath = "Key";
            cbxRoundTo.DisplayMemberPath = "Display";

            // Keys stay ints for SelectedValue and values become display strings, so an entry k to
            // v shows v.ToString() and selecting it stores k.
            cbxRoundTo.ItemsSource = configNameSpace.config_vList.dLengthRevitRoundTo
                .Select(kv => new m<int, string>(kv.Key, kv.Value.ToString())).ToList();

            cbxRoundTo.SelectedValue = configNameSpace.config_vList.revitLengthRoundTo;
            cbxRoundTo.SelectionChanged += CbxRoundTo_SelectionChanged;
        }
        void CbxRoundTo_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            object oTemp = cbxRoundTo.SelectedValue;
            // SelectedValue is null when nothing is selected, and the type test skips the write in
            // that case.
            if (oTemp is int)
            {
                int iTemp = (int)oTemp;
                configNameSpace.config_vList.revitLengthRoundTo = iTemp;

            }
        }



    }

    /// <summary>A combo box item: the value kept (Key) and the text shown (Display).</summary>
    public class m<TKey, TDisplay>
    {
        /// <summary>
        /// Get-only properties are set once here; they are public properties because
        /// DisplayMemberPath and SelectedValuePath look them up by property name.
        /// </summary>
        public m(TKey key, TDisplay display) { Key = key; Display = display; }

        public TKey Key { get; }
        public TDisplay Display { get; }
    }
}
