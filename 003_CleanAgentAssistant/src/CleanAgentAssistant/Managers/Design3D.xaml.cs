/*
 * Hosts a 3D pipe-network editor window that routes user input and application-wide data events to
 * a shared draw model. The constructor builds the model, then subscribes to static events on the
 * pipe, nozzle, zone, localization, unit and project sources, and to the model's selection event.
 * Pipe and nozzle change notifications become redraw calls, and selection notifications enable
 * either the pipe panel or the node panel. Closing the window removes the shared subscriptions
 * before disposing the model, and any project change closes the window.
 */
using System;
using System.Windows;
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;

namespace CleanAgentAssistant.Managers
{
    /// <summary>
    /// Interaction logic for Design3D.xaml
    /// </summary>
    public partial class Design3D : Window
    {
        /// <summary>
        /// Created in setContext and used by nearly every handler, so it must exist before eventsOn
        /// runs; it is disposed when the window closes.
        /// </summary>
        private vCalc.CleanAgentAssistant2.managers.Design3d.DrawModel drawModel;

        public Design3D(long qty = 0)
        {
            InitializeComponent();

            Icon = ZenbeRel.res.imageSourceIcon("vInert_icon");

            // Runs before bindControls so the zone label and combo visibility are set from the
            // current zone mode before the list is filled.
            localize();

            bindControls();

            // Must come before eventsOn, which subscribes to drawModel.ModelSelection and
            // drawModel.mainView and would dereference null otherwise.
            setContext();

            eventsOn();
        }

        private void setContext()
        {
            DataContext = drawModel = new vCalc.CleanAgentAssistant2.managers.Design3d.DrawModel(this);

            tabGraphics.DataContext = new vCalc.CleanAgentAssistant2.managers.Design3d.ProxyOptions();

            // Both grids are bound to the selection objects held at the time of this call, not to
            // the ModelSelection properties.
            selectedPipeGrid.DataContext = drawModel.ModelSelection.SelectedPipe;

            selectedNodeGrid.DataContext = drawModel.ModelSelection.SelectedNode;
        }

        private void MainView_MouseDown3D(object sender, RoutedEventArgs e)
        {
            try
            {
                // The as cast yields null for any other argument type, and every exception is
                // discarded, so a failed pick leaves the view and selection as they were.
                drawModel.OnMouseDown3DHandler(sender, e as HelixToolkit.Wpf.SharpDX.MouseDown3DEventArgs);
            }
            catch
            {
            }
        }

        private void eventsOn()
        {
            // These sources are static or shared tables that outlive the window, so each
            // subscription here has a matching removal in eventsOff.
            ZenbeRel.res.localizationEvent += new ZenbeRel.res.localizationEventDelegate(localize);

            fileManager.projectChangedEvent += new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            xDesignManagerData.table.pipe.pipeChangeEvent += new xDesignManagerData.PipeData.pipeChangeDelegate(Pipe_pipeChangeEvent);

            vCalc.CleanAgentAssistant2.managers.Design3d.DrawOptions.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(DrawOptions_PropertyChanged);

            xDesignManagerData.table.pipe.pipeZoomEvent += new xDesignManagerData.PipeData.zoomToPipeDelegate(Pipe_pipeZoomEvent);

            xDesignManagerData.table.nozzle.nozzleChangeEvent += new xDesignManagerData.NozzleData.nozzleChangeDelegate(Nozzle_nozzleChangeEvent);

            drawModel.ModelSelection.selectObjectEvent += new vCalc.CleanAgentAssistant2.managers.Design3d.ModelSelectionHandler.selectObjectDelegate(ModelSelection_selectObjectEvent);

            btnCreatePipe.Click += BtnCreatePipe_Click;

            convertMetricImperialCAA.massSystemChangedEvent += new ConvertMetricImperialCAA.convertMetricImperialCAA.massSystemChangedEventDelegate(ConvertMetricImperialCAA_massSystemChangedEvent);

            Closed += new EventHandler(Design3D_Closed);

            btnScreenshot.Click += BtnScreenshot_Click;

            // Matches the initial state, where the options frame is visible and the next click
            // collapses it.
            btnCollapse.Content = ZenbeRel.res.Str("Collapse Options");
            btnCollapse.Click += BtnCollapse_Click;

            btnDeletePipe.Click += new RoutedEventHandler(BtnDeletePipe_Click);
            btnUndo.Click += new RoutedEventHandler(BtnUndo_Click);
            btnRedo.Click += new RoutedEventHandler(BtnRedo_Click);
            btnResetView.Click += new RoutedEventHandler(BtnResetView_Click);

            drawModel.mainView.MouseDown3D += new RoutedEventHandler(MainView_MouseDown3D);

            cbxZones.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(CbxZones_SelectionChanged);
        }

        private void BtnResetView_Click(object sender, RoutedEventArgs e)
        {
            // Set the camera to look at the node
            var P = drawModel.PipeNetwork.Nodes[0].Point;
            // Looks at the first node from the diagonal direction (-1,-1,-1) with +Z as up; this
            // assumes the network holds at least one node.
            drawModel.Camera.LookAt(new System.Windows.Media.Media3D.Point3D(P.X, P.Y, P.Z), new System.Windows.Media.Media3D.Vector3D(-1, -1, -1), new System.Windows.Media.Media3D.Vector3D(0, 0, 1), 0.3);
            // Refits the view to the whole model while keeping the direction set by LookAt.
            drawModel.mainView.ZoomExtents(200);
        }

        private void BtnRedo_Click(object sender, RoutedEventArgs e)
        {
            xDesignManagerData.rollback.Redo();
        }

        private void BtnUndo_Click(object sender, RoutedEventArgs e)
        {
            xDesignManagerData.rollback.Undo();
        }

        private void CbxZones_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // An empty selection maps to -1. Otherwise the boxed Key is unboxed as long, which
            // requires the zone keys to be stored as long. The zone is stored before the pipe
            // table is re-read and the drawing refreshed.
            xDesignManagerData.table.selneRix.CurrentZoneId = cbxZones.SelectedValue == null ? -1 : (long)cbxZones.SelectedValue;
            xDesignManagerData.table.pipe.read();
            drawModel.ProcessPipeUpdate();
        }

        private void BtnDeletePipe_Click(object sender, RoutedEventArgs e)
        {
            drawModel.ModelSelection.SelectedPipe.DeletePipe();
        }

        private void BtnCreatePipe_Click(object sender, RoutedEventArgs e)
        {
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

        private void ModelSelection_selectObjectEvent(string action, HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D selection)
        {
            // "remove" and "clear" both disable every selection input; "rebind" and any other
            // action string change nothing.
            switch(action)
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
            // Runs before eventsOn, so setting SelectedValue below does not yet reach
            // CbxZones_SelectionChanged and does not trigger a pipe re-read.
            xDesignManagerData.table.selneRix.buildZoneLists(true); // get all zones
            cbxZones.ItemsSource = xDesignManagerData.table.selneRix.dAllZones;
            // Items are key/value pairs: the value text is displayed, and the key serves as the
            // zone id.
            cbxZones.DisplayMemberPath = "Value";
            cbxZones.SelectedValuePath = "Key";
            cbxZones.SelectedValue = xDesignManagerData.table.selneRix.CurrentZoneId;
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

        /// <summary>
        /// The pipe tests run before the node tests, and each checks the mesh's DataContext and
        /// then the mesh itself. Exactly one panel ends up enabled, and a selection of any other
        /// type leaves both panels as they were.
        /// </summary>
        private void addModelSelection(HelixToolkit.Wpf.SharpDX.MeshGeometryModel3D selection)
        {
            if (selection.DataContext is vCalc.CleanAgentAssistant2.managers.Design3d.DrawPipe)
            {
                enableSelectedPipeInputs();
                disabledSelectedNodeInputs();
            }
            else if (selection is vCalc.CleanAgentAssistant2.managers.Design3d.DrawPipe)
            {
                enableSelectedPipeInputs();
                disabledSelectedNodeInputs();
            }
            else if (selection.DataContext is vCalc.CleanAgentAssistant2.managers.Design3d.DrawNode)
            {
                disableSelectedPipeInputs();
                enableSelectedNodeInputs();
            }
            else if (selection is vCalc.CleanAgentAssistant2.managers.Design3d.DrawNode)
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
            // Removal with a new delegate instance works because delegates compare equal when
            // target and method match.
            ZenbeRel.res.localizationEvent -= new ZenbeRel.res.localizationEventDelegate(localize);

            fileManager.projectChangedEvent -= new fileManager.projectChangedDelegate(FileManager_projectChangedEvent);
            xDesignManagerData.table.pipe.pipeChangeEvent -= new xDesignManagerData.PipeData.pipeChangeDelegate(Pipe_pipeChangeEvent);
            xDesignManagerData.table.nozzle.nozzleChangeEvent -= new xDesignManagerData.NozzleData.nozzleChangeDelegate(Nozzle_nozzleChangeEvent);

            vCalc.CleanAgentAssistant2.managers.Design3d.DrawOptions.PropertyChanged -= new System.ComponentModel.PropertyChangedEventHandler(DrawOptions_PropertyChanged);
            xDesignManagerData.table.pipe.pipeZoomEvent -= new xDesignManagerData.PipeData.zoomToPipeDelegate(Pipe_pipeZoomEvent);

            drawModel.ModelSelection.selectObjectEvent -= new vCalc.CleanAgentAssistant2.managers.Design3d.ModelSelectionHandler.selectObjectDelegate(ModelSelection_selectObjectEvent);
            btnCreatePipe.Click -= BtnCreatePipe_Click;

            btnDeletePipe.Click -= new RoutedEventHandler(BtnDeletePipe_Click);
            btnUndo.Click -= new RoutedEventHandler(BtnUndo_Click);
            btnRedo.Click -= new RoutedEventHandler(BtnRedo_Click);
            btnResetView.Click -= new RoutedEventHandler(BtnResetView_Click);
            drawModel.mainView.MouseDown3D -= new RoutedEventHandler(MainView_MouseDown3D);

            convertMetricImperialCAA.massSystemChangedEvent -= new ConvertMetricImperialCAA.convertMetricImperialCAA.massSystemChangedEventDelegate(ConvertMetricImperialCAA_massSystemChangedEvent);
        }

        private void Design3D_Closed(object sender, EventArgs e)
        {
            // Unsubscribing first ensures a shared event raised during or after Dispose cannot
            // reach the disposed model.
            eventsOff();
            drawModel.Dispose();
        }

        private void DrawOptions_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            drawModel.UpdateDrawOptions(e.PropertyName);
        }

        private void Pipe_pipeChangeEvent(string action)
        {
            // Each pipe-table action maps to its own draw-model step, and unrecognized actions are
            // ignored.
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
            // Labels are refreshed and bound selection properties are re-raised so the grids show
            // values in the new unit system.
            localize();
            drawModel.PipeNetwork.UpdateLabels(false);
            drawModel.ModelSelection.ForcePropertyChanged();
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // Any project action closes the window, and Design3D_Closed then detaches the handlers
            // and disposes the model.
            Close();
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {

        }

        /// <summary>
        /// Name is ignored; the parameter fits the localization event signature. Both length-unit
        /// labels show the same feet string.
        /// </summary>
        public void localize(string Name = "")
        {
            pipeLengthUnits.Text = ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet;

            nodeLengthUnits.Text = ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet;
            
            lblzones.Text = xDesignManagerData.table.selneRix.strZone;
            // The zone label and combo are shown only in multi-zone mode and are collapsed
            // otherwise.
            cbxZones.Visibility = lblzones.Visibility = xDesignManagerData.table.selneRix.isMultiZone ? Visibility.Visible : Visibility.Collapsed;
        }

        private void BtnScreenshot_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string name = "";
                var dlg = new DesignManager.Dialogs.PromptForName(ref name);
                dlg.lblNew.Text = ZenbeRel.res.Str("Enter a name for the picture");
                dlg.Title = ZenbeRel.res.Str("Picture Name");
                dlg.ShowDialog();
                // A blank or whitespace-only name cancels without capturing; the result is read
                // from dlg.NewName, not from the ref variable.
                if (dlg.NewName.Trim() == "") { return; }

                var bmp = HelixToolkit.Wpf.SharpDX.ViewportExtensions.RenderBitmap(mainView);
                // The PNG is written to a temporary file named after the project file plus
                // "Cap.png", and the using block closes the stream so the file can be read back
                // below.
                using (var stream = new System.IO.FileStream(fileManager.prjFileName + "Cap.png", System.IO.FileMode.Create))
                {
                    System.Windows.Media.Imaging.PngBitmapEncoder encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    System.Windows.Media.Imaging.BitmapFrame outputFrame = System.Windows.Media.Imaging.BitmapFrame.Create(bmp);
                    encoder.Frames.Add(outputFrame);
                    encoder.Save(stream);
                }

                // The image is stored as a Base64 string, and the temporary file is deleted before
                // the row is inserted.
                string sPic = Convert.ToBase64String(System.IO.File.ReadAllBytes(fileManager.prjFileName + "Cap.png"));
                System.IO.File.Delete(fileManager.prjFileName + "Cap.png");

                xDesignManagerData.table.vikingScreenshots.insert(dlg.NewName, sPic);
            }
            catch (Exception err)
            {
                // Any failure in prompting, rendering, file access or the insert ends here, where
                // it is logged and then reported to the user.
                BelsaVia.log.fatal(BelsaVia.log.eApp.Design3d, "Unexpected error in get screenshot name " + err.Message, true);
                BelsaVia.MsgBox.Show(string.Format(ZenbeRel.res.Str("Unable to take screenshot: {0}"), err.Message),
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
        }

        private void BtnCollapse_Click(object sender, RoutedEventArgs e)
        {
            // The button text names the action the next click will perform, so it is set opposite
            // to the visibility being applied.
            if ( tabControlFrame.Visibility == Visibility.Visible)
            {
                tabControlFrame.Visibility = Visibility.Collapsed;
                btnCollapse.Content = ZenbeRel.res.Str("Expand Options");
            }
            else
            {
                btnCollapse.Content = ZenbeRel.res.Str("Collapse Options");
                tabControlFrame.Visibility = Visibility.Visible;
            }
        }
    }
}
