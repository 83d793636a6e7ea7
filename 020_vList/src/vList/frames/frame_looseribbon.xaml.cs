/*
 * Shows a page with two grids: featured items fetched through Highlighted, and a single "all
 * products" row. Clicking an image in either grid opens one shared ProductSelector window, stored
 * in DalsaVia.appInfo, and subscribes to its static selectedProduct event. Each product picked
 * there is inserted into the loose-parts table. Loading the page localizes it, binds both grids
 * and hooks the localization event. Unloading unhooks that event, closes the shared window and
 * drops the product subscription.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia.CYNOTOR;
using ZenbeRel;
using xUtiltiesLibrary.ProductSelector;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frameLooseRibbon.xaml
    /// </summary>
    public partial class frameLooseRibbon : Page
    {
        /// <summary>
        /// Fetches the featured list; reloadDataGrid binds its highlighted collection to
        /// dgvHangers.
        /// </summary>
        readonly Highlighted highlighted = new Highlighted();

        /// <summary>
        /// Holds a single row for dgvAll, and localize rewrites its first element, so that element
        /// must always exist.
        /// </summary>
        readonly List<Highlighted.CYNOTORHighlighted> all = new List<Highlighted.CYNOTORHighlighted>(){
            new Highlighted.CYNOTORHighlighted(){ name="All Supply Net Products", png=configNameSpace.configCommon.vikingProgramData+"\\Resources\\Images\\CYNOTORLogo_blue.png" }
        };

        public frameLooseRibbon()
        {
            InitializeComponent();

            DataContext = this;
        }

        void eventsOn()
        {
            // Removing the handler first keeps a repeated load from attaching localize twice.
            eventsOff();

            res.localizationEvent += localize;
        }

        void eventsOff()
        {
            res.localizationEvent -= localize;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            //localize in Page_Loaded the first time, so that the border resizes after text is put in place.
            //This way, the border is the correct size for the new text.
            localize();

            reloadDataGrid();

            eventsOn();
        }


        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();

            // The catalog window is shared through appInfo, so it is closed and cleared here so
            // that it does not outlive the page.
            if (DalsaVia.appInfo.cynotorCatalogWebWindow != null)
            {
                DalsaVia.appInfo.cynotorCatalogWebWindow.Close();
                DalsaVia.appInfo.cynotorCatalogWebWindow = null;
            }

            // The event is static, so without this the handler would keep inserting parts after
            // the page is gone.
            ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
        }

        public void localize(string name = "")
        {
            grpAllProducts.Header = res.Str("All Products");

            grpFeatured.Header = res.Str("Featured");

            all[0].name = res.Str("All Supply Net Products");

            // Redraws the rows so that the renamed entry shows its new text.
            dgvAll.Items.Refresh();
        }

        #region Logic

        void reloadDataGrid()
        {
            highlighted.getHighlighted(DalsaVia.appInfo.CAAMainWindow.Dispatcher);

            dgvHangers.ItemsSource = highlighted.highlighted;

            dgvAll.ItemsSource = all;
        }

        #endregion

        private void Image_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try {
                // With no selected row this is null, and the category_id access below throws into
                // the empty catch, so no window opens.
                var highlighted = dgvHangers.SelectedItem as Highlighted.CYNOTORHighlighted;

                // Removing and then adding leaves exactly one subscription, however many times the
                // image is clicked.
                ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
                ProductSelector.selectedProduct += ProductSelector_selectedProduct;

                // Only one catalog window is kept open: any earlier one is closed before it is
                // replaced.
                DalsaVia.appInfo.cynotorCatalogWebWindow?.Close();
                DalsaVia.appInfo.cynotorCatalogWebWindow = new ProductSelector(highlighted.category_id.ToString());
                DalsaVia.appInfo.cynotorCatalogWebWindow.Show();
            }
            catch { }
        }

        private void ProductSelector_selectedProduct(string name, string partNumber, long qty)
        {
            // Forwards the picked product, reordering the arguments to quantity, name and part
            // number.
            vList.vListData.table.looseParts.insertPartFromWeb(qty, name, partNumber);
        }

        private void Image_MouseUpAll(object sender, MouseButtonEventArgs e)
        {
            try {
                ProductSelector.selectedProduct -= ProductSelector_selectedProduct;
                ProductSelector.selectedProduct += ProductSelector_selectedProduct;

                DalsaVia.appInfo.cynotorCatalogWebWindow?.Close();
                // Passes no category id, unlike the featured click, which passes the selected
                // row's category.
                DalsaVia.appInfo.cynotorCatalogWebWindow = new ProductSelector(null);
                DalsaVia.appInfo.cynotorCatalogWebWindow.Show();
            } catch { }
        }

    }
}
