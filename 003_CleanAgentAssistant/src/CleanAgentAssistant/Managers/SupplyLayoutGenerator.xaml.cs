/*
 * Drives a window that lays out container groups in a 3D view, checks that the containers given to
 * the groups add up to the required total, and turns the result into a bill of materials. The
 * constructor makes a DrawModel the data context and reads the stored data. If stored rows exist
 * it rebuilds the saved layout, otherwise it builds a default one. Plant quantity and zone events
 * redraw the layout, and every change to a group's quantity recomputes the balance label. The
 * build button then checks the balance and the groups before it builds, stores and closes.
 */
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using DesignManager.Dialogs;
using HelixToolkit.Wpf.SharpDX;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BelsaVia;
using ZenbeRel;
using vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator;

namespace CleanAgentAssistant.Managers
{
    /// <summary>
    /// Interaction logic for SupplyLayoutGenerator.xaml
    /// </summary>
    public partial class SupplyLayoutGenerator : Window
    {
        /// <summary>
        /// Holds the options, parts list and container logic that the window's grids are bound to.
        /// </summary>
        DrawModel drawModel;
        /// <summary>
        /// Current container groups; each draw replaces the collection and attaches the quantity
        /// and status handlers to the new groups.
        /// </summary>
        ObservableCollection<ManifoldGroup> groups;

        public SupplyLayoutGenerator(long qty = 0) {
            InitializeComponent();
            Title = res.Str("Supply Layout Generator");
            Icon = res.imageSourceIcon("vInert_icon");            
            DataContext = drawModel = new DrawModel(this);
            inpGrid.DataContext = drawModel.Options;
            gridBOM.DataContext = drawModel.parts;
            localize();
            eventsOn();
            
            // check if container group data tables are empty or not. If empty, default load
            xDesignManagerData.table.vikingStorage.read();
            // Stored rows mean a layout was saved before, so it is rebuilt instead of being
            // replaced by default sizing.
            if (xDesignManagerData.table.vikingStorage.dt.Rows.Count > 0 ) {
                drawExisting();
            } else {
                draw(); 
            }
            
            // Shows the starting balance before the user changes anything.
            G_QuantityChanged(null, null);
        }

        private void eventsOn() {
            res.localizationEvent += localize;
            xDesignManagerData.PlantData.containerQtyValidateFillEvent += PlantData_containerQtyValidateFillEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            convertMetricImperialCAA.massSystemChangedEvent += ConvertMetricImperialCAA_massSystemChangedEvent;
            btnUpdate.Click += BtnUpdate_Click;
            btnBuildBOM.Click += BtnBuildBOM_Click;
            Closed += SupplyLayoutGenerator_Closed;
            mainView.MouseDown3D += MainView_MouseDown3D;
            btnScreenshot.Click += BtnScreenshot_Click;
            btnCollapse.Click += BtnCollapse_Click;

            DesignManagerData.SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
        }
        /// <summary>
        /// Any exception from the model's 3D click handling is swallowed, so a bad click cannot
        /// bring the window down.
        /// </summary>
        private void MainView_MouseDown3D(object sender, RoutedEventArgs e) {
            try {
                drawModel.OnMouseDown3DHandler(sender, e as MouseDown3DEventArgs);
            } catch {
            }
        }

        /// <summary>
        /// Detaches the event sources and the update and build button handlers attached in
        /// eventsOn, so a closed window stops redrawing when those events fire.
        /// </summary>
        private void SupplyLayoutGenerator_Closed(object sender, EventArgs e) {
            res.localizationEvent -= localize;
            xDesignManagerData.PlantData.containerQtyValidateFillEvent -= PlantData_containerQtyValidateFillEvent;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            ConvertMetricImperialCAA.convertMetricImperialCAA.massSystemChangedEvent -= ConvertMetricImperialCAA_massSystemChangedEvent;
            btnUpdate.Click -= BtnUpdate_Click;
            btnBuildBOM.Click -= BtnBuildBOM_Click;

            DesignManagerData.SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;
        }

        private void BtnBuildBOM_Click(object sender, RoutedEventArgs e) {
            // The label colour is the balance flag set by G_QuantityChanged: red means the total
            // allocated to the groups differs from the required quantity.
            if (containerBalance.Foreground == Brushes.Red) {
                MsgBox.Show(res.Str("Invalid container balance, please make sure containers are not under / over allocated"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            if (!drawModel.AllGroupsValid()) {
                MsgBox.Show(res.Str("Some container groups have errors, please correct them to continue."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            // Order matters: the BOM is built from the current groups before the model is stored
            // and the window closes.
            drawModel.BuildBOM();
            drawModel.Store();
            Close();
        }

        /// <summary>
        /// Copies the plant's container count into the options and the text box, then rebuilds a
        /// default layout and recomputes the balance.
        /// </summary>
        private void PlantData_containerQtyValidateFillEvent() {
            drawModel.Options.ContainerQty = xDesignManagerData.table.plant.FlaschenAnzahl;
            inpContainerQty.Text = drawModel.Options.ContainerQty.ToString();
            draw();
            G_QuantityChanged(null, null);
        }
        /// <summary>
        /// A zone change is handled exactly like a change to the plant container count.
        /// </summary>
        private void SelneRix_zoneChangedEvent(string action) {
          PlantData_containerQtyValidateFillEvent();
        }
        private void BtnUpdate_Click(object sender, EventArgs e) {
            draw();
            G_QuantityChanged(null, null);
        }
        private void drawExisting() { // uses the existing container data instead of default container sizing and positions.
            groups = drawModel.SetupExistingContainer();
            gridSizing.DataContext = groups;
            foreach (var g in groups) {
                g.QuantityChanged += G_QuantityChanged;
                g.StatusChanged += G_StatusChanged;
            }
            G_QuantityChanged(null, null);
        }
        /// <summary>
        /// If SetupContainer throws, the error is logged and groups keeps its previous value, which
        /// may be null on the first call.
        /// </summary>
        private void draw() {
            try {
                groups = drawModel.SetupContainer();
                gridSizing.DataContext = groups;
                foreach (var g in groups) {
                    g.QuantityChanged += G_QuantityChanged;
                    g.StatusChanged += G_StatusChanged;
                }
            } catch (Exception ex) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.caa, "Unhandled error in slg draw() error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Clearing and then restoring DataContext forces the grid to rebind, so a group's changed
        /// status is shown.
        /// </summary>
        private void G_StatusChanged(object sender, EventArgs e) {
            var c = gridSizing.DataContext as object;
            gridSizing.DataContext = null;
            gridSizing.DataContext = c;
        }

        /// <summary>
        /// Balance = sum of group quantities − required quantity. With a requirement of 10 and
        /// groups of 4 and 5, qty_avail ends at 1 and bal is -1, shown as "-1" in red. With groups
        /// of 4 and 7 it shows "+1" in red. Only exactly 0 turns the label black.
        /// </summary>
        private void G_QuantityChanged(object sender, EventArgs e) {
            var qty_avail = drawModel.Options.ContainerQty;
            // groups is null until a draw has succeeded, and then the balance is just the negated
            // requirement.
            if (groups != null) {
                foreach (var grp in groups) {
                    qty_avail -= grp.ContainerQty;
                }
            }
            var bal = qty_avail * -1;
            containerBalance.Text = String.Format(res.Str("Container Balance: {0}{1}"), bal > 0 ? "+" : "", bal);
            if (bal != 0) {
                containerBalance.Foreground = Brushes.Red;
            } else {
                containerBalance.Foreground = Brushes.Black;
            }
        }

      
        /// <summary>
        /// A change of mass system only relocalizes, which refreshes the unit labels.
        /// </summary>
        private void ConvertMetricImperialCAA_massSystemChangedEvent(long newMassSystem) {
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial) {

        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {

        }

        private void Page_Unloaded(object sender, RoutedEventArgs e) {

        }
        /// <summary>
        /// Rebuilds the unit labels from the converter's current feet string and sets the collapse
        /// button text from the current panel visibility. It recomputes the balance because that
        /// label's format string is localized.
        /// </summary>
        public void localize(string Name = "") {
            Title = res.Str("Supply Layout Generator");
            spacingHeader.Header = String.Format(res.Str("Spacing {0}"), convertMetricImperialCAA.strFeet); 
            inpPressureReducerPipeLengthUnits.Text = convertMetricImperialCAA.strFeet;
            inptConnectionOffsetUnits.Text = convertMetricImperialCAA.strFeet;
            btnCollapse.Content = res.Str(tabControlFrame.Visibility == Visibility.Visible ? "Collapse Options" : "Expand Options");
            drawModel.Options.Localize();
            G_QuantityChanged(null, null);
        }

        /// <summary>
        /// Asks for a name and does nothing if it is blank or whitespace. The 3D view is written to
        /// a temporary PNG next to the project file, read back as Base64, deleted, and saved under
        /// that name in the screenshots table.
        /// </summary>
        private void BtnScreenshot_Click(object sender, RoutedEventArgs e) {
            try {
                string name = "";
                var nn = new PromptForName(ref name);
                nn.lblNew.Text = res.Str("Enter a name for the picture");
                nn.Title = res.Str("Picture Name");
                nn.ShowDialog();
                if (nn.NewName.Trim() == "") return;
                var img = mainView.RenderBitmap();
                using (var filestream = new FileStream(fileManager.prjFileName + "Cap.png", FileMode.Create)) {
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(img));
                    encoder.Save(filestream);
                }
                var str = Convert.ToBase64String(System.IO.File.ReadAllBytes(fileManager.prjFileName + "Cap.png"));
                System.IO.File.Delete(fileManager.prjFileName + "Cap.png");
                xDesignManagerData.table.vikingScreenshots.insert(nn.NewName, str);
            } catch (Exception ex) {
                // Any failure is logged and also reported to the user with the exception message.
                BelsaVia.log.fatal(BelsaVia.log.eApp.caa, "Unexpected error in get screenshot name " + ex.Message, true);
                BelsaVia.MsgBox.Show(string.Format(res.Str("Unable to take screenshot: {0}"), ex.Message), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Toggles the options panel and keeps the button text matching the new state.
        /// </summary>
        private void BtnCollapse_Click(object sender, RoutedEventArgs e) {
            if (tabControlFrame.Visibility == Visibility.Visible) {
                tabControlFrame.Visibility = Visibility.Collapsed;
                btnCollapse.Content = res.Str("Expand Options");
            } else {
                btnCollapse.Content = res.Str("Collapse Options");
                tabControlFrame.Visibility = Visibility.Visible;
            }
        }
    }
}
