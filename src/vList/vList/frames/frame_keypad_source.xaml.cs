/*
 * Drives an on-screen keypad whose key captions follow whichever column the user is editing in the
 * weld, thread or ISP drop grids. Column-change notifications from those frames, configuration
 * changes and fit-position events all arrive at columnChangedEvent, which picks a SubCategory
 * type, asks the shared table.componentKeyPad to build that pad, and then copies its captions onto
 * the buttons through bindControls. A key click either goes to KeyPadManager and advances to the
 * next grid cell, or, in quick edit mode toggled by btnEdit, lets the user reassign that key's
 * value from a combo box. Handlers are attached in Page_Loaded and detached in Page_Unloaded.
 */
using ControlLib;

using System;
using System.Collections.Generic;
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

using vList.Managers;

using BelsaVia;

using ZenbeRel;

using configNameSpace;

using vList.helpers;


using vListData;

using static vListData.ComponentCommon;
using static BelsaVia.log;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for frame_keypad_source.xaml
    /// </summary>
    public partial class frameKeypad_source : Page
    {
        public string TabName { get; set; } = "";
        /// <summary>
        /// Table name of the active tab, set in Page_Loaded from MainWindow.TabTableName. The
        /// category combo handlers compare it with the weld and thread line table names to decide
        /// which config value to store.
        /// </summary>
        public string TableName { get; set; } = "";
        /// <summary>
        /// True while the user is reassigning keys. Button_Click checks it to choose between typing
        /// a key and editing it. Escape, any column change and a second btnEdit click all turn it
        /// off.
        /// </summary>
        private bool quickEditMode = false;
        /// <summary>
        /// Keypad type captured when a key is clicked in quick edit mode.
        /// CbxSelectButton_SelectionChanged reads it to decide how to store the chosen value and
        /// which cache to reset, so the write goes to the pad that was shown at click time.
        /// </summary>
        private SubCategory.eSubCategoryType cbxCategoryType;
        /// <summary>
        /// Key name (the dKeyPad value) of the button being edited. It indexes dPad when Delete
        /// removes the entry and is the key passed to insertDirect when a new value is chosen.
        /// </summary>
        private string selectedKey = "";
        /// <summary>
        /// Name of the last clicked Button control; that name is the lookup key into dKeyPad.
        /// </summary>
        private string selectedButton = "";

        /// <summary>
        /// Binds the page to the shared componentKeyPad object. No event handlers are wired here;
        /// that waits for Page_Loaded.
        /// </summary>
        public frameKeypad_source()
        {
            InitializeComponent();
            DataContext = vListData.table.componentKeyPad;
        }

        /// <summary>
        /// Occurs when a project is opened or closed.
        /// </summary>
        /// <param name="action">open/close indication.</param>
        private void FileManager_projectChangedEvent1(string action, bool bInitial)
        {
            // Nothing needs refreshing when a project closes. On open, only the localized edit
            // button is refreshed.
            if (action == "close") return;

            localize();
        }

        /// <summary>
        /// Detaching first is safe because removing a handler that is not attached does nothing. It
        /// guarantees each handler is attached once, even if the page is loaded more than once.
        /// </summary>
        private void eventsOn()
        {
            eventsOff();

            //---

            res.localizationEvent += localize;

            //---

            fileManager.projectChangedEvent += FileManager_projectChangedEvent1;
            // All six line and piece frames report column changes to the same handler, which
            // rebuilds the pad for the newly selected column.
            frameWeldLines.lineChangedChangedEvent += columnChangedEvent;
            frameThreadLines.lineChangedChangedEvent += columnChangedEvent;

            frameWeldPieces.pieceChangedChangedEvent += columnChangedEvent;
            frameThreadPieces.pieceChangedChangedEvent += columnChangedEvent;

            frameISPDropPieces.pieceChangedChangedEvent += columnChangedEvent;
            frameISPDropLines.lineChangedChangedEvent += columnChangedEvent;

            // Lets this page intercept Escape and Delete while quick edit mode is on.
            KeyPadManager.keyPressEvent += KeyPadManager_keyPressEvent;

            //------

            ComponentKeyPad.componentKeyPadChangedEvent += Components_componentKeyPadChangedEvent;
            btnEdit.MouseDown += BtnEdit_MouseDown;
            Components.componentChangedEvent += Components_componentChangedEvent;
            config_vList.configurationChangedEvent += Config_vList_configurationChangedEvent;

            ComponentsFitPos.Event += ComponentsFitPos_Event;
            cbxCategory.SelectionChanged += cbxCategory_SelectionChanged;
        }

        /// <summary>
        /// Mirrors eventsOn. Keep the two lists in step so that every handler added on load is
        /// removed on unload.
        /// </summary>
        private void eventsOff()
        {
            //---

            res.localizationEvent -= localize;

            //---

            fileManager.projectChangedEvent -= FileManager_projectChangedEvent1;
            frameWeldLines.lineChangedChangedEvent -= (columnChangedEvent);
            frameThreadLines.lineChangedChangedEvent -= (columnChangedEvent);

            frameWeldPieces.pieceChangedChangedEvent -= (columnChangedEvent);
            frameThreadPieces.pieceChangedChangedEvent -= (columnChangedEvent);

            frameISPDropPieces.pieceChangedChangedEvent -= (columnChangedEvent);
            frameISPDropLines.lineChangedChangedEvent -= (columnChangedEvent);

            KeyPadManager.keyPressEvent -= KeyPadManager_keyPressEvent;

            //-----

            ComponentKeyPad.componentKeyPadChangedEvent -= Components_componentKeyPadChangedEvent;
            btnEdit.MouseDown -= BtnEdit_MouseDown;
            Components.componentChangedEvent -= Components_componentChangedEvent;
            config_vList.configurationChangedEvent -= Config_vList_configurationChangedEvent;

            ComponentsFitPos.Event -= ComponentsFitPos_Event;
            cbxCategory.SelectionChanged -= cbxCategory_SelectionChanged;
        }

        /// <summary>
        /// When fit positions change, the position list is rebuilt. The pad is then redrawn as if
        /// the fitting_pos column had been selected, so its captions show the new list.
        /// </summary>
        private void ComponentsFitPos_Event(string actionName, long id)
        {
            table.componentKeyPad.buildFitPositions();
            columnChangedEvent(TableName, "fitting_pos");
        }

        /// <summary>
        /// Only two configuration keys affect the keypad. ShowOutAt45 switches between the full and
        /// the reduced fit-position pad, and LengthKeyPadType changes the length pad. Any other key
        /// is ignored.
        /// </summary>
        private void Config_vList_configurationChangedEvent(string config)
        {
            switch (config)
            {
                case "ShowOutAt45":
                    columnChangedEvent(TableName, "fitting_pos");
                    break;

                case "LengthKeyPadType":
                    columnChangedEvent(TableName, "length_str");
                    break;
            }
        }

        //------------------------

        /// <summary>
        /// Occurs when a keypad key is pressed.
        /// </summary>
        /// <param name="actionName">Action to hande.</param>
        /// <param name="eType">Type of keypad panel.</param>
        /// <param name="keyPad">Keypad.</param>
        /// <param name="key">The key for the button pressed.</param>
        private void KeyPadManager_keyPressEvent(string actionName, SubCategory.eSubCategoryType eType, ComponentKeyPad.KeyPad keyPad, ref bool autoNext, ref bool keyHandled, string key = "")
        {
            // Escape leaves quick edit mode in any state and reports the key as handled with
            // autoNext cleared.
            if (actionName == "Escape")
            {
                quickEditMode = false;
                showHideEdit();
                autoNext = false;
                keyHandled = true;
                return;
            }

            // Delete only acts in quick edit mode. It removes the dPad entry of the key last
            // picked in Button_Click, clears the cache for the current pad type and rebinds the
            // captions. Outside quick edit mode the key is left unhandled.
            if (actionName == "Delete")
            {
                // If selectedKey is not in dPad, for example still "" because no key has been
                // clicked yet, the indexer throws. The catch then leaves autoNext and keyHandled
                // untouched, so Delete falls through unhandled.
                try
                {
                    if (quickEditMode)
                    {
                        var xx = (Dictionary<string, string>)cbxSelectButton.ItemsSource;
                        string gid = table.componentKeyPad.dPad[selectedKey].gid;
                        table.componentKeyPad.delete(gid);
                        table.componentKeyPad.cacheReset(table.componentKeyPad.CurrentType);
                        bindControls();
                        autoNext = false;
                        keyHandled = true;
                    }
                }
                catch { }
            }
        }

        //------------------------


        private void columnChangedEvent(string tableName, string sortMemberPath, DataRowView dataRow = null)
        {
            // Central dispatcher. Each call first resets the panel to its default state: both
            // combos hidden, label shown, sub-category handlers detached and quick edit off. The
            // matching branch then turns on only what its column needs. Detaching both
            // sub-category handlers matters because the fitting branch attaches one again; without
            // the detach, every call would add another subscription. Example: "pipe_name" from the
            // weld lines table builds the WeldPipe pad and shows cbxCategory preselected with
            // config.WeldPipeCategory.
            cbxCategory.Visibility = cbxSubCategory.Visibility = Visibility.Collapsed;
            lblMode.Visibility = Visibility.Visible;
            cbxSubCategory.SelectionChanged -= cbxSubCategory_SelectionChanged;
            cbxSubCategory.SelectionChanged -= cbxThreadSubCategory_SelectionChanged;

            quickEditMode = false;
            showHideEdit();

            table.componentKeyPad.hideImages = "hide";
            if (sortMemberPath == "ispdrop_name")
            {
                lblMode.Text = "ISP Drop";
                cbxCategory.Visibility = Visibility.Collapsed;
                lblMode.Visibility = Visibility.Visible;
                table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ISPDrop);
            }
            else if (sortMemberPath == "pipe_name")
            {
                lblMode.Text = "Pipe Name";
                cbxCategory.Visibility = Visibility.Visible;
                lblMode.Visibility = Visibility.Collapsed;
                // Both the weld lines table and its pieces table count as weld. Any other table
                // gets the thread pipe pad and the thread pipe category.
                bool isWeld = (tableName == table.weldLines.TableName || tableName == table.weldLines.TableNamePieces);

                // The handler is detached while the combo is filled and preselected. Otherwise the
                // programmatic selection would run cbxCategory_SelectionChanged, which writes
                // config and calls back into this method.
                cbxCategory.SelectionChanged -= cbxCategory_SelectionChanged;
                cbxCategory.ItemsSource = (table.category.getCategoryPipes());
                cbxCategory.SelectedValue = (isWeld ? table.config.WeldPipeCategory : table.config.ThreadPipeCategory);
                cbxCategory.SelectionChanged += cbxCategory_SelectionChanged;

                table.componentKeyPad.buildKeyPad(isWeld ?
                    SubCategory.eSubCategoryType.WeldPipe :
                    SubCategory.eSubCategoryType.ThreadPipe);
            }
            else if (sortMemberPath == "diameter_str")
            {
                lblMode.Text = "Diameter";
                // Weld outlet table gets WeldDiameter, ISP drop pieces get ISPropDiameter, and any
                // other table gets ThreadDiameter.
                if (tableName == table.weldOutlet.TableName)
                {
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.WeldDiameter);
                }
                else if (tableName == table.ispDropPieces.TableName)
                {
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ISPropDiameter);
                }
                else
                {
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ThreadDiameter);
                }
            }
            else if (sortMemberPath == "end_prep")
            {
                if (tableName == table.weldOutlet.TableName)
                {
                    lblMode.Text = "End Prep Weld";
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.EndPrep);
                }
                else
                {
                    lblMode.Text = "End Prep Thread";
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.EndPrepThread);
                }
            }
            else if (sortMemberPath == "color_name")
            {
                if (tableName == table.weldOutlet.TableName)
                {
                    lblMode.Text = "Color Weld";
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Color);
                }
                else
                {
                    lblMode.Text = "Color Thread";
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Color);
                }
            }
            else if (sortMemberPath == "fitting")
            {
                // The weld fitting pad is used only when the table is the weld outlet table and
                // the current weld piece's make_on is "No". Example: a weld outlet row with
                // make_on "Yes" skips this branch and, unless it is the ISP drop table, gets the
                // Thread Fitting pad.
                if ((tableName == table.weldOutlet.TableName) && ((string)frameWeldPieces.currentRow["make_on"] == "No"))
                {
                    cbxSubCategory.ItemsSource = table.subCategory.getSubCategoryFittingsWeld();
                    // An empty saved GID means no sub-category has been chosen yet, so the first
                    // entry is selected.
                    if (table.config.WeldFittingSubCategoryGID == "")
                        cbxSubCategory.SelectedIndex = 0;
                    else
                        cbxSubCategory.SelectedValue = table.config.WeldFittingSubCategoryGID;
                    // The handler is attached only after the selection is set, so the initial
                    // selection does not trigger a rebuild.
                    cbxSubCategory.SelectionChanged += cbxSubCategory_SelectionChanged;
                    lblMode.Text = "Weld Fitting";
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.WeldOutlet);
                }
                else if (tableName == table.ispDropPieces.TableName)
                {
                    cbxSubCategory.ItemsSource = (table.subCategory.getSubCategoryFittingsISPDrop());
                    cbxSubCategory.SelectedIndex = 0;
                    cbxSubCategory.SelectionChanged += cbxSubCategory_SelectionChanged;
                    lblMode.Text = "ISP Drop Fittings";
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.ISPDropFitting);
                }
                else
                {
                    lblMode.Visibility = Visibility.Collapsed;
                    cbxSubCategory.ItemsSource = table.subCategory.getSubCategoryFittings();
                    if (table.config.ThreadFittingSubCategoryGID == "")
                        cbxSubCategory.SelectedIndex = 0;
                    else
                        cbxSubCategory.SelectedValue = table.config.ThreadFittingSubCategoryGID;
                    // The thread branch uses its own handler, which always writes the thread
                    // fitting config.
                    cbxSubCategory.SelectionChanged += cbxThreadSubCategory_SelectionChanged;
                    lblMode.Text = "Thread Fitting";
                    table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Fitting);
                }
                // In every fitting case the sub-category combo takes the place of the mode label.
                cbxSubCategory.Visibility = Visibility.Visible;
                lblMode.Visibility = Visibility.Collapsed;
            }
            else if (sortMemberPath == "fitting_pos")
            {
                lblMode.Text = "Fitting Position";
                // ShowOutAt45 equal to "on" selects the pad that includes the extra positions.
                table.componentKeyPad.buildKeyPad(config_vList.ShowOutAt45 == "on" ? SubCategory.eSubCategoryType.WeldFitPositionAll : SubCategory.eSubCategoryType.WeldFitPosition);
                // showHideEdit above made btnEdit visible. It is hidden again here, and in the
                // size, length, notes and qty branches, so those pads offer no quick edit button.
                btnEdit.Visibility = Visibility.Collapsed;
            }
            else if (sortMemberPath == "fitting_sizes")
            {
                // This branch reads the row passed in dataRow, so callers must supply it for this
                // column. The weld branch keys the sizes by weld_piece_gid instead of gid.
                btnEdit.Visibility = Visibility.Collapsed;
                if (tableName == table.threadPieces.TableName)
                {
                    lblMode.Text = "Fitting Size";
                    var drv = dataRow;
                    table.componentKeyPad.buildFitSizesThread((string)drv["gid"], (string)drv["component_gid"], (string)drv["fitting"], (string)drv["make_on"]);
                }
                else if (tableName == table.ispDropPieces.TableName)
                {
                    lblMode.Text = "Fitting Size";
                    var drv = dataRow;
                    table.componentKeyPad.buildFitSizesISPDrop((string)drv["gid"], (string)drv["component_gid"], (string)drv["fitting"], (string)drv["make_on"]);
                }
                else
                {
                    lblMode.Text = "Outlet Size";
                    var drv = dataRow;
                    table.componentKeyPad.buildFitSizesWeld((string)drv["weld_piece_gid"], (string)drv["component_gid"], (string)drv["fitting"], (string)drv["make_on"]);
                }
            }
            else if (sortMemberPath == "center_length_str")
            {
                lblMode.Text = "Length";
                btnEdit.Visibility = Visibility.Collapsed;
                table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.CenterLength);
            }
            else if (sortMemberPath == "run_length_str")
            {
                lblMode.Text = "Length";
                btnEdit.Visibility = Visibility.Collapsed;
                table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.RunLength);
            }
            else if (sortMemberPath == "length_str")
            {
                lblMode.Text = "Length";
                btnEdit.Visibility = Visibility.Collapsed;
                table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Length);
            }
            else if (sortMemberPath == "notes")
            {
                lblMode.Text = "Notes";
                btnEdit.Visibility = Visibility.Collapsed;
                table.componentKeyPad.buildKeyPad(tableName == table.weldOutlet.TableName ? SubCategory.eSubCategoryType.Notes : SubCategory.eSubCategoryType.NotesThread);
            }
            else if (sortMemberPath == "qty")
            {
                lblMode.Text = "Qty";
                btnEdit.Visibility = Visibility.Collapsed;
                table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.Qty);
            }
            else if (sortMemberPath == "make_on")
            {
                lblMode.Text = "Make On";
                table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.MakeOn);
            }
            else
            {
                // For an unrecognised column, dPad is replaced with an empty dictionary before
                // building, so no keys from the previous column remain.
                table.componentKeyPad.dPad = new Dictionary<string, ComponentKeyPad.KeyPad>();
                table.componentKeyPad.buildKeyPad(SubCategory.eSubCategoryType.UnKnown);

                btnEdit.Visibility = Visibility.Collapsed;
                lblMode.Text = "";
            }

            // Captions are copied in every branch, because the build calls only update
            // componentKeyPad.
            bindControls();
        }

        /// <summary>
        /// Button captions are pushed here by plain assignment, 15 of them. Any change to the pad's
        /// captions shows on screen only after this runs.
        /// </summary>
        private void bindControls()
        {
            BtnDiv.Text = table.componentKeyPad.BtnDiv;
            BtnMult.Text = table.componentKeyPad.BtnMult;
            BtnMinus.Text = table.componentKeyPad.BtnMinus;
            BtnPlus.Text = table.componentKeyPad.BtnPlus;
            BtnDot.Text = table.componentKeyPad.BtnDot;

            Btn0.Text = table.componentKeyPad.Btn0;
            Btn1.Text = table.componentKeyPad.Btn1;
            Btn2.Text = table.componentKeyPad.Btn2;
            Btn3.Text = table.componentKeyPad.Btn3;
            Btn4.Text = table.componentKeyPad.Btn4;
            Btn5.Text = table.componentKeyPad.Btn5;
            Btn6.Text = table.componentKeyPad.Btn6;
            Btn7.Text = table.componentKeyPad.Btn7;
            Btn8.Text = table.componentKeyPad.Btn8;
            Btn9.Text = table.componentKeyPad.Btn9;
        }

        //---

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            // Each columnChangedEvent call builds that column's pad in turn. The last call, with
            // an empty name, leaves the blank unknown pad showing until the user selects a column.
            // eventsOn runs last, so events raised during these steps, including the "loaded"
            // event, do not reach the handlers it subscribes.
            localize();

            TableName = MainWindow.TabTableName();

            columnChangedEvent(TableName, "pipe_name");
            columnChangedEvent(TableName, "end_prep");
            columnChangedEvent(TableName, "diameter_str");
            columnChangedEvent(TableName, "color_name");
            columnChangedEvent(TableName, "ispdrop_name");
            columnChangedEvent(TableName, "");

            table.componentKeyPad.sendEvent("loaded");

            eventsOn();
        }

        /// <summary>
        /// Detaches everything so the shared static events stop calling into a page that is no
        /// longer shown.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            eventsOff();
        }

        /// <summary>
        /// Refreshes the edit button's tooltip and its normal and hover images from resources. It
        /// runs on load, on language change and when a project opens.
        /// </summary>
        public void localize(string name = "")
        {
            btnEdit.ToolTip = ZenbeRel.res.Str("Change keypad ");
            btnEdit.ImageSource = ZenbeRel.res.imageSource("Rename");
            btnEdit.ImageSourceHover = res.imageSource("RenameH");
        }

        /// <summary>
        /// Any component change rebinds the captions without rebuilding the pad.
        /// </summary>
        private void Components_componentChangedEvent(string actionName, string gid)
        {
            bindControls();
        }

        /// <summary>
        /// The handler removes itself while it rebinds and adds itself back afterwards, so a keypad
        /// change raised during bindControls does not re-enter it. Only "change" actions rebind.
        /// </summary>
        private void Components_componentKeyPadChangedEvent(string actionName, SubCategory.eSubCategoryType cType)
        {
            ComponentKeyPad.componentKeyPadChangedEvent -= Components_componentKeyPadChangedEvent;
            if (actionName == "change")
            {
                bindControls();
            }
            ComponentKeyPad.componentKeyPadChangedEvent += Components_componentKeyPadChangedEvent;
        }

        //---------------

        private void BtnEdit_MouseDown(object sender, MouseButtonEventArgs e)
        {
            quickEditMode = !quickEditMode;
            showHideEdit();
        }

        /// <summary>
        /// btnEdit is always made visible first; columnChangedEvent hides it again afterwards for
        /// pads that cannot be edited. Turning edit mode off hides the edit controls and detaches
        /// the combo handler, so a stale selection cannot write a key. Turning it on shows only the
        /// instruction text; the value combo appears after a key is clicked.
        /// </summary>
        private void showHideEdit()
        {
            btnEdit.Visibility = System.Windows.Visibility.Visible;

            if (!quickEditMode)
            {
                bdrEdit.BorderBrush = System.Windows.Media.Brushes.Transparent;
                lblDel.Visibility = lblEdit.Visibility = cbxSelectButton.Visibility = System.Windows.Visibility.Collapsed;
                cbxSelectButton.SelectionChanged -= this.CbxSelectButton_SelectionChanged;
            }
            else
            {
                bdrEdit.BorderBrush = System.Windows.Media.Brushes.DarkOrchid;
                lblEdit.Visibility = System.Windows.Visibility.Visible;
                lblDel.Visibility = System.Windows.Visibility.Collapsed;
                cbxSelectButton.Visibility = System.Windows.Visibility.Collapsed;
                lblEdit.Text = "Click on a keypad key to change or ESC";
            }
        }

        //---------------

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button's Name is the key used with dKeyPad in both modes.
            selectedButton = ((Button)sender).Name;

            if (!quickEditMode)
            {
                bool moved;
                // In normal mode the key goes to KeyPadManager. If it reports a move, or the key
                // maps to "Return", focus moves to the next grid cell.
                e.Handled = KeyPadManager.processButton(selectedButton, out moved);
                cbxSelectButton.Visibility = System.Windows.Visibility.Collapsed;

                // The ContainsKey check lets buttons without a mapping count as not Return instead
                // of throwing.
                bool endPressed = table.componentKeyPad.dKeyPad.ContainsKey(selectedButton) && table.componentKeyPad.dKeyPad[selectedButton] == "Return";

                if (moved || endPressed)
                {
                    sendTabKey();
                }
                return;
            }

            //--------

            selectedKey = table.componentKeyPad.dKeyPad[selectedButton];
            // From here on the page is in quick edit mode. Unlike the normal path, the lookup just
            // above has no ContainsKey check, so the clicked button must be in dKeyPad. The key
            // stored in selectedKey is the one a later combo choice overwrites or Delete removes.
            lblEdit.Text = "Select value";

            lblDel.Visibility = System.Windows.Visibility.Visible;
            lblDel.Text = "Delete to clear";

            var btn = ((Button)sender);

            cbxSelectButton.Visibility = System.Windows.Visibility.Visible;

            //--------

            cbxSelectButton.SelectionChanged -= this.CbxSelectButton_SelectionChanged;
            // The pad type is captured now, and the selection handler stays detached while
            // ItemsSource and SelectedValue change, so filling the list writes nothing. The switch
            // picks the value list for that pad.
            cbxCategoryType = table.componentKeyPad.CurrentType;
            switch (cbxCategoryType)
            {
                case SubCategory.eSubCategoryType.WeldOutlet:
                    // Weld outlet and thread fitting lists are narrowed to the sub-category
                    // currently shown in cbxSubCategory.
                    cbxSelectButton.ItemsSource = table.components.getComponentsSub((string)cbxSubCategory.SelectedValue);
                    cbxSelectButton.SelectedValue = table.config.WeldFittingSubCategoryGID;
                    break;

                case SubCategory.eSubCategoryType.Fitting:
                    cbxSelectButton.ItemsSource = table.components.getComponentsFit((string)cbxSubCategory.SelectedValue);
                    cbxSelectButton.SelectedValue = table.config.ThreadFittingSubCategoryGID;
                    break;

                case SubCategory.eSubCategoryType.ISPDrop:
                    cbxSelectButton.ItemsSource = table.components.getComponentsISPDrop();
                    break;

                case SubCategory.eSubCategoryType.ISPropDiameter:
                    cbxSelectButton.ItemsSource = table.components.getISPDropDiameters();
                    break;

                // Both pipe pads list the pipes of the category shown in cbxCategory.
                case SubCategory.eSubCategoryType.WeldPipe:
                case SubCategory.eSubCategoryType.ThreadPipe:
                    cbxSelectButton.ItemsSource = table.components.getComponentsPipe((string)(cbxCategory.SelectedValue));
                    break;

                case SubCategory.eSubCategoryType.WeldDiameter:
                case SubCategory.eSubCategoryType.ThreadDiameter:
                    cbxSelectButton.ItemsSource = table.components.getDPipeDiameters();
                    break;

                case SubCategory.eSubCategoryType.Color:
                    cbxSelectButton.ItemsSource = table.components.getComponents(SubCategory.eSubCategoryType.Color);
                    break;

                // Any other pad type asks the components table for entries of that same type.
                default:
                    cbxSelectButton.ItemsSource = table.components.getComponents(cbxCategoryType);
                    break;
            }

            //---

            cbxSelectButton.SelectionChanged += this.CbxSelectButton_SelectionChanged;
        }

        /// <summary>
        /// Queued on the dispatcher at Input priority, so it runs after the click handler returns
        /// rather than inside it. It moves to the nearest visible column to the right, by display
        /// order, on the same row, and does not wrap to the next row. Example: current DisplayIndex
        /// 2 with visible columns at 1, 3 and 5 picks 3. If column 3 is run_length_str on an H weld
        /// piece, it picks 5 instead.
        /// </summary>
        private void sendTabKey()
        {
            Dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                (Action)(() =>
                {
                    // With no qualifying grid, or no usable cell, nothing moves.
                    DataGrid dg = getActivePiecesDataGrid();
                    if (dg == null) return;
                    DataGridCellInfo cell = dg.CurrentCell;
                    // When CurrentCell has no column, the first selected cell is used instead.
                    if (cell.Column == null && dg.SelectedCells.Count > 0)
                        cell = dg.SelectedCells[0];
                    if (cell.Column == null) return;
                    int rowIndex = dg.Items.IndexOf(cell.Item);
                    if (rowIndex < 0) return;

                    // Weld H pieces: skip the columns that only apply to weld outlets.
                    bool tabForWeldOutletOnly = dg == frameWeldPieces.DgvPieces
                        && frameWeldPieces.currentRow != null
                        && (string)frameWeldPieces.currentRow["piece_type"] == "H";

                    // Display order is compared rather than position in Columns, so tabbing
                    // follows the order the user sees after reordering columns.
                    int currentDisplayIndex = cell.Column.DisplayIndex;
                    DataGridColumn nextColumn = null;
                    foreach (DataGridColumn col in dg.Columns)
                    {
                        if (col.Visibility != Visibility.Visible)
                            continue;
                        if (col.DisplayIndex <= currentDisplayIndex)
                            continue;
                        if (tabForWeldOutletOnly && isWeldOutletOnlyColumn(col.SortMemberPath))
                            continue;
                        if (nextColumn == null || col.DisplayIndex < nextColumn.DisplayIndex)
                            nextColumn = col;
                    }

                    if (nextColumn == null) return;
                    // The selection call takes the column's index in Columns, not its
                    // DisplayIndex.
                    BelsaVia.DataGridViewUtils.SelectCellByIndex(ref dg, rowIndex, dg.Columns.IndexOf(nextColumn));
                }));
        }

        /// <summary>Columns skipped when tabbing through a Weld H piece.</summary>
        private static bool isWeldOutletOnlyColumn(string sortMemberPath)
        {
            // A null sort path is treated as empty and never skipped.
            switch (sortMemberPath ?? "")
            {
                case "run_length_str":
                case "center_length_str":
                case "fitting":
                case "fitting_pos":
                case "fitting_sizes":
                case "make_on":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Grids are checked in the order weld, thread, ISP drop. The first one that is visible,
        /// has rows and has a selected cell wins, so weld takes precedence if several qualify.
        /// </summary>
        private DataGrid getActivePiecesDataGrid()
        {
            if (frameWeldPieces.DgvPieces != null && frameWeldPieces.DgvPieces.IsVisible
                && frameWeldPieces.DgvPieces.Items.Count > 0 && frameWeldPieces.DgvPieces.SelectedCells.Count > 0)
                return frameWeldPieces.DgvPieces;
            if (frameThreadPieces.DgvPieces != null && frameThreadPieces.DgvPieces.IsVisible
                && frameThreadPieces.DgvPieces.Items.Count > 0 && frameThreadPieces.DgvPieces.SelectedCells.Count > 0)
                return frameThreadPieces.DgvPieces;
            if (frameISPDropPieces.DgvPieces != null && frameISPDropPieces.DgvPieces.IsVisible
                && frameISPDropPieces.DgvPieces.Items.Count > 0 && frameISPDropPieces.DgvPieces.SelectedCells.Count > 0)
                return frameISPDropPieces.DgvPieces;
            return null;
        }

        /// <summary>
        /// Writes the chosen value to the selected key. The handler detaches itself on the first
        /// non-null selection, so later list changes cannot write again; Button_Click reattaches it
        /// when the next key is clicked. The three diameter pads store the gid passed through
        /// FixGid with config_vList.HiddenDiametersSubCat. Any other pad needs components.read to
        /// find the gid; otherwise the error is logged and quick edit mode ends.
        /// </summary>
        private void CbxSelectButton_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbxSelectButton.SelectedValue == null) 
                return;
            cbxSelectButton.SelectionChanged -= CbxSelectButton_SelectionChanged;

            string gid = cbxSelectButton.SelectedValue.ToString();
            if (cbxCategoryType == SubCategory.eSubCategoryType.WeldDiameter)
            {
                table.componentKeyPad.insertDirect("key_default", selectedKey, ComponentCommon.FixGid(config_vList.HiddenDiametersSubCat, gid));
                table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.WeldDiameter);
                bindControls();
            }
            else if (cbxCategoryType == SubCategory.eSubCategoryType.ISPropDiameter)
            {
                table.componentKeyPad.insertDirect("key_default", selectedKey, ComponentCommon.FixGid(config_vList.HiddenDiametersSubCat, gid));
                table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ISPropDiameter);
                bindControls();
            }
            else if (cbxCategoryType == SubCategory.eSubCategoryType.ThreadDiameter)
            {
                table.componentKeyPad.insertDirect("key_default", selectedKey, ComponentCommon.FixGid(config_vList.HiddenDiametersSubCat, gid));
                table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ThreadDiameter);
                bindControls();
            }
            else if (table.components.read(gid) > 0)
            {
                table.componentKeyPad.insertDirect("key_default", selectedKey, gid);
                table.componentKeyPad.cacheReset(cbxCategoryType);
                bindControls();
            }
            else
            {
                log.fatal(eApp.vList, "Incorrect cbxSelectButton Value?", true);
                quickEditMode = false;
                showHideEdit();
                return;
            }

            // After a successful write, quick edit mode stays on so that another key can be
            // clicked right away.
            lblEdit.Text = "Click on a keypad key to change";
            lblDel.Visibility = System.Windows.Visibility.Collapsed;
            cbxSelectButton.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// ISP drop fittings rebuild their own keypad. Any other table than weld lines is treated
        /// as thread, and the config stores the chosen
        /// fitting sub-category for each kind.
        /// </summary>
        private void cbxSubCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The weld case is chosen by the page's TableName, the ISP drop case by the pad's
            // CurrentType. Only the weld and thread cases store the choice in config.
            // columnChangedEvent detaches this handler before reattaching it, so the rebuild does
            // not trigger it again.
            string _value = (string)cbxSubCategory.SelectedValue;
            if (TableName == table.weldLines.TableName)
            {
                table.config.WeldFittingSubCategoryGID = _value;
                table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.WeldOutlet);
                columnChangedEvent(table.weldOutlet.TableName, "fitting");
            }
            else if (table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.ISPDropFitting)
            {
                table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.ISPDropFitting);
                columnChangedEvent(table.ispDropPieces.TableName, "fitting");
            }
            else
            {
                table.config.ThreadFittingSubCategoryGID = _value;
                table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.Fitting);
                columnChangedEvent(table.threadLines.TableName, "fitting");
            }
            bindControls();
        }

        /// <summary>
        /// Saves the pipe category for the current table. Only the thread lines and weld lines
        /// tables are accepted; any other table logs the error and returns before the pad is reset.
        /// </summary>
        private void cbxCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string _value = (string)cbxCategory.SelectedValue;
            if (TableName == table.threadLines.TableName)
                table.config.ThreadPipeCategory = _value;
            else if (TableName == table.weldLines.TableName)
                table.config.WeldPipeCategory = _value;
            else
            {
                log.fatal(eApp.vList, "cbxCategory_SelectionChanged no tablename?", true);
                return;
            }

            table.componentKeyPad.keypadReset(table.componentKeyPad.CurrentType);
            columnChangedEvent(TableName, "pipe_name");
            bindControls();
        }

        //---

        private void cbxThreadSubCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Always stores the thread fitting sub-category, with no table check, then rebuilds
            // the thread fitting pad.
            table.config.ThreadFittingSubCategoryGID = (string)cbxSubCategory.SelectedValue;
            table.componentKeyPad.keypadReset(SubCategory.eSubCategoryType.Fitting);
            columnChangedEvent(table.threadLines.TableName, "fitting");
            bindControls();
        }

        /// <summary>
        /// Pads whose keys type straight into the focused text box instead of being handled as key
        /// presses: the two notes pads and the three length pads.
        /// </summary>
        private bool IsNotesOrLengthMode()
        {
            var CurrentType = table.componentKeyPad.CurrentType;
            return CurrentType == SubCategory.eSubCategoryType.NotesThread || CurrentType == SubCategory.eSubCategoryType.Notes ||
                   CurrentType == SubCategory.eSubCategoryType.Length || CurrentType == SubCategory.eSubCategoryType.RunLength ||
                   CurrentType == SubCategory.eSubCategoryType.CenterLength;
        }

        /// <summary>
        /// In those modes the buttons refuse keyboard focus, so the text box keeps it. The mouse
        /// handler below relies on that when it reads Keyboard.FocusedElement.
        /// </summary>
        private void Button_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (IsNotesOrLengthMode())
                e.Handled = true;
        }

        /// <summary>
        /// Runs in the preview phase before Click. Setting e.Handled stops the button from raising
        /// Click, so Button_Click does not also process the key. Keys without a mapping or without
        /// a gid fall through to the normal Click path. Return is turned into a synthetic Tab
        /// KeyDown raised on the text box.
        /// </summary>
        private void Button_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsNotesOrLengthMode()) return;

            var txtBox = Keyboard.FocusedElement as TextBox;
            if (txtBox == null) return;

            string btnName = ((Button)sender).Name;
            if (!table.componentKeyPad.dKeyPad.ContainsKey(btnName)) return;

            string keyName = table.componentKeyPad.dKeyPad[btnName];

            if (keyName == "Return")
            {
                e.Handled = true;
                var tabArgs = new KeyEventArgs(Keyboard.PrimaryDevice, Keyboard.PrimaryDevice.ActiveSource, 0, Key.Tab)
                { RoutedEvent = Keyboard.KeyDownEvent };
                txtBox.RaiseEvent(tabArgs);
                return;
            }

            if (!table.componentKeyPad.dPad.ContainsKey(keyName)) return;
            var pad = table.componentKeyPad.dPad[keyName];
            if (string.IsNullOrEmpty(pad.gid)) return;

            e.Handled = true;

            // Notes mode: keys whose gid is longer than one character go through KeyPadManager
            if ((table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.NotesThread ||
                 table.componentKeyPad.CurrentType == SubCategory.eSubCategoryType.Notes) &&
                pad.gid.Length > 1)
            {
                // In notes modes, keys whose gid is longer than one character are raised through
                // KeyPadManager as an "M" action instead of being typed.
                bool autoNext = false, keyHandled = false;
                KeyPadManager.invokeKeyPressEvent("M", table.componentKeyPad.CurrentType, pad, ref autoNext, ref keyHandled);
                return;
            }

            // Direct insertion for regular number keypad buttons
            if (txtBox.SelectionLength > 0)
            {
                // With a selection, the gid replaces it and the caret goes after the inserted
                // text. Example: text "1234" with "34" selected and gid "5" gives "125", caret at
                // 3.
                int start = txtBox.SelectionStart;
                txtBox.SelectedText = pad.gid;
                txtBox.SelectionStart = start + pad.gid.Length;
                txtBox.SelectionLength = 0;
            }
            else
            {
                // Without a selection, the gid is inserted at the caret. Example: text "12" with
                // the caret at 1 and gid "0" gives "102", caret at 2.
                int pos = txtBox.CaretIndex;
                txtBox.Text = txtBox.Text.Insert(pos, pad.gid);
                txtBox.CaretIndex = pos + pad.gid.Length;
            }
        }

    }

}
