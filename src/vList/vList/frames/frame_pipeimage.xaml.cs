/*
 * Draws a side view of the current pipe piece on a canvas: a thick horizontal bar for the pipe,
 * plus a small marker for each outlet row, placed along the bar in proportion to the row's
 * run_length. Line-change, piece-image, size-change and selected utility events all lead to
 * drawWeld. Handlers are attached in Page_Loaded and detached in Page_Unloaded. The whole control
 * collapses while weldLines is empty, and the canvas stays hidden until a draw finds at least one
 * positive run_length.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using vListData;
using static vListData.table;
using configNameSpace;

namespace vList.frames
{
    /// <summary>
    /// Interaction logic for framPipeImage_source.xaml
    /// </summary>
    public partial class framPipeImage_source
    {
        public framPipeImage_source()
        {
            InitializeComponent();
            // Bindings in the XAML resolve against this control's own members.
            DataContext = this;
        }

        void eventsOn()
        {
            // Detaching first means a second Loaded event does not subscribe each handler twice.
            eventsOff();
            ZenbeRel.res.localizationEvent += localize;
            Lines.updatePipePieceImage += WeldLines_updatePipePieceImage;
            Lines.LineChanged += Lines_LineChanged;

            this.SizeChanged += FramPipeImage_source_SizeChanged;
            UtilityFunctions.events += UtilityFunctions_events;
        }

        /// <summary>
        /// Unloaded calls this, so the static events stop holding a reference to this control once
        /// it leaves the tree.
        /// </summary>
        void eventsOff()
        {
            ZenbeRel.res.localizationEvent -= localize;
            Lines.updatePipePieceImage -= WeldLines_updatePipePieceImage;
            Lines.LineChanged -= Lines_LineChanged;
            this.SizeChanged -= FramPipeImage_source_SizeChanged;
            UtilityFunctions.events -= UtilityFunctions_events;
        }

        void UtilityFunctions_events(string action)
        {
            // Only these action strings cause a redraw; any other action is ignored.
            if(action == "bulkdelete" || action == "bulkchange")
            {
                Lines_LineChanged("", "", "");
            }
            else
                if(action =="undo" || action =="redo" || action=="MoveFittingsToLoose" || action=="autosplit")
                    Lines_LineChanged("", "", "");
        }

        /// <summary>
        /// The piece passed in is drawn rather than weldLines.CurrentPieceGid, and n is not used.
        /// </summary>
        private void WeldLines_updatePipePieceImage(string pieceGid, string n)
        {
            bindControls();
            // Invoke blocks the caller until the delegate runs at ApplicationIdle priority.
            // Pending layout has finished by then, so the grd sizes read by drawWeld are current.
            Dispatcher.Invoke(() =>
            {
                drawWeld(pieceGid);
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle
           );
        }

        /// <summary>
        /// Every coordinate comes from grd.ActualWidth and ActualHeight, so any resize needs a full
        /// redraw.
        /// </summary>
        private void FramPipeImage_source_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            Lines_LineChanged("", "", "");
        }

        /// <summary>
        /// The arguments are ignored; the current piece is always redrawn.
        /// </summary>
        void Lines_LineChanged(string action, string tableName, string gid)
        {
            this.Visibility = weldLines.isEmpty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            if (weldLines.isEmpty) return;

            bindControls();
            drawWeld(weldLines.CurrentPieceGid);
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            localize();
            bindControls();
            this.Visibility = weldLines.isEmpty ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            // Nothing is drawn on load, so the canvas stays hidden until an event triggers
            // drawWeld.
            canvas.Visibility = System.Windows.Visibility.Hidden;
            eventsOn();
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            eventsOff();
        }

        public void localize(string name = "")
        {

        }

        private void bindControls()
        {

        }

        /// <summary>
        /// Hollow 10x10 circle centred on x, with its top at y. Callers pass the centre line minus
        /// 5, which centres the circle on the pipe axis.
        /// </summary>
        public static void pipeAway(double x, double y, Canvas cv, bool isHole)
        {
            var v = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = Brushes.Transparent,
                Stroke = isHole ? Brushes.OrangeRed : Brushes.Yellow,
                StrokeThickness = 2
            };
            cv.Children.Add(v);
            v.SetValue(Canvas.LeftProperty, x - 5);
            v.SetValue(Canvas.TopProperty, y);
        }

        /// <summary>
        /// Same placement as pipeAway, but with a 6-wide stroke. With no fill set, the thick ring
        /// reads as a solid dot.
        /// </summary>
        public static void pipeTowards(double x, double y, Canvas cv, bool isHole)
        {
            var v = new Ellipse
            {
                Width = 10,
                Height = 10,
                Stroke = isHole ? Brushes.OrangeRed : Brushes.DarkSeaGreen,
                StrokeThickness = 6
            };
            cv.Children.Add(v);
            v.SetValue(Canvas.LeftProperty, x - 5);
            v.SetValue(Canvas.TopProperty, y);
        }

        /// <summary>
        /// Vertical bar from 7 to 15 below y. The pipe stroke is 15 thick, so the bar starts just
        /// past its lower edge.
        /// </summary>
        public static void pipeDown(double x, double y, Canvas cv, bool isHole)
        {
            var v = new Line
            {
                X1 = x,
                Y1 = y + 7,
                X2 = x,
                Y2 = y + 15,
                Stroke = isHole ? Brushes.OrangeRed : Brushes.BlueViolet,
                StrokeThickness = 10
            };
            cv.Children.Add(v);
        }

        /// <summary>
        /// Mirror of pipeDown: a bar from 7 to 15 above y, starting at the pipe's upper edge.
        /// </summary>
        public static void pipeUp(double x, double y, Canvas cv, bool isHole)
        {
            var v = new Line
            {
                X1 = x,
                Y1 = y - 7,
                X2 = x,
                Y2 = y - 15,
                Stroke = isHole ? Brushes.OrangeRed : Brushes.DarkGoldenrod,
                StrokeThickness = 10
            };
            cv.Children.Add(v);
        }

        /// <summary>
        /// Bar spanning 15 above to 15 below y, crossing the whole pipe, shifted 5 to the right of
        /// x.
        /// </summary>
        public static void pipeFitting(double x, double y, Canvas cv)
        {
            var v = new Line
            {
                X1 = x + 5,
                Y1 = y + 15,
                X2 = x + 5,
                Y2 = y - 15,
                Stroke = Brushes.DarkRed,
                StrokeThickness = 10
            };
            cv.Children.Add(v);
        }

        private void drawWeld(string pieceGid)
        {
            try
            {
                canvas.Visibility = System.Windows.Visibility.Visible;

                string pipeName;
                double length;
                weldLines.getPipeName(pieceGid, out pipeName, out length);
                grpPipeView.Header = pipeName;
                // Markers from the previous piece are removed before redrawing.
                canvas.Children.Clear();

                double pipeCenterY = grd.ActualHeight / 2;
                double pipeMaxX = this.grd.ActualWidth - 10;

                var p = new Line
                {
                    X1 = 10,
                    Y1 = pipeCenterY,
                    X2 = pipeMaxX,
                    Y2 = pipeCenterY,
                    Stroke = Brushes.Black,
                    StrokeThickness = 15
                };
                canvas.Children.Add(p);

                double pipeLen = -1;
                double kx = pipeMaxX / length;
                DataTable dt = vListData.table.weldOutlet.getOutlets(pieceGid);

                // Finds the largest positive run_length so that it maps to pipeMaxX. Example:
                // pipeMaxX 500 and a largest run_length of 250 give kx 2, so an outlet at 100 is
                // drawn at x 200.
                foreach (DataRow r in dt.Rows)
                {
                    double run_length = (Double)r["run_length"];
                    if (run_length == 0) continue;
                    if (run_length <= pipeLen) continue;
                    kx = pipeMaxX / run_length;
                    pipeLen = run_length;
                }

                // Reached when there are no rows or no positive run_length; nothing is drawn and
                // the canvas is hidden.
                if (pipeLen <= 0)
                {
                    canvas.Children.Clear();
                    canvas.Visibility = System.Windows.Visibility.Hidden;
                    return;
                }


                foreach (DataRow r in dt.Rows)
                {
                    double run_length = (Double)r["run_length"];
                    var fitting_pos = (string)r["fitting_pos"];
                    // Rows whose fitting contains config_vList.NoFitting get no marker.
                    if (((String)r["fitting"]).Contains(config_vList.NoFitting))
                        continue;
                    var isHole = (Int64)r["type_code"] == 400;
                    var isSocket = (Int64)r["type_code"] == 14;
                    // Only rows with type_code 400 or 14 keep their own fitting_pos. Every other
                    // row is forced to "-9" and drawn as a full-height bar.
                    if (!isHole && !isSocket) fitting_pos = "-9";

                    // Positions 1-4 and 5-8 share marker shapes, isHole switches the colour, and
                    // "0" or any unlisted value draws nothing.
                    switch (fitting_pos)
                    {
                        case "0":
                            break;

                        case "1":
                        case "5":
                            pipeUp(run_length * kx, pipeCenterY, canvas, isHole);
                            break;

                        case "2":
                        case "6":
                            pipeAway(run_length * kx, pipeCenterY - 5, canvas, isHole);
                            break;

                        case "3":
                        case "7":
                            pipeDown(run_length * kx, pipeCenterY, canvas, isHole);
                            break;

                        case "4":
                        case "8":
                            pipeTowards(run_length * kx, pipeCenterY - 5, canvas, isHole);
                            break;

                        case "-9":
                            pipeFitting(run_length * kx, pipeCenterY, canvas);
                            break;

                    }
                }
            }
            catch
            {
                // Any failure clears the drawing, for example a cast that meets DBNull or a type
                // other than the expected one. The header and canvas visibility set earlier are
                // left as they are.
                canvas.Children.Clear();
            }
        }
    }
}
