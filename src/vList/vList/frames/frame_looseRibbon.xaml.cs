/*
 * A WPF page with two grids: featured catalog entries from a Highlighted instance, and a single
 * fixed "all products" entry. Clicking an entry's image opens a ProductSelector window for that
 * entry's category id, or for null in the all-products case. The window is kept in the shared
 * appInfo slot and replaces any window already open there. Products picked in it are added to the
 * loose parts table through ProductSelector_selectedProduct. The localization handler is attached
 * when the page loads, and detached when it unloads, along with closing the window.
 */
using System.Windows;
using System.Windows.Controls;
using BelsaVia.CYNOTOR;
using ZenbeRel;
using System.Collections.Generic;
using xUtiltiesLibrary.ProductSelector;
using System.Windows.Input;
using configNameSpace;
namespace vList.frames
{
    public partial class frameLooseRibbon : Page
    {
        private readonly Highlighted highlighted = new Highlighted();
        /// <summary>
        /// Holds exactly one entry, whose name localize overwrites on each call.
        /// </summary>
        private readonly List<Highlighted.CYNOTORHighlighted> all = new List<Highlighted.CYNOTORHighlighted>()
            {
                new Highlighted.CYNOTORHighlighted() { name = "All Supply Net Products", png = configCommon.vikingProgramData + "\\Resources\\Images\\CYNOTORLogo_blue.png"},
            };
        public frameLooseRibbon()
        {
            InitializeComponent();
            DataContext = this;
        }
        private void eventsOn()
        {
            // Detaching first means repeated loads leave only one localization subscription.
            eventsOff();
            res.localizationEvent += localize;

        }
        private void eventsOff()
        {
            res.localizationEvent -= localize;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            localize();

            reloadDataGrid();
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();

            DalsaVia.appInfo.cynotorCatalogWebWindow?.Close(); DalsaVia.appInfo.cynotorCatalogWebWindow = null;

            ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
        }
        public void localize(string name = "")
        {
            grpAllProducts.Header = res.Str("All Products");
            grpFeatured.Header = res.Str("Featured");
            // Only the single entry in all is renamed, and the grid is refreshed afterwards so the
            // new text is shown.
            all[0].name = res.Str("All Supply Net Products");
            dgvAll.Items.Refresh();
        }
        private void reloadDataGrid()
        {
            // Fills highlighted.highlighted, using the main window's dispatcher, before that list
            // is bound to dgvHangers.
            highlighted.getHighlighted(DalsaVia.appInfo.CAAMainWindow.Dispatcher);
            dgvHangers.ItemsSource = highlighted.highlighted;
            dgvAll.ItemsSource = all;
        }

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The item is taken from the clicked image's row, falling back to the list's selection;
                // with neither there is nothing to open.
                Highlighted.CYNOTORHighlighted item = ((sender as FrameworkElement)?.DataContext as Highlighted.CYNOTORHighlighted) ?? dgvHangers.SelectedItem as Highlighted.CYNOTORHighlighted;
                if (item == null) return;

                // Removing before adding keeps one subscription of this handler however often
                // images are clicked.
                ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
                ProductSelector.selectedProduct += ProductSelector_selectedProduct;

                // The previous window is closed before the shared reference is replaced, so only
                // one selector stays open.
                DalsaVia.appInfo.cynotorCatalogWebWindow?.Close();
                DalsaVia.appInfo.cynotorCatalogWebWindow = new ProductSelector(item.category_id.ToString());
                DalsaVia.appInfo.cynotorCatalogWebWindow.Show();
            }
            catch { }
        }

        private void ProductSelector_selectedProduct(string name, string partNumber, long qty)
        {
            // Arguments are passed in the order quantity, name, part number, not in the event's
            // own order.
            vListData.table.looseParts.insertPartFromWeb(qty, name, partNumber);
        }

        private void Image_MouseUpAll(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
                ProductSelector.selectedProduct += ProductSelector_selectedProduct;

                DalsaVia.appInfo.cynotorCatalogWebWindow?.Close();
                // A null category opens the selector for all products.
                DalsaVia.appInfo.cynotorCatalogWebWindow = new ProductSelector(null);
                DalsaVia.appInfo.cynotorCatalogWebWindow.Show();
            }
            catch { }
        }
    }
}
