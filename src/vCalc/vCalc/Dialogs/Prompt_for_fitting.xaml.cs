/*
 * Shows a fitting-picker popup near the mouse that closes on the first click. Clicking a row looks
 * up its key in the components table, using the project's FittingStandard, and fills newName and
 * componentgId. Pressing Escape, or moving the mouse out of bounds after it has been inside, sets
 * both to null before closing. A row key of 0 or a failed click leaves them at their empty-string
 * defaults. The caller reads the two properties after the window closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using BelsaVia;
using Keyboard = System.Windows.Input.Keyboard;
using Key = System.Windows.Input.Key;
using ZenbeRel;
using static BelsaVia.Fittings;

namespace vCalc.Dialogs
{
    public partial class PromptForFitting : Window
    {
        readonly string currentName;
      
       
        /// <summary>
        /// Last mouse position relative to this window, written on each mouse move.
        /// </summary>
        double posX;
        double posY;
        /// <summary>
        /// Counts mouse-move events that landed inside the window bounds.
        /// </summary>
        int mouseEnter;

        /// <summary>
        /// Empty means no component was picked, and null means the popup was dismissed.
        /// </summary>
        public string newName { get; set; } = "";
        public string componentgId { get; set; } = "";

        public PromptForFitting(Window parent, string CurrentName, string schedulegId)
        {
            
            // Read before InitializeComponent, relative to the parent window.
            var pos = Mouse.GetPosition(parent);
          
            InitializeComponent();

            // the window is placed on the screen of the Revit page
            WindowStartupLocation = WindowStartupLocation.Manual;
            var screens = System.Windows.Forms.Screen.AllScreens;
            // The screen that holds the parent window.
            var revitScreen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(parent).Handle);
            var barY = System.Windows.Forms.SystemInformation.ToolWindowCaptionHeight;
           


            // Ratio of the target screen's pixel working area to the primary screen size in WPF
            // units, taking the larger of width and height. For example, a 2880-pixel-wide area
            // over a 1920-unit primary width gives 1.5, so a 24-pixel caption becomes 16 units.
            double dpiScale = Math.Max(revitScreen.WorkingArea.Width / SystemParameters.PrimaryScreenWidth, revitScreen.WorkingArea.Height / SystemParameters.PrimaryScreenHeight);
            double adjustedBarY = barY / dpiScale;



            // If the main window is maximized, the mouse position is used almost directly. On a
            // secondary screen, with exactly two screens, that screen's scaled working-area origin
            // is added. With three or more screens the window centers on its owner. Otherwise the
            // parent's Left and Top are added.
            if (System.Windows.Application.Current != null && System.Windows.Application.Current.MainWindow.WindowState == WindowState.Maximized) 
            {
                if (revitScreen.Primary)
                {
              
                    Left = pos.X;
                    Top = pos.Y + adjustedBarY;
                }
                else
                {
                    if (screens.Length == 2)
                    {

                        Left = pos.X + revitScreen.WorkingArea.Left / dpiScale;
                        Top = pos.Y + adjustedBarY + revitScreen.WorkingArea.Top / dpiScale;
                    }
                    else
                    {
                        WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    }
                }
   
            }
            else
            {
                Top = pos.Y + parent.Top + adjustedBarY;
                Left = pos.X + parent.Left;
            }
           

            currentName = CurrentName;
            localize();
            eventsOn();

            bindControls();
            
        }


        void eventsOn()
        {
            PreviewKeyDown += DgvPipe_PreviewKeyDown;
            MouseUp += PromptForScheule_MouseUp;
            Activated += PromptForScheule_Activated;
            MouseMove += PromptForScheule_MouseMove;
            // Removed on Closed, so localization changes stop calling into a closed window.
            res.localizationEvent += localize;
            Closed += (s, e) => res.localizationEvent -= localize;

        }


        void localize(string name="")
        {
          
        }

   
        void bindControls()
        {
            // The items are KeyValuePair<long,string> entries, which is the type the click handler
            // casts each row to.
            dgvFittings.ItemsSource =  dSystemComponentToPick;
           
        }

        private void DgvPipe_PreviewKeyDown(object sender, KeyEventArgs e)
        {

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                newName = null;
                componentgId = null;
                Close();
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Any failure closes the popup with the defaults left in place. Examples are a click
        /// source that is not the grid or a cell item that is not a key pair.
        /// </summary>
        private void PromptForScheule_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DataGrid dg = (DataGrid)e.Source;

                KeyValuePair<long, string> kvp = (KeyValuePair<long, string>)dg.CurrentCell.Item;
                long item_gId = kvp.Key;
    
                // A key of 0 means there is no component to look up.
                if (item_gId != 0)
                {
                    string name = "";
                    string gid = "";
                    vCalcData.table.components.getComponentForFitting(item_gId, vCalcData.table.projectInformation.FittingStandard, ref name, ref gid);
                    newName = name;
                    componentgId = gid;

                }


              
                Close();

            }
            catch
            {
                Close();
            }

        }

        System.Windows.Point pt;
        private void PromptForScheule_MouseMove(object sender, MouseEventArgs e)
        {
            pt = e.GetPosition(this);
            posX = pt.X;
            posY = pt.Y;

            // Allows a 5-unit margin. Closing needs more than two moves inside first, so a popup
            // that opens with the cursor outside stays open; for example, posX = -6 closes only
            // once mouseEnter is at least 3.
            if (posX < -5 || posX > Width + 5 || posY < -5 || posY > Height + 5)
            {
                if (mouseEnter>2)
                {
                    newName = null;
                    componentgId = null;
                    Close();
                    return;
                }
            }
            else
            {
                mouseEnter++;
            }

        }
        private void PromptForScheule_Activated(object sender, EventArgs e)
        {
            // Subtree capture keeps move and click events arriving while the cursor is outside the
            // window, which is what the out-of-bounds close relies on.
            Mouse.Capture(this, CaptureMode.SubTree);
        }
    }
}
