/*
 * A WPF window for laying out container supply groups in a 3D view, checking that the containers
 * assigned to groups add up to the plant's container quantity, and building a parts list from the
 * result. The constructor binds the draw model, its options and its parts to grids, subscribes to
 * application-wide events, and then either restores a stored layout or generates a new one. Each
 * group's QuantityChanged and StatusChanged events are hooked, so edits recompute the balance
 * label or refresh the sizing grid. The balance label's colour is the state that BtnBuildBOM_Click
 * checks before it builds, stores and closes.
 */
using CAA2.Testing;
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using DesignManager;
using DesignManager.Dialogs;
using DesignManagerData;
using HelixToolkit.Wpf.SharpDX;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using static System.Net.Mime.MediaTypeNames;
using DrawModel = vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator.DrawModel;
using ManifoldGroup = vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator.ManifoldGroup;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using Page = System.Windows.Controls.Page;
using TextBox = System.Windows.Controls.TextBox;

namespace CleanAgentAssistant.Managers
{
    /// <summary>
    /// Interaction logic for SupplyLayoutGenerator.xaml
    /// </summary>
    public partial class SupplyLayoutGenerator : Window
    {
        /// <summary>
        /// Created once in the constructor and used as the window's DataContext, with its Options
        /// and parts bound to the input and BOM grids.
        /// </summary>
        DrawModel drawModel;

        /// <summary>
        /// Replaced on every draw or drawExisting call, and handlers are attached to each new
        /// group. G_QuantityChanged reads it, and it may still be null before the first successful
        /// setup.
        /// </summary>
        ObservableCollection<ManifoldGroup> groups;

        public SupplyLayoutGenerator(long qty = 0)
        {
            InitializeComponent();

            Title = res.Str("Supply Layout Generator");
            Icon = res.imageSourceIcon("vInert_icon");
            // The model must exist before localize runs, because localize calls
            // drawModel.Options.Localize and G_QuantityChanged reads Options.ContainerQty.
            DataContext = drawModel = new DrawModel(this);
            inpGrid.DataContext = drawModel.Options;

            gridBOM.DataContext = drawModel.parts;

            localize();
            eventsOn();

            // If the storage table holds rows after reading, the saved layout is restored instead
            // of being regenerated from the current options.
            table.vikingStorage.read();
            if (table.vikingStorage.dt.Rows.Count > 0) drawExisting();
            else draw();
            // Sets the balance label once setup is done, so it reflects the groups that were just
            // created.
            G_QuantityChanged(null, null);
        }

        /// <summary>
        /// Wire up the form events, typically used when the form is opened.
        /// </summary>
        private void eventsOn()
        {
            // These are static events, so each handler keeps this window reachable until
            // SupplyLayoutGenerator_Closed removes it.
            res.localizationEvent += new res.localizationEventDelegate(localize);
            PlantData.containerQtyValidateFillEvent += new PlantData.containerQtyValidateFillDelegate(PlantData_containerQtyValidateFillEvent);
            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);

            convertMetricImperialCAA.massSystemChangedEvent += new convertMetricImperialCAA.massSystemChangedEventDelegate(ConvertMetricImperialCAA_massSystemChangedEvent);

            btnUpdate.Click += BtnUpdate_Click;
            btnBuildBOM.Click += BtnBuildBOM_Click;
            Closed += SupplyLayoutGenerator_Closed;

            mainView.MouseDown3D += MainView_MouseDown3D;
            btnScreenshot.Click += BtnScreenshot_Click;

            btnCollapse.Click += BtnCollapse_Click;

            SelneRix.zoneChangedEvent += SelneRix_zoneChangedEvent;
        }

        /// <summary>
        /// 3D Selection Handling
        /// </summary>
        private void MainView_MouseDown3D(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The routed args are cast with as, and any exception raised while handling the 3D
                // selection is discarded, so a click on the view does not stop the window.
                drawModel.OnMouseDown3DHandler(sender, e as MouseDown3DEventArgs);
            }
            catch { }
        }



        /// <summary>
        /// Remove event connections before closing form.
        /// </summary>
        private void SupplyLayoutGenerator_Closed(object sender, EventArgs e)
        {
            // Removing a newly built delegate works because delegates compare equal by target and
            // method.
            res.localizationEvent -= new res.localizationEventDelegate(localize);
            PlantData.containerQtyValidateFillEvent -= new PlantData.containerQtyValidateFillDelegate(PlantData_containerQtyValidateFillEvent);
            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            convertMetricImperialCAA.massSystemChangedEvent -= new convertMetricImperialCAA.massSystemChangedEventDelegate(ConvertMetricImperialCAA_massSystemChangedEvent);

            btnUpdate.Click -= BtnUpdate_Click;
            btnBuildBOM.Click -= BtnBuildBOM_Click;

            SelneRix.zoneChangedEvent -= SelneRix_zoneChangedEvent;
        }

        private void BtnBuildBOM_Click(object sender, RoutedEventArgs e)
        {
            // This relies on G_QuantityChanged setting the label to the shared Brushes.Red
            // instance whenever the balance is not zero. The colour doubles as the flag for under
            // or over allocation.
            if (containerBalance.Foreground == Brushes.Red)
            {
                MsgBox.Show(res.Str("Invalid container balance, please make sure containers are not under / over allocated"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (!drawModel.AllGroupsValid())
            {
                MsgBox.Show(res.Str("Some container groups have errors, please correct them to continue."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            // Reached only when the balance is zero and every group is valid. The parts list is
            // built, the model is stored, and then the window closes.
            drawModel.BuildBOM();
            drawModel.Store();

            Close();
        }

        /// <summary>
        /// When plant container quantity is updated give focus to updated container quantity.
        /// </summary>
        private void PlantData_containerQtyValidateFillEvent()
        {
            // Update display
            drawModel.Options.ContainerQty = table.plant.FlaschenAnzahl;
            inpContainerQty.Text = drawModel.Options.ContainerQty.ToString();
            draw();
            G_QuantityChanged(null, null);
        }

        private void SelneRix_zoneChangedEvent(string action)
        {
            // A zone change is handled exactly like a plant container count change, with a full
            // redraw.
            PlantData_containerQtyValidateFillEvent();
        }


        private void BtnUpdate_Click(object sender, RoutedEventArgs e)
        {
            draw();
            G_QuantityChanged(null, null);
        }

        private void drawExisting()
        {
            // Rebuilds the groups from stored data and hooks the same group events that draw
            // hooks.
            groups = drawModel.SetupExistingContainer();
            gridSizing.DataContext = groups;
            foreach (ManifoldGroup g in groups)
            {
                g.QuantityChanged += G_QuantityChanged;
                g.StatusChanged += G_StatusChanged;
            }
            G_QuantityChanged(null, null);
        }

        private void draw()
        {
            try
            {
                // If setup throws, the error is logged, and groups and the grid keep their
                // previous values.
                groups = drawModel.SetupContainer();
                gridSizing.DataContext = groups;
                foreach (ManifoldGroup g in groups)
                {
                    g.QuantityChanged += G_QuantityChanged;
                    g.StatusChanged += G_StatusChanged;
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.designManager, "Unhandled error in slg draw() error:" + ex.Message);
            }
        }
       private void G_StatusChanged(object sender, EventArgs e)
        {
            // Setting DataContext to null and back makes the grid re-read every binding, so group
            // status changes appear.
            object hold = gridSizing.DataContext;
            gridSizing.DataContext = null;
            gridSizing.DataContext = hold;
        }

        private void G_QuantityChanged(object sender, EventArgs e)
        {
            // The balance is allocated minus available. For example, with 10 containers and groups
            // of 4 and 5, 10 - 9 = 1, which is negated to -1, shown as "-1" in red. Groups of 6
            // and 5 give +1, meaning over-allocated.
            long balance = drawModel.Options.ContainerQty;

            if (groups != null)
            {
                foreach (ManifoldGroup m in groups)
                {
                    balance -= m.ContainerQty;
                }
            }
            balance *= -1;
            // Only positive values get an explicit "+", because negative numbers already carry
            // their minus sign when formatted.
            containerBalance.Text = string.Format(res.Str("Container Balance: {0}{1}"), balance > 0 ? "+" : "", balance);
            if (balance != 0)
            {
                containerBalance.Foreground = Brushes.Red;
            }
            else
            {
                containerBalance.Foreground = Brushes.Black;
            }
        }

        /// <summary>
        /// Update form when mass system changed.
        /// </summary>
        /// <param name="newMassSystem">New system of units / mass.</param>
        private void ConvertMetricImperialCAA_massSystemChangedEvent(long newMassSystem)
        {
            localize();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }


        /// <summary>
        /// Update form to what is selected in language selector
        /// </summary>
        public void localize(string Name = "")
        {
            Title = res.Str("Supply Layout Generator");

            // The unit labels use the converter's current length unit string, so they follow the
            // mass system change handler, which calls this method.
            spacingHeader.Header = string.Format(res.Str("Spacing {0}"), convertMetricImperialCAA.strFeet);
            inpPressureReducerPipeLengthUnits.Text = convertMetricImperialCAA.strFeet;
            inptConnectionOffsetUnits.Text = convertMetricImperialCAA.strFeet;

            // The button text is chosen from the current panel visibility, so it stays correct
            // when the language changes while the panel is collapsed.
            btnCollapse.Content = res.Str(tabControlFrame.Visibility == Visibility.Visible ? "Collapse Options" : "Expand Options");

            drawModel.Options.Localize();

            // Redraws the balance text through res.Str so that it appears in the new language.
            G_QuantityChanged(null, null);
        }

        private void BtnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string newName = "";
                // NewName is read after the dialog closes, and a blank or whitespace name cancels
                // the screenshot.
                PromptForName getName = new PromptForName(ref newName);
                getName.lblNew.Text = res.Str("Enter a name for the picture");
                getName.Title = res.Str("Picture Name");
                getName.ShowDialog();

                if (getName.NewName.Trim() == "") return;

                // The viewport is rendered to a bitmap and written as PNG to the project file name
                // plus "Cap.png". It is then read back as base64, the file is deleted, and the
                // string is stored under the chosen name.
                BitmapSource bmp = ViewportExtensions.RenderBitmap(mainView);

                using (FileStream image = new FileStream(fileManager.prjFileName + "Cap.png", FileMode.Create))
                {
                    PngBitmapEncoder pngImage = new PngBitmapEncoder();
                    pngImage.Frames.Add(BitmapFrame.Create(bmp));
                    pngImage.Save(image);
                }
                string base64String = Convert.ToBase64String(File.ReadAllBytes(fileManager.prjFileName + "Cap.png"));
                File.Delete(fileManager.prjFileName + "Cap.png");

                table.vikingScreenshots.insert(getName.NewName, base64String);
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported to the user, and no screenshot row is
                // inserted.
                log.fatal(log.eApp.designManager, "Unexpected error in get screenshot name " + ex.Message);
                MsgBox.Show(string.Format(res.Str("Unable to take screenshot: {0}"), ex.Message), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            }
        }

        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the options panel and keeps the button caption matching the action it will
            // perform next.
            if (tabControlFrame.Visibility == Visibility.Visible)
            {
                tabControlFrame.Visibility = Visibility.Collapsed;
                btnCollapse.Content = res.Str("Expand Options");
            }
            else
            {
                btnCollapse.Content = res.Str("Collapse Options");
                tabControlFrame.Visibility = Visibility.Visible;
            }
        }
    }
}
