/*
 * Hosts a WPF window around a 3D pipe-network drawing. The constructor creates a DrawModel as the
 * DataContext and binds the zone list, then subscribes handlers to table, option, unit, project
 * and button events. Pipe, nozzle, zone and option changes are passed on to the DrawModel, and
 * selection events switch which property inputs can be edited. eventsOn reads
 * drawModel.ModelSelection and drawModel.mainView, so setContext must run before it. On close,
 * eventsOff removes the handlers and the model is disposed; any project change closes the window.
 */
using System;
using System.Windows.Input;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using HelixToolkit.Wpf.SharpDX;
using System.Windows.Media.Media3D;
using Point3D = System.Windows.Media.Media3D.Point3D;
using Vector3D = System.Windows.Media.Media3D.Vector3D;
using System.Windows.Threading;
using BelsaVia;
using ZenbeRel;
using xDesignManagerData;
using ConvertMetricImperialCAA;
using DesignManager.Dialogs;
using CleanAgentAssistant.helpers;
using static CleanAgentAssistant.helpers.fileManager;
using System.Xml.Linq;

namespace CleanAgentAssistant.Managers
{
    public partial class Design3D : Window
    {
        public Design3D(long qty = 0)
        {
            InitializeComponent();
            Icon = res.imageSourceIcon("vInert_icon");

            localize();

            bindControls();
            setContext();
            eventsOn();
        }

        /// <summary>
        /// Created once in setContext and disposed in Design3D_Closed; as the window's DataContext
        /// it is also what the XAML bindings resolve against.
        /// </summary>
        vCalc.CleanAgentAssistant2.managers.Design3d.DrawModel drawModel;
        private void setContext()
        {
            DataContext = drawModel = new vCalc.CleanAgentAssistant2.managers.Design3d.DrawModel(this);
            // The graphics tab gets its own ProxyOptions context instead of inheriting the
            // DrawModel.
            tabGraphics.DataContext = new vCalc.CleanAgentAssistant2.managers.Design3d.ProxyOptions();
            // These grids bind to the SelectedPipe and SelectedNode instances that exist now; a
            // later reassignment of either property does not reach these DataContexts.
            selectedPipeGrid.DataContext = drawModel.ModelSelection.SelectedPipe;
            selectedNodeGrid.DataContext = drawModel.ModelSelection.SelectedNode;
        }


        /// <summary>
        /// Raid when a mouse down event is happening on the 3D Drwaing engine
        /// This is most likely used to select a pipe
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainView_MouseDown3D(object sender, RoutedEventArgs e) {

            // The `as` cast yields null for any other argument type, and every exception from the
            // model's hit handling is swallowed, so a failed click never escapes the 3D view's
            // event.
            try {
                drawModel.OnMouseDown3DHandler(sender, e as MouseDown3DEventArgs);
            } catch (Exception ex) {
                return;
            }
        }

        private void eventsOn()
        {
            res.localizationEvent += localize;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            table.pipe.pipeChangeEvent += Pipe_pipeChangeEvent;
            // The event is reached through the type name, so it is static and shared; it must be
            // removed in eventsOff or it keeps this window reachable after closing.
            vCalc.CleanAgentAssistant2.managers.Design3d.DrawOptions.PropertyChanged += DrawOptions_PropertyChanged;
            table.pipe.pipeZoomEvent += Pipe_pipeZoomEvent;
            table.nozzle.nozzleChangeEvent += Nozzle_nozzleChangeEvent;
            drawModel.ModelSelection.selectObjectEvent += ModelSelection_selectObjectEvent;
            btnCreatePipe.Click += BtnCreatePipe_Click;
            convertMetricImperialCAA.massSystemChangedEvent += ConvertMetricImperialCAA_massSystemChangedEvent;
            Closed += Design3D_Closed;
            btnScreenshot.Click += BtnScreenshot_Click;
            // The initial caption matches the options panel starting visible, which
            // BtnCollapse_Click relies on when it toggles.
            btnCollapse.Content = res.Str("Collapse Options");
            btnCollapse.Click += BtnCollapse_Click;
            btnDeletePipe.Click += BtnDeletePipe_Click;
            btnUndo.Click += BtnUndo_Click;
            btnRedo.Click += BtnRedo_Click;
            btnResetView.Click += BtnResetView_Click;
            drawModel.mainView.MouseDown3D += MainView_MouseDown3D;
            cbxZones.SelectionChanged += CbxZones_SelectionChanged;
        }

        private void BtnResetView_Click(object sender, RoutedEventArgs e)
        {
            // Nodes[0] is used as the camera target, so an empty network has nothing to reset to.
            if (drawModel.PipeNetwork.Nodes.Count == 0)
                return;
            var topNodePoint = drawModel.PipeNetwork.Nodes[0].Point;
            // The top node is only the target. The camera looks along (-1,-1,-1), from the
            // +X,+Y,+Z side downward, with Z as up.
            drawModel.Camera.LookAt(new Point3D(topNodePoint.X, topNodePoint.Y, topNodePoint.Z), new System.Windows.Media.Media3D.Vector3D(-1, -1, -1), new System.Windows.Media.Media3D.Vector3D(0, 0, 1), 0.3);
            // ZoomExtents then refits the view to the whole model, so the final framing covers all
            // geometry and not just the first node.
            drawModel.mainView.ZoomExtents(200);
        }

        private void BtnRedo_Click(object sender, RoutedEventArgs e)
        {
            rollback.Redo();
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            rollback.Undo();
        }

        private void CbxZones_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection maps to -1; otherwise SelectedValue is the zone Key set in
            // bindControls, cast to long. The zone id is set first, then the pipe table is re-read
            // and the drawing refreshed.
            table.selneRix.CurrentZoneId = cbxZones.SelectedValue == null ? -1 : (long)cbxZones.SelectedValue;
            table.pipe.read();
            drawModel.ProcessPipeUpdate();
        }

        private void BtnDeletePipe_Click(object sender, RoutedEventArgs e)
        {
            // Acts on whatever pipe is currently selected; the button is enabled only after
            // addModelSelection sees a pipe.
            drawModel.ModelSelection.SelectedPipe.DeletePipe();
        }

        private void BtnCreatePipe_Click(object sender, RoutedEventArgs e)
        {
            // Grows the network from the selected node; the button is enabled only while a node is
            // selected.
            drawModel.ModelSelection.SelectedNode.CreatePipe();
        }

        private void NozzleType_nozzleChangeEvent()
        {
            drawModel.UpdateNozzles();            
        }

        private void Nozzle_nozzleChangeEvent()
        {
            drawModel.UpdateNozzles();
        }

        private void ModelSelection_selectObjectEvent(string action, MeshGeometryModel3D selection)
        {
            // "add" enables inputs for the kind of object selected; "remove" and "clear" both
            // disable every input; "rebind" and any other string change nothing.
            switch (action)
            {
                case "add":
                    addModelSelection(selection);
                    break;
                case "remove":
                    removeModelSelection();
                    break;
                case "rebind":
                    break;
                case "clear":
                    removeModelSelection();
                    break;
                
            }
        }

        private void bindControls()
        {
            // Items are key/value pairs: Value is the shown text and Key is the zone id.
            // bindControls runs before eventsOn, so this initial SelectedValue does not fire
            // CbxZones_SelectionChanged and no re-read happens at startup.
            table.selneRix.buildZoneLists(true);
            cbxZones.ItemsSource = table.selneRix.dAllZones;
            cbxZones.DisplayMemberPath = "Value";
            cbxZones.SelectedValuePath = "Key";
            cbxZones.SelectedValue = table.selneRix.CurrentZoneId;
        }

        private void disabledSelectedNodeInputs()
        {
            inpNodeLength.IsEnabled = false;
            cbxNodeDiameter.IsEnabled = false;
            cbxNodeDirection.IsEnabled = false;
            cbxFollowNodes.IsEnabled = false;
            btnCreatePipe.IsEnabled = false;
        }
        private void enableSelectedNodeInputs()
        {
            inpNodeLength.IsEnabled = true;
            cbxNodeDiameter.IsEnabled = true;
            cbxNodeDirection.IsEnabled = true;
            cbxFollowNodes.IsEnabled = true;
            btnCreatePipe.IsEnabled = true;
        }

        private void disableSelectedPipeInputs()
        {
            inpEndNodeName.IsEnabled = false;
            inpStartNodeName.IsEnabled = false;
            inpLength.IsEnabled = false;
            cbxSelectedDiameter.IsEnabled = false;
            cbxSelectedDirection.IsEnabled = false;
            btnDeletePipe.IsEnabled = false;
        }
        private void enableSelectedPipeInputs()
        {
            inpEndNodeName.IsEnabled = true;
            inpStartNodeName.IsEnabled = true;
            inpLength.IsEnabled = true;
            cbxSelectedDiameter.IsEnabled = true;
            cbxSelectedDirection.IsEnabled = true;
            btnDeletePipe.IsEnabled = true;
        }

        private void removeModelSelection()
        {
            disableSelectedPipeInputs();
            disabledSelectedNodeInputs();
        }

        private void addModelSelection(MeshGeometryModel3D selection)
        {
            // Both the DataContext and the object itself are tested for each kind. Pipe tests come
            // first, so an object that matches both kinds is treated as a pipe. A selection
            // matching neither leaves every input as it was.
            if (selection.DataContext is vCalc.CleanAgentAssistant2.managers.Design3d.DrawPipe)
            {
                enableSelectedPipeInputs();
                disabledSelectedNodeInputs();
            }
            else if ((object)selection is vCalc.CleanAgentAssistant2.managers.Design3d.DrawPipe)
            {
                enableSelectedPipeInputs();
                disabledSelectedNodeInputs();
            }
            else if (selection.DataContext is vCalc.CleanAgentAssistant2.managers.Design3d.DrawNode) {
                disableSelectedPipeInputs();
                enableSelectedNodeInputs();
            }
            else if ((object)selection is vCalc.CleanAgentAssistant2.managers.Design3d.DrawNode)
            {
                disableSelectedPipeInputs();
                enableSelectedNodeInputs();
            }
        }

        private void Pipe_pipeZoomEvent(string uniqueId)
        {
            drawModel.ZoomToPipe(uniqueId);
        }

        private void eventsOff()
        {
            res.localizationEvent -= localize;
            fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            table.pipe.pipeChangeEvent -= Pipe_pipeChangeEvent;
            table.nozzle.nozzleChangeEvent -= Nozzle_nozzleChangeEvent;
            vCalc.CleanAgentAssistant2.managers.Design3d.DrawOptions.PropertyChanged -= DrawOptions_PropertyChanged;
            table.pipe.pipeZoomEvent -= Pipe_pipeZoomEvent;
            drawModel.ModelSelection.selectObjectEvent -= ModelSelection_selectObjectEvent;
            btnCreatePipe.Click -= BtnCreatePipe_Click;
            btnDeletePipe.Click -= BtnDeletePipe_Click;
            btnUndo.Click -= BtnUndo_Click;
            btnRedo.Click -= BtnRedo_Click;
            btnResetView.Click -= BtnResetView_Click;
            drawModel.mainView.MouseDown3D -= MainView_MouseDown3D;
            convertMetricImperialCAA.massSystemChangedEvent -= ConvertMetricImperialCAA_massSystemChangedEvent;

        }

        /// <summary>
        /// Handlers come off before disposal, so no shared event can call into a disposed model.
        /// </summary>
        private void Design3D_Closed(object sender, EventArgs e)
        {
            eventsOff();
            drawModel.Dispose();
        }

        private void DrawOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only the property name is passed on; the model decides what to redraw.
            drawModel.UpdateDrawOptions(e.PropertyName);
        }

        private void Pipe_pipeChangeEvent(string action)
        {
            // Action strings other than these four are ignored.
            switch (action)
            {
                case "insert":
                    drawModel.ProcessPipeInsert(); 
                    break;
                case "create":
                    drawModel.ProcessPipeCreate();
                    break;
                case "update":
                    drawModel.ProcessPipeUpdate();
                    break;
                case "delete":
                    drawModel.ProcessPipeDelete();
                    break;
            }
        }

        private void ConvertMetricImperialCAA_massSystemChangedEvent(long newMassSystem)
        {
            // Refreshes the unit text labels for the new system before the drawing labels are
            // rebuilt.
            localize();
            //does not pick up labels changes in collection so need to manually refresh
            drawModel.PipeNetwork.UpdateLabels(false);
            drawModel.ModelSelection.ForcePropertyChanged();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Closes regardless of action or bInitial; Close raises Closed, which runs the cleanup
            // in Design3D_Closed.
            this.Close();   
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
        }

        #region Localization

        /// <summary>
        /// Name is ignored. Both length captions take the converter's feet string, and the zone
        /// label and combo box are shown only when the project has more than one zone.
        /// </summary>
        public void localize(string Name = "")
        {
            pipeLengthUnits.Text = convertMetricImperialCAA.strFeet;
            nodeLengthUnits.Text = convertMetricImperialCAA.strFeet;
            lblzones.Text = table.selneRix.strZone;
            cbxZones.Visibility = lblzones.Visibility = table.selneRix.isMultiZone ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion

        private void BtnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string name = "";
                // The entered name is read back from fpn.NewName, not from the ref variable, and a
                // blank or whitespace-only name cancels before anything is rendered.
                PromptForName fpn = new PromptForName(ref name);
                fpn.lblNew.Text = res.Str("Enter a name for the picture");
                fpn.Title = res.Str("Picture Name");
                fpn.ShowDialog();
                if (fpn.NewName.Trim() == "")
                    return;

                BitmapSource renderBitmap = mainView.RenderBitmap();

                // The PNG goes to a temporary file named from the project path plus "Cap.png"
                // (project "job" gives "jobCap.png"). It is read back as Base64, deleted, and
                // stored under the chosen name.
                using (System.IO.FileStream stream = new System.IO.FileStream(prjFileName + "Cap.png", System.IO.FileMode.Create))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
                    encoder.Save(stream);
                }
                string img = Convert.ToBase64String(System.IO.File.ReadAllBytes(prjFileName + "Cap.png"));
                System.IO.File.Delete(prjFileName + "Cap.png");

                table.vikingScreenshots.insert(fpn.NewName, img);
            }
            catch (Exception ex)
            {
                // Any failure in naming, rendering or file handling is logged and shown to the
                // user, and no screenshot is stored.
                BelsaVia.log.fatal(log.eApp.MainApp, "Unexpected error in get screenshot name " + ex.Message, true);
                MsgBox.Show(string.Format(res.Str("Unable to take screenshot: {0}"), ex.Message), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }
        }

        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            // The caption always names what the next click will do.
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
