/*
 * Drives an on-screen keypad whose keys change with the grid column being edited in the weld,
 * thread and ISP Drop line and piece frames. Column-change events from those frames reach
 * columnChangedEvent. It picks a keypad type, rebuilds the shared
 * rallaLinData.table.componentKeyPad model and shows either a mode label or a category or
 * sub-category combo. bindControls then copies the model's key labels onto the buttons. In normal
 * mode a click goes to KeyPadManager and may move the grid to the next cell. In quick edit mode a
 * click picks a key, and a combo choice stores a new component for that key. quickEditMode,
 * selectedKey, selectedButton and cbxCategoryType are shared between the click, combo and Delete
 * handlers, and all subscriptions are made on Loaded and removed on Unloaded.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using rallaLin.Messages;
using rallaLin.Param;
using rallaLinData;
using rallaLin.Managers;
using rallaLin.frames;
using LorneBex;
using BelsaVia;

namespace rallaLin.frames
{
    /// <summary>
    /// Interaction logic for frameKeypad_source.xaml
    /// </summary>
  

    public partial class frameKeypad_source
    {
        public string TabName { get; set; } = "";

        /// <summary>
        /// Table name taken from MainWindow.TabTableName() on load; the config, fit-position and
        /// combo handlers compare it with the weld and thread table names to choose which setting
        /// to write or which keypad to rebuild.
        /// </summary>
        public string TableName { get; set; } = "";
        /// <summary>
        /// When true, a keypad click picks a key to reassign instead of typing. The edit button
        /// toggles it; Escape, any column change and an unreadable combo choice clear it.
        /// </summary>
        private bool quickEditMode = false;

        /// <summary>
        /// dKeyPad value of the button clicked in quick edit mode; used as the dPad key by the
        /// Delete handler and as the key written by insertDirect.
        /// </summary>
        private string selectedKey = "";
        private string selectedButton = "";
        /// <summary>
        /// Keypad type captured when the quick-edit combo is filled, so the selection handler
        /// stores the choice for the type that produced the list.
        /// </summary>
        private SubCategory.eSubCategoryType cbxCategoryType;

        public frameKeypad_source()
        {
            InitializeComponent();
            // Every binding in the page reads from the one shared keypad model that this code also
            // rebuilds and reads directly.
            DataContext = rallaLinData.table.componentKeyPad;
        }

        /// <summary>
        /// Re-localizes after every project change except "close".
        /// </summary>
        private void FileManager_projectChangedEvent1(string action, bool bInitial)
        {
            if (action == "close")
                return;

            localize();
        }

        private void eventsOn()
        {
            // Removing first means a second Loaded without an Unloaded does not attach each
            // handler twice.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;

            helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent1;
            // All six line and piece frames feed the same handler, so the keypad follows whichever
            // grid last changed column.
            frameWeldLines.lineChangedChangedEvent += columnChangedEvent;
            frameThreadLines.lineChangedChangedEvent += columnChangedEvent;
            frameWeldPieces.pieceChangedChangedEvent += columnChangedEvent;
            frameThreadPieces.pieceChangedChangedEvent += columnChangedEvent;
            frameISPDropPieces.pieceChangedChangedEvent += columnChangedEvent;
            frameISPDropLines.lineChangedChangedEvent += columnChangedEvent;

            rallaLin.Managers.KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;

           rallaLinData.ComponentKeyPad.componentKeyPadChangedEvent += Components_componentKeyPadChangedEvent;
            btnEdit.MouseDown += BtnEdit_MouseDown;
            rallaLinData.Components.componentChangedEvent += Components_componentChangedEvent;
            configNameSpace.config_rallaLin.configurationChangedEvent += Config_rallaLin_configurationChangedEvent;
            rallaLinData.ComponentsFitPos.Event += ComponentsFitPos_Event;

            // Attached only here, after Page_Loaded's initial columnChangedEvent calls have set
            // cbxCategory.SelectedValue, so those setup assignments do not write pipe-category
            // settings.
            cbxCategory.SelectionChanged += cbxCategory_SelectionChanged;
        }

        /// <summary>
        /// Mirrors eventsOn handler for handler; also called at the start of eventsOn.
        /// </summary>
        private void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent1;
            frameWeldLines.lineChangedChangedEvent -= columnChangedEvent;
            frameThreadLines.lineChangedChangedEvent -= columnChangedEvent;
            frameWeldPieces.pieceChangedChangedEvent -= columnChangedEvent;
            frameThreadPieces.pieceChangedChangedEvent -= columnChangedEvent;
            frameISPDropPieces.pieceChangedChangedEvent -= columnChangedEvent;
            frameISPDropLines.lineChangedChangedEvent -= columnChangedEvent;

            rallaLin.Managers.KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;

            rallaLinData.ComponentKeyPad.componentKeyPadChangedEvent -= Components_componentKeyPadChangedEvent;
            btnEdit.MouseDown -= BtnEdit_MouseDown;
            rallaLinData.Components.componentChangedEvent -= Components_componentChangedEvent;
            configNameSpace.config_rallaLin.configurationChangedEvent -= Config_rallaLin_configurationChangedEvent;
            rallaLinData.ComponentsFitPos.Event -= ComponentsFitPos_Event;

            cbxCategory.SelectionChanged -= cbxCategory_SelectionChanged;
        }

        /// <summary>
        /// Rebuilds the cached fit positions, then switches the keypad to fitting-position mode.
        /// This happens whatever column was active, so it also ends quick edit.
        /// </summary>
        private void ComponentsFitPos_Event(string actionName, long id)
        {
            rallaLinData.table.componentKeyPad.buildFitPositions();
            columnChangedEvent(TableName, "fitting_pos");
        }

        /// <summary>
        /// Only two setting names matter. ShowOutAt45 swaps between the normal and 45-degree
        /// fitting-position keypads, and LengthKeyPadType rebuilds the length keypad; any other
        /// name is ignored.
        /// </summary>
        private void Config_rallaLin_configurationChangedEvent(string config)
        {
            if (config == "ShowOutAt45")
            { // FittingPositionMap

                columnChangedEvent(TableName, "fitting_pos");
            }
            else if (config == "LengthKeyPadType")
            {
                columnChangedEvent(TableName, "length_str");
            }

        }

        /// <summary>
        /// Handles only Escape and Delete; for any other action autoNext and keyHandled are left as
        /// the caller passed them.
        /// </summary>
        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType,
                                             rallaLinData.ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {
            if (actionName == "Escape")
            {
                // Escape always leaves quick edit, with autoNext false so no cell move follows,
                // and marks the key handled.
                quickEditMode = false;
                showHideEdit();
                autoNext = false;
                keyHandled = true;
                return;
            }

            if (actionName == "Delete")
            {
                try
                {
                    // Delete is acted on only in quick edit mode; otherwise it passes through
                    // untouched.
                    if (quickEditMode)
                    {
                        Dictionary<string, string> dComponents = (Dictionary<string, string>)cbxSelectButton.ItemsSource;
                        // selectedKey must be a dPad key. Before any key has been clicked it is
                        // empty, the lookup throws, and the catch leaves autoNext and keyHandled
                        // unchanged.
                        string sRemove = rallaLinData.table.componentKeyPad.dPad[selectedKey].gid;
                        string sKey = selectedKey;

                        rallaLinData.table.componentKeyPad.delete(sRemove);

                        // Clearing the cache for the current type and then rebinding makes the
                        // button labels show the deletion at once.
                        rallaLinData.table.componentKeyPad.cacheReset(rallaLinData.table.componentKeyPad.CurrentType);
                        bindControls();

                        autoNext = false; // TAB
                        keyHandled = true;
                    }
                }
                catch { }
            }


        }

        /// <summary>
        /// Switches the keypad to the mode for one grid column. sortMemberPath picks the mode,
        /// tableName picks the weld, thread or ISP Drop variant, and dataRow is read only for
        /// "fitting_sizes".
        /// </summary>
        void columnChangedEvent(string tableName, string sortMemberPath, System.Data.DataRowView dataRow = null)
        {

            cbxCategory.Visibility = cbxSubCategory.Visibility = Visibility.Hidden;
            lblMode.Visibility = Visibility.Visible;

            // Both sub-category handlers are detached before the switch fills and selects
            // cbxSubCategory. Only the fitting branch that is taken reattaches one, so filling the
            // combo does not fire a handler.
            cbxSubCategory.SelectionChanged -= cbxSubCategory_SelectionChanged;
            cbxSubCategory.SelectionChanged -= cbxThreadSubCategory_SelectionChanged; 

            // Every column change ends quick edit. showHideEdit makes btnEdit visible again, and
            // several cases below hide it for their mode.
            quickEditMode = false;
            showHideEdit();
            rallaLinData.table.componentKeyPad.hideImages = "hide";

            switch (sortMemberPath)
            {
                case "ispdrop_name":
                    lblMode.Text = "ISP Drop";
                    cbxCategory.Visibility = Visibility.Hidden;
                    lblMode.Visibility = Visibility.Visible;
                    rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ISPDrop);
                    break;

                case "pipe_name":
                    lblMode.Text = "Pipe Name";
                    cbxCategory.Visibility = Visibility.Visible;
                    lblMode.Visibility = Visibility.Hidden;
                    // Weld lines and weld pieces use the weld pipe keypad and WeldPipeCategory;
                    // every other table uses the thread ones. Example: tableName equal to
                    // weldLines.TableNamePieces gives WeldPipe.
                    bool isWeld = tableName == rallaLinData.table.weldLines.TableName || tableName == rallaLinData.table.weldLines.TableNamePieces;
                    
                    this.cbxCategory.ItemsSource = rallaLinData.table.category.getCategoryPipes();
                    // When cbxCategory_SelectionChanged is attached, a change here writes the
                    // category back to config and re-enters this method with "pipe_name". That
                    // nested call selects the same value, so the selection does not change again.
                    this.cbxCategory.SelectedValue = isWeld ? table.config.WeldPipeCategory : table.config.ThreadPipeCategory;

                    rallaLinData.table.componentKeyPad.buildKeyPad(isWeld ? SubCategory.eSubCategoryType.WeldPipe : SubCategory.eSubCategoryType.ThreadPipe);
                    break;

                case "diameter_str":
                    lblMode.Text = "Diameter";
                    // Only the weld outlet table gets the weld diameter keypad and only ISP Drop
                    // pieces get the ISP Drop one; any other table falls to the thread diameter
                    // keypad.
                    if (tableName == table.weldOutlet.TableName)
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.WeldDiameter);
                    else if (tableName == table.ispDropPieces.TableName)
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ISPropDiameter);
                    else
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ThreadDiameter);
                    break;

                case "end_prep":

                    // Only the weld outlet table counts as weld; any other table gets the thread
                    // end-prep keypad.
                    if (tableName == table.weldOutlet.TableName)
                    {
                        lblMode.Text = "End Prep Weld";
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.EndPrep);
                    }
                    else
                    {
                        lblMode.Text = "End Prep Thread";
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.EndPrepThread);
                    }
                    break;

                case "color_name":

                    // Both branches build the same Color keypad and differ only in the label text.
                    if (tableName == table.weldOutlet.TableName)
                    {
                        lblMode.Text = "Color Weld";
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Color);
                    }
                    else
                    {
                        lblMode.Text = "Color Thread";
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Color);
                    }
                    break;

                case "fitting":

                    // The weld branch needs both the weld outlet table and a current weld piece
                    // whose make_on is "No". Example: a weld outlet row with make_on "Yes" fails
                    // this test, is not the ISP Drop table, and so gets the Thread Fitting keypad.
                    if (tableName == table.weldOutlet.TableName && (string)frameWeldPieces.currentRow["make_on"] == "No")
                    {
                        this.cbxSubCategory.ItemsSource = rallaLinData.table.subCategory.getSubCategoryFittingsWeld();

                        // An empty saved sub-category selects the first entry; otherwise the saved
                        // one is restored.
                        if (rallaLinData.table.config.WeldFittingSubCategoryGID == "")
                        {
                            this.cbxSubCategory.SelectedIndex = 0;
                        }
                        else
                            this.cbxSubCategory.SelectedValue = rallaLinData.table.config.WeldFittingSubCategoryGID;

                        // Attached only after the selection is set, so restoring the saved
                        // sub-category does not rebuild the keypad a second time.
                        this.cbxSubCategory.SelectionChanged += cbxSubCategory_SelectionChanged;

                        lblMode.Text = "Weld Fitting";
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.WeldOutlet);
                    }
                    else if (tableName == table.ispDropPieces.TableName)
                    {
                        this.cbxSubCategory.ItemsSource = rallaLinData.table.subCategory.getSubCategoryFittingsISPDrop();

                        // The ISP Drop sub-category is not saved in config and always starts at
                        // the first entry.
                        this.cbxSubCategory.SelectedIndex = 0;

                        this.cbxSubCategory.SelectionChanged += cbxSubCategory_SelectionChanged;

                        lblMode.Text = "ISP Drop Fittings";
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ISPDropFitting);
                    }

                    else
                    {

                        lblMode.Visibility = Visibility.Hidden;
                        this.cbxSubCategory.ItemsSource = rallaLinData.table.subCategory.getSubCategoryFittings();

                        if (rallaLinData.table.config.ThreadFittingSubCategoryGID == "")
                        {
                            this.cbxSubCategory.SelectedIndex = 0;

                        }
                        else
                            this.cbxSubCategory.SelectedValue = rallaLinData.table.config.ThreadFittingSubCategoryGID;

                        // Thread fittings use their own handler, which writes
                        // ThreadFittingSubCategoryGID whatever the current table is.
                        this.cbxSubCategory.SelectionChanged += cbxThreadSubCategory_SelectionChanged;

                        lblMode.Text = "Thread Fitting";
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Fitting);
                    }

                    // In all three fitting branches the sub-category combo replaces the mode
                    // label, although the label text was still set.
                    cbxSubCategory.Visibility = Visibility.Visible;
                    lblMode.Visibility = Visibility.Hidden;
                    break;

                case "fitting_pos":
                    lblMode.Text = "Fitting Position";
                    // ShowOutAt45 must equal "on" exactly for the 45-degree positions; any other
                    // value gives the normal map.
                    rallaLinData.table.componentKeyPad.buildKeyPad(configNameSpace.config_rallaLin.ShowOutAt45 == "on" ?
                                                            SubCategory.eSubCategoryType.FittingPositions45 : SubCategory.eSubCategoryType.FittingPositions);
                    // Quick edit is not offered for fitting positions.
                    btnEdit.Visibility = Visibility.Hidden;
                    break;

                case "fitting_sizes":
                    btnEdit.Visibility = Visibility.Hidden;
                    // The row must be passed in, and its gid, component_gid, fitting and make_on
                    // columns are cast to string. Thread and ISP Drop pieces pass the row's own
                    // gid, while weld rows pass weld_piece_gid.
                    if (tableName == rallaLinData.table.threadPieces.TableName)
                    {
                        lblMode.Text = "Fitting Size";
                        System.Data.DataRowView dr = (dataRow);

                        rallaLinData.table.componentKeyPad.buildFitSizesThread((string)dr["gid"], (string)dr["component_gid"],
                                                        (string)dr["fitting"], (string)dr["make_on"]);
                    }

                    else if (tableName == rallaLinData.table.ispDropPieces.TableName)
                    {
                        lblMode.Text = "Fitting Size";
                        System.Data.DataRowView dr = (dataRow);
                        rallaLinData.table.componentKeyPad.buildFitSizesISPDrop((string)dr["gid"], (string)dr["component_gid"],
                                                        (string)dr["fitting"], (string)dr["make_on"]);
                    }

                    else
                    {
                        lblMode.Text = "Outlet Size";
                        System.Data.DataRowView dr = (dataRow);
                        rallaLinData.table.componentKeyPad.buildFitSizesWeld((string)dr["weld_piece_gid"], (string)dr["component_gid"],
                                                        (string)dr["fitting"], (string)dr["make_on"]);
                    }
                    break;

                // The three length modes and the notes mode are the ones IsNotesOrLengthMode
                // reports, so their keys type straight into a focused TextBox.
                case "center_length_str":
                    lblMode.Text = "Length";
                    btnEdit.Visibility = Visibility.Hidden;
                    rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.CenterLength);
            
                    break;

                case "run_length_str":
                    lblMode.Text = "Length";
                    btnEdit.Visibility = Visibility.Hidden;
                    rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.RunLength);
                    break;

                case "length_str":
                    lblMode.Text = "Length";
                    btnEdit.Visibility = Visibility.Hidden;
                    rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Length);
                    break;

                case "notes":
                    lblMode.Text = "Notes";
                    btnEdit.Visibility = Visibility.Hidden;

                    // Only the weld outlet table gets the weld notes keypad; any other table gets
                    // NotesThread.
                    if (tableName == table.weldOutlet.TableName)
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Notes);
                    else
                        rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.NotesThread);
                    break;

                case "qty":
                    lblMode.Text = "Qty";
                    btnEdit.Visibility = Visibility.Hidden;
                    rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Qty);
                    break;

                case "make_on":
                    lblMode.Text = "Make On";
                    // Unlike the other text and length modes, Make On leaves the edit button
                    // visible.
                    rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.MakeOn);
                    break;

                default:
                    // dPad is replaced with a new empty dictionary before the UnKnown keypad is
                    // built, and the mode label is cleared.
                    rallaLinData.table.componentKeyPad.dPad = new Dictionary<string, rallaLinData.ComponentKeyPad.KeyPad>();
                    rallaLinData.table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.UnKnown);
                    btnEdit.Visibility = Visibility.Hidden;
                    lblMode.Text = "";
                    break;
            }

            // Runs after every case so the button texts match the keypad just built.
            bindControls();
        }

        /// <summary>
        /// Button labels are assigned here and are not refreshed otherwise. Every rebuild,
        /// cacheReset or keypadReset must be followed by a call to this method.
        /// </summary>
        private void bindControls()
        {
            BtnDiv.Text = rallaLinData.table.componentKeyPad.BtnDiv;
            BtnMult.Text = rallaLinData.table.componentKeyPad.BtnMult;
            BtnMinus.Text = rallaLinData.table.componentKeyPad.BtnMinus;
            BtnPlus.Text = rallaLinData.table.componentKeyPad.BtnPlus;
            BtnDot.Text = rallaLinData.table.componentKeyPad.BtnDot;

            Btn0.Text = rallaLinData.table.componentKeyPad.Btn0;
            Btn1.Text = rallaLinData.table.componentKeyPad.Btn1;
            Btn2.Text = rallaLinData.table.componentKeyPad.Btn2;
            Btn3.Text = rallaLinData.table.componentKeyPad.Btn3;
            Btn4.Text = rallaLinData.table.componentKeyPad.Btn4;
            Btn5.Text = rallaLinData.table.componentKeyPad.Btn5;
            Btn6.Text = rallaLinData.table.componentKeyPad.Btn6;
            Btn7.Text = rallaLinData.table.componentKeyPad.Btn7;
            Btn8.Text = rallaLinData.table.componentKeyPad.Btn8;
            Btn9.Text = rallaLinData.table.componentKeyPad.Btn9;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Localizes once directly, because the localization event is not subscribed until the
            // end of this method.
            localize();

            // TableName has to be set before the calls below, which pass it on and whose handlers
            // later read it.
            TableName = MainWindow.TabTableName();

            // Runs several modes in turn before the handlers are attached and ends with "", which
            // leaves the keypad in the UnKnown mode with an empty label.
            columnChangedEvent(TableName, "pipe_name");
            columnChangedEvent(TableName, "end_prep");
            columnChangedEvent(TableName, "diameter_str");
            columnChangedEvent(TableName, "color_name");
            columnChangedEvent(TableName, "ispdrop_name");
            columnChangedEvent(TableName, "");

            // will cause keypad to refresh
            rallaLinData.table.componentKeyPad.sendEvent("loaded");

            // Subscribed last, after the setup above, so the setup cannot trigger the combo
            // handlers.
            eventsOn();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
           // Removes every handler attached in eventsOn, including btnEdit and cbxCategory.
           eventsOff();
        }

       /// <summary>
       /// name is ignored; the parameter lets this method match the localization event. Only the
       /// edit button's tooltip and images are set here.
       /// </summary>
       public void localize(string name = "")
    {
        btnEdit.ToolTip = ZenbeRel.res.Str("Change keypad ");
        btnEdit.ImageSource = ZenbeRel.res.imageSource("Rename");
        btnEdit.ImageSourceHover = ZenbeRel.res.imageSource("RenameH");
        }
        private void Components_componentChangedEvent(string actionName, string gid)
        {
            // Any component change, whatever the action or gid, only refreshes the button labels.
            bindControls();
        }

        private void Components_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            // The handler detaches itself while it rebinds and reattaches after, so a
            // keypad-change event raised during the rebind does not re-enter it. Only the "change"
            // action causes a rebind.
            rallaLinData.ComponentKeyPad.componentKeyPadChangedEvent -= Components_componentKeyPadChangedEvent;
            if (actionName == "change")
            {
                bindControls();
            }


            rallaLinData.ComponentKeyPad.componentKeyPadChangedEvent += Components_componentKeyPadChangedEvent;
        }

        private void BtnEdit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Toggles quick edit; the combo and delete hint stay hidden until a key is clicked.
            quickEditMode = !quickEditMode;
            showHideEdit();
        }

        private void showHideEdit()
        {

            // btnEdit is always made visible here, whichever mode is entered.
            btnEdit.Visibility = Visibility.Visible;
            if (quickEditMode == false)
            {
                bdrEdit.BorderBrush = System.Windows.Media.Brushes.Transparent;
                lblEdit.Visibility = cbxSelectButton.Visibility = lblDel.Visibility = Visibility.Hidden;
            }
            else
            {
                // The DarkOrchid border is the only frame cue that quick edit is on.
                bdrEdit.BorderBrush = System.Windows.Media.Brushes.DarkOrchid;
                lblEdit.Visibility = Visibility.Visible;
                lblDel.Visibility = cbxSelectButton.Visibility = Visibility.Hidden;
                lblEdit.Text = "Click on a keypad key to change or ESC";
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button's Name is the key into dKeyPad, which maps button names to keypad keys.
            selectedButton = ((Control)sender).Name;

            if (this.quickEditMode == false)
            {
                // In normal mode KeyPadManager does the typing and reports through autoNext
                // whether to move to the next cell.
                e.Handled = KeyPadManager.processButton(selectedButton, out bool autoNext);
                cbxSelectButton.Visibility = Visibility.Hidden;

                // A button mapped to "Return" also moves the cell, even when processButton did not
                // ask for it.
                bool bEnter = rallaLinData.table.componentKeyPad.dKeyPad.ContainsKey(selectedButton) &&
                             rallaLinData.table.componentKeyPad.dKeyPad[selectedButton] == "Return";

                if (autoNext || bEnter)
                    sendTabKey();
            }
            else
            {
                // Assumes every keypad button name is in dKeyPad; an unmapped name throws here.
                selectedKey = rallaLinData.table.componentKeyPad.dKeyPad[selectedButton];

                lblEdit.Text = "Select value";
                lblDel.Visibility = Visibility.Visible;
                lblDel.Text = "Delete to clear";

                Button buttonPressed = (Button)sender;

                cbxSelectButton.Visibility = Visibility.Visible;

                // The list filling cbxSelectButton depends on the keypad type. Fittings are
                // filtered by the sub-category combo, pipes by the category combo, both weld and
                // thread diameters share one diameter list, and any other type asks components for
                // that type.
                cbxCategoryType = rallaLinData.table.componentKeyPad.CurrentType;
                switch (cbxCategoryType)
                {
                    case SubCategory.eSubCategoryType.WeldOutlet:
                        this.cbxSelectButton.ItemsSource = table.components.getComponentsSub((string)cbxSubCategory.SelectedValue);
                        this.cbxSelectButton.SelectedValue = table.config.WeldFittingSubCategoryGID;
                        break;

                    case SubCategory.eSubCategoryType.Fitting:
                        this.cbxSelectButton.ItemsSource = table.components.getComponentsFit((string)cbxSubCategory.SelectedValue);
                        this.cbxSelectButton.SelectedValue = table.config.ThreadFittingSubCategoryGID;
                        break;

                    case SubCategory.eSubCategoryType.ISPDrop:
                        this.cbxSelectButton.ItemsSource = table.components.getComponentsISPDrop();
                        break;

                    case SubCategory.eSubCategoryType.ISPropDiameter:
                        this.cbxSelectButton.ItemsSource = table.components.getISPDropDiameters();
                        break;
                    case SubCategory.eSubCategoryType.WeldPipe:
                    case SubCategory.eSubCategoryType.ThreadPipe:
                        this.cbxSelectButton.ItemsSource = table.components.getComponentsPipe((string)cbxCategory.SelectedValue);
                        break;

                    case SubCategory.eSubCategoryType.WeldDiameter:
                    case SubCategory.eSubCategoryType.ThreadDiameter:
                        this.cbxSelectButton.ItemsSource = table.components.getDPipeDiameters();
                        break;

                    case SubCategory.eSubCategoryType.Color:
                        this.cbxSelectButton.ItemsSource = table.components.getComponents(SubCategory.eSubCategoryType.Color);
                        break;

                    default:
                        this.cbxSelectButton.ItemsSource = table.components.getComponents(cbxCategoryType);
                        break;
                }

                  // Detaching before attaching keeps exactly one subscription over repeated
                  // clicks. Attaching after ItemsSource and SelectedValue are set keeps those
                  // assignments from firing it.
                  this.cbxSelectButton.SelectionChanged -= CbxSelectButton_SelectionChanged;
                  this.cbxSelectButton.SelectionChanged += CbxSelectButton_SelectionChanged;
            }
        }

       private void sendTabKey()
        {
            // Queued at Input priority rather than called directly, so the move to the next cell
            // runs after the current click has finished being processed.
            Dispatcher.BeginInvoke(new Action(EnterKeyToBroadTable), System.Windows.Threading.DispatcherPriority.Input);
        }

        // Columns that apply to weld outlets only; skipped when navigating on a hole piece row.
        private static bool isWeldOutletOnlyColumn(string sortMemberPath) =>
            (sortMemberPath ?? "") switch
            {
                "run_length_str" or "center_length_str" or "fitting"
                    or "fitting_pos" or "fitting_sizes" or "make_on" => true,
                _ => false
            };

        // Returns the pieces DataGrid that is currently active (visible, has rows, has a
        // selected cell). Covers weld, thread, and ISP Drop piece tables. Returns null when
        // none of the three tables qualifies.
        private System.Windows.Controls.DataGrid getActivePiecesDataGrid()
        {
            // Checked in the order weld, thread, ISP Drop; if more than one grid qualifies, the
            // first one wins.
            if (frameWeldPieces.DgvPieces != null &&
                frameWeldPieces.DgvPieces.IsVisible &&
                frameWeldPieces.DgvPieces.Items.Count > 0 &&
                frameWeldPieces.DgvPieces.SelectedCells.Count > 0)
                return frameWeldPieces.DgvPieces;

            if (frameThreadPieces.DgvPieces != null &&
                frameThreadPieces.DgvPieces.IsVisible &&
                frameThreadPieces.DgvPieces.Items.Count > 0 &&
                frameThreadPieces.DgvPieces.SelectedCells.Count > 0)
                return frameThreadPieces.DgvPieces;

            if (frameISPDropPieces.DgvPieces != null &&
                frameISPDropPieces.DgvPieces.IsVisible &&
                frameISPDropPieces.DgvPieces.Items.Count > 0 &&
                frameISPDropPieces.DgvPieces.SelectedCells.Count > 0)
                return frameISPDropPieces.DgvPieces;

            return null;
        }

        /// <summary>
        /// Stores the combo choice as the new component for the key picked in Button_Click.
        /// </summary>
        private void CbxSelectButton_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A null selection is ignored, so the handler stays attached until a real value is
            // chosen.
            if (cbxSelectButton.SelectedValue == null)
                return;

            // Detaches after one real choice so the value is stored once; the next key click in
            // Button_Click reattaches it.
            cbxSelectButton.SelectionChanged -= CbxSelectButton_SelectionChanged;

            string gid = cbxSelectButton.SelectedValue.ToString();

            if (cbxCategoryType == SubCategory.eSubCategoryType.WeldDiameter)
            {
                // For all three diameter types the chosen gid goes through FixGid with
                // HiddenDiametersSubCat before it is stored. Each branch then clears the cache for
                // its own diameter type only.
                rallaLinData.table.componentKeyPad.insertDirect("key_default", selectedKey,
                     rallaLinData.ComponentCommon.FixGid(configNameSpace.config_rallaLin.HiddenDiametersSubCat, gid));

                rallaLinData.table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.WeldDiameter);
                bindControls();
            }

            else if (cbxCategoryType == SubCategory.eSubCategoryType.ISPropDiameter)
            {
 
                rallaLinData.table.componentKeyPad.insertDirect("key_default", selectedKey,
                     rallaLinData.ComponentCommon.FixGid(configNameSpace.config_rallaLin.HiddenDiametersSubCat, gid));

                rallaLinData.table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ISPropDiameter);
                bindControls();
            }

            else if (cbxCategoryType == SubCategory.eSubCategoryType.ThreadDiameter)
            {
                rallaLinData.table.componentKeyPad.insertDirect("key_default", selectedKey,
                    rallaLinData.ComponentCommon.FixGid(configNameSpace.config_rallaLin.HiddenDiametersSubCat, gid));

                rallaLinData.table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadDiameter);
                bindControls();
            }
            else if (table.components.read(gid) > 0)
            {
                rallaLinData.table.componentKeyPad.insertDirect("key_default", selectedKey, gid);
                rallaLinData.table.componentKeyPad.cacheReset(cbxCategoryType);
                bindControls();
            }
            else
            {
                log.fatal(log.eApp.vlisttabs, "Incorrect cbxSelectButton Value?");
                quickEditMode = false;
                showHideEdit();
                return;
            }

            // After a successful change quick edit stays on, so another key can be clicked next;
            // only the combo and delete hint are hidden.
            lblEdit.Text = "Click on a keypad key to change";
            lblDel.Visibility = Visibility.Hidden;
            cbxSelectButton.Visibility = Visibility.Hidden;
        }

        private void cbxSubCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string gid = (string)this.cbxSubCategory.SelectedValue;
            // Only the weld lines table writes the weld sub-category; the ISP Drop fitting keypad
            // is rebuilt as it is, and every other table writes the thread sub-category and
            // rebuilds the thread fitting keypad.
            if (this.TableName == table.weldLines.TableName)
            {
                rallaLinData.table.config.WeldFittingSubCategoryGID = gid;
                // Each branch resets its keypad and reruns "fitting" mode, which refills the
                // sub-category combo. columnChangedEvent detaches this handler before the refill,
                // so the refill does not recurse.
                rallaLinData.table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.WeldOutlet);

                // The weld branch is chosen on the weld lines table but rebuilds with the weld
                // outlet table name, which makes columnChangedEvent also check the current weld
                // piece's make_on.
                columnChangedEvent(table.weldOutlet.TableName, "fitting");
            }
            else if (rallaLinData.table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.ISPDropFitting)
            {
                rallaLinData.table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.ISPDropFitting);

                columnChangedEvent(table.ispDropPieces.TableName, "fitting");
            }
            else
            {
                rallaLinData.table.config.ThreadFittingSubCategoryGID = gid;
                rallaLinData.table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.Fitting);

                columnChangedEvent(table.threadLines.TableName, "fitting");
            }

            // Rebinds after the mode switch so the labels follow the new sub-category.
            bindControls();
        }

        /// <summary>
        /// Saves the chosen pipe category as the thread or weld setting according to TableName,
        /// then rebuilds the pipe keypad.
        /// </summary>
        private void cbxCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            string gid = (string)this.cbxCategory.SelectedValue;
            if (this.TableName == table.threadLines.TableName)
            {
                table.config.ThreadPipeCategory = gid;
            }else if(this.TableName== table.weldLines.TableName) {
                table.config.WeldPipeCategory = gid;
            }
            else
            {
                // Tables other than thread lines and weld lines log and return, so no setting is
                // written and the keypad is not rebuilt.
                log.fatal(log.eApp.vlisttabs, "cbxCategory_SelectionChanged no tablename?");
                return;
            }

            // The current keypad type is reset before the pipe keypad is rebuilt from the new
            // category.
            rallaLinData.table.componentKeyPad.keypadReset(rallaLinData.table.componentKeyPad.CurrentType);
            columnChangedEvent(TableName, "pipe_name");

            bindControls();
        }

        /// <summary>
        /// Always writes the thread setting and rebuilds the thread fitting keypad with the thread
        /// lines table name, whatever the current table.
        /// </summary>
        private void cbxThreadSubCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            string gid = (string)this.cbxSubCategory.SelectedValue;

            rallaLinData.table.config.ThreadFittingSubCategoryGID = gid;
            rallaLinData.table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.Fitting);

            columnChangedEvent(table.threadLines.TableName, "fitting");

            bindControls();
        }

        /// <summary>
        /// The five modes in which keypad presses edit the focused TextBox directly instead of
        /// going through Click.
        /// </summary>
        private bool IsNotesOrLengthMode()
        {
            SubCategory.eSubCategoryType ct = rallaLinData.table.componentKeyPad.CurrentType;
            return ct == SubCategory.eSubCategoryType.NotesThread
                || ct == SubCategory.eSubCategoryType.Notes
                || ct == SubCategory.eSubCategoryType.Length
                || ct == SubCategory.eSubCategoryType.RunLength
                || ct == SubCategory.eSubCategoryType.CenterLength;
        }

        // Prevent keypad buttons from stealing keyboard focus in Notes or Length mode.
        private void Button_PreviewGotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            // Handling the preview event keeps keyboard focus on the TextBox being edited in these
            // modes.
            if (IsNotesOrLengthMode())
                e.Handled = true;
        }

        /// <summary>
        /// In notes and length modes, with a TextBox focused, handles the press itself and sets
        /// e.Handled so Click does not fire. In any other case it returns early and Click runs as
        /// usual.
        /// </summary>
        private void Button_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!IsNotesOrLengthMode()) return;

            // Only act when a TextBox has keyboard focus — otherwise let Click fire
            if (System.Windows.Input.Keyboard.FocusedElement is not TextBox focused) return;

            string btnName = ((System.Windows.Controls.Button)sender).Name;
            // A button with no keypad mapping falls through to Click.
            if (!rallaLinData.table.componentKeyPad.dKeyPad.ContainsKey(btnName)) return;
            string key = rallaLinData.table.componentKeyPad.dKeyPad[btnName];

            // Enter / Return — simulate a Tab key press to move to next cell
            if (key == "Return")
            {
                e.Handled = true;
                var enterArgs = new System.Windows.Input.KeyEventArgs(
                    System.Windows.Input.Keyboard.PrimaryDevice,
                    System.Windows.Input.Keyboard.PrimaryDevice.ActiveSource, 0,
                    System.Windows.Input.Key.Tab) { RoutedEvent = System.Windows.Input.Keyboard.KeyDownEvent };
                // The synthetic Tab KeyDown is raised on the focused TextBox itself, so the
                // TextBox and its grid handle it like a typed Tab.
                focused.RaiseEvent(enterArgs);
                return;
            }

            // Insert the key's text into the active TextBox at the caret / replacing selection
            if (!rallaLinData.table.componentKeyPad.dPad.ContainsKey(key)) return;
            rallaLinData.ComponentKeyPad.KeyPad kp = rallaLinData.table.componentKeyPad.dPad[key];
            // A key with an empty gid is left to Click.
            if (string.IsNullOrEmpty(kp.gid)) return;

            e.Handled = true;   // prevent Click from firing and stealing focus

            // In the two notes modes, a gid longer than one character goes to KeyPadManager with
            // action "M" instead of being inserted. Single characters, and every key in the length
            // modes, are inserted directly.
            if ((rallaLinData.table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.NotesThread ||
                 rallaLinData.table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.Notes) && kp.gid.Length > 1)
            {
                bool ae = false;
                bool keyHandled = false;
                rallaLin.Managers.KeyPadManager.invokeKeyPressEvent("M",
                    rallaLinData.table.componentKeyPad.CurrentType, kp, ref ae, ref keyHandled);
                return;
            }

            // Replaces the selection and puts the caret after the insert. Example: Text "12345",
            // selection start 1, length 2, gid "9" gives "1945" with the caret at 2.
            if (focused.SelectionLength > 0)
            {
                int start = focused.SelectionStart;
                focused.SelectedText = kp.gid;
                focused.SelectionStart = start + kp.gid.Length;
                focused.SelectionLength = 0;
            }
            else
            {
                // With no selection the gid is inserted at the caret. Example: "123" with the
                // caret at 3 and gid "/" gives "123/" with the caret at 4.
                int caret = focused.CaretIndex;
                focused.Text = focused.Text.Insert(caret, kp.gid);
                focused.CaretIndex = caret + kp.gid.Length;
            }
        }

        /// <summary>
        /// Moves the selection in the active pieces grid to the next visible column of the same
        /// row, in display order, without starting an edit. Nothing happens when no grid is active
        /// or there is no later column.
        /// </summary>
        void EnterKeyToBroadTable()
        {
            System.Windows.Controls.DataGrid dgv = getActivePiecesDataGrid();
            if (dgv == null) return;

            // CurrentCell tracks the item; fall back to SelectedCells[0] if needed.
            System.Windows.Controls.DataGridCellInfo current = dgv.CurrentCell;
            if (current.Column == null && dgv.SelectedCells.Count > 0)
                current = dgv.SelectedCells[0];
            if (current.Column == null) return;

            // IndexOf gives -1 when the current item is not in Items, and then nothing moves.
            int rowIdx = dgv.Items.IndexOf(current.Item);
            if (rowIdx < 0) return;

            // A hole row is a weld pieces row whose current piece_type is "H"; only these rows
            // skip the weld-outlet-only columns.
            bool isHoleRow = dgv == frameWeldPieces.DgvPieces &&
                             frameWeldPieces.currentRow != null &&
                             (string)frameWeldPieces.currentRow["piece_type"] == "H";
            int currentDisplay = current.Column.DisplayIndex;

            System.Windows.Controls.DataGridColumn nextCol = null;
            // Picks the visible column with the smallest DisplayIndex above the current one.
            // Example: current 2 and visible columns at 1, 3 and 5 give 3; on a hole row where
            // column 3 is "fitting", the result is 5.
            foreach (System.Windows.Controls.DataGridColumn c in dgv.Columns)
            {
                if (c.Visibility != System.Windows.Visibility.Visible) continue;
                if (c.DisplayIndex <= currentDisplay) continue;
                // Skip weld-only columns on hole rows
                if (isHoleRow && isWeldOutletOnlyColumn(c.SortMemberPath)) continue;
                if (nextCol == null || c.DisplayIndex < nextCol.DisplayIndex)
                    nextCol = c;
            }
            // On the last visible column nothing moves.
            if (nextCol == null) return;

            // Select the next cell without entering edit mode.
            BelsaVia.DataGridViewUtils.SelectCellByIndex(ref dgv, rowIdx, nextCol.DisplayIndex, false);
        }
    }
}
