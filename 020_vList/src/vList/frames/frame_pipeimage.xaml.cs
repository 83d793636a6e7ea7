/*
 * Draws a side view of the current pipe piece on a canvas: a thick horizontal run, with one marker
 * for each outlet placed along it according to its scaled run length. While the page is loaded, it
 * listens for line changes, piece-image requests, size changes and utility actions, and stops
 * listening when it unloads. Most of these events route through Lines_LineChanged, which hides the
 * page when the weld-line table is empty and otherwise redraws the current piece. drawWeld reads
 * the piece name and its outlets, sets a scale from the largest nonzero outlet run length, and
 * hands each outlet to a static marker helper chosen by fitting position and type code.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using configNameSpace;
using vListData;
using ZenbeRel;
using System.Data;
using System.Numerics;
using VikingControls;

namespace vList.frames {
    public partial class framPipeImage_source : Page {
        /// <summary>
        /// Setting the page as its own DataContext lets XAML bindings resolve against the page's
        /// members.
        /// </summary>
        public framPipeImage_source() {
            InitializeComponent();
            DataContext = this;
        }

        /// <summary>
        /// eventsOff runs first so that a repeated Loaded does not attach each handler twice;
        /// removing a handler that was never attached does nothing.
        /// </summary>
        private void eventsOn() {
            eventsOff();
            res.localizationEvent += localize;
            Lines.updatePipePieceImage += WeldLines_updatePipePieceImage;
            Lines.LineChanged += Lines_LineChanged;
            SizeChanged += FramPipeImage_source_SizeChanged;
            UtilityFunctions.events += UtilityFunctions_events;
        }
        /// <summary>
        /// Detaches exactly the handlers that eventsOn attaches; Page_Unloaded calls it.
        /// </summary>
        private void eventsOff() {
            res.localizationEvent -= localize;
            Lines.updatePipePieceImage -= WeldLines_updatePipePieceImage;
            Lines.LineChanged -= Lines_LineChanged;
            SizeChanged -= FramPipeImage_source_SizeChanged;
            UtilityFunctions.events -= UtilityFunctions_events;
        }
        /// <summary>
        /// Bulk delete or change, undo, redo, MoveFittingsToLoose and autosplit all lead to the
        /// same full redraw; any other action string is ignored.
        /// </summary>
        private void UtilityFunctions_events(string action) {
            if(action=="bulkdelete" || action=="bulkchange")
            {
                Lines_LineChanged("","","");
                return;
            }
            if (action == "undo" || action == "redo" || action == "MoveFittingsToLoose" || action=="autosplit") {
                Lines_LineChanged("", "", "");
            }
        }

        /// <summary>
        /// Draws the piece named by the event, not CurrentPieceGid. Invoke queues the drawing at
        /// Background priority and blocks the caller until it has run.
        /// </summary>
        private void WeldLines_updatePipePieceImage(string pieceGid, string n) {
            bindControls();
            Dispatcher.Invoke(() => {
                drawWeld(pieceGid);
            }, System.Windows.Threading.DispatcherPriority.Background);
        }

        /// <summary>
        /// Redraws on resize because the run's ends and all marker positions come from grd's actual
        /// width and height.
        /// </summary>
        private void FramPipeImage_source_SizeChanged(object sender, SizeChangedEventArgs e) {
            Lines_LineChanged("", "", "");            
        }

        /// <summary>
        /// The arguments are ignored; the method always redraws whatever piece is current.
        /// </summary>
        private void Lines_LineChanged(string action, string tableName, string gid) {
            Visibility = vListData.table.weldLines.isEmpty ? Visibility.Hidden : Visibility.Visible;
            if (vListData.table.weldLines.isEmpty) return;

            bindControls();
            drawWeld(vListData.table.weldLines.CurrentPieceGid);
        }

        private void Page_Loaded(object sender, RoutedEventArgs e) {
            localize();
            bindControls();
            Visibility = vListData.table.weldLines.isEmpty ? Visibility.Hidden : Visibility.Visible;
            canvas.Visibility = Visibility.Visible;
            eventsOn();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e) {
            eventsOff();
        }

        public void localize(string name = "") {
        }
        private void bindControls() {
        }

        /// <summary>
        /// Hollow 10x10 circle whose left edge is x-5, so it is centred on x. Callers pass y-5,
        /// which centres it vertically on the run line.
        /// </summary>
        public static void pipeAway(double x, double y, Canvas cv, bool isHole) {
            Ellipse ell = new Ellipse {
                Width = 10,
                Height = 10,
                Fill = Brushes.Transparent,
                Stroke = isHole == true ? Brushes.OrangeRed : Brushes.Yellow,
                StrokeThickness = 2,
            };
            cv.Children.Add(ell);
            ell.SetValue(Canvas.LeftProperty, x - 5);
            ell.SetValue(Canvas.TopProperty, y + 0);
        }
        /// <summary>
        /// Same circle, but a 6-wide stroke on a 10-wide ellipse leaves almost no hole, so it reads
        /// as a solid dot, unlike pipeAway.
        /// </summary>
        public static void pipeTowards(double x, double y, Canvas cv, bool isHole) {
            Ellipse ell = new Ellipse {
                Width = 10,
                Height = 10,
                Stroke = isHole == true ? Brushes.OrangeRed : Brushes.DarkSeaGreen,
                StrokeThickness = 6,
            };
            cv.Children.Add(ell);
            ell.SetValue(Canvas.LeftProperty, x - 5);
            ell.SetValue(Canvas.TopProperty, y + 0);
        }
        /// <summary>
        /// An 8-pixel stub from y+7 to y+15. The run's 15-wide stroke reaches about 7.5 below y, so
        /// the stub starts at the run's lower edge.
        /// </summary>
        public static void pipeDown(double x, double y, Canvas cv, bool isHole) {
            Line line = new Line() {
                X1 = x,
                Y1 = y + 7,
                X2 = x,
                Y2 = y + 15,
                Stroke = isHole == true ? Brushes.OrangeRed : Brushes.BlueViolet,
                StrokeThickness = 10,
            };
            cv.Children.Add(line);
        }
        /// <summary>
        /// Mirror of pipeDown, from y-7 up to y-15 above the run.
        /// </summary>
        public static void pipeUp(double x, double y, Canvas cv, bool isHole) {
            Line line = new Line() {
                X1 = x,
                Y1 = y - 7,
                X2 = x,
                Y2 = y - 15,
                Stroke = isHole == true ? Brushes.OrangeRed : Brushes.DarkGoldenrod,
                StrokeThickness = 10,
            };
            cv.Children.Add(line);
        }
        /// <summary>
        /// A 30-pixel bar from y-15 to y+15, shifted 5 pixels right of x. It is always dark red and
        /// has no hole colouring.
        /// </summary>
        public static void pipeFitting(double x, double y, Canvas cv) {
            Line line = new Line() {
                X1 = x + 5,
                Y1 = y + 15,
                X2 = x + 5,
                Y2 = y - 15,
                Stroke = Brushes.DarkRed,
                StrokeThickness = 10,
            };
            cv.Children.Add(line);
        }

        void drawWeld(string pieceGid) {
            try {
                canvas.Visibility = Visibility.Visible;

                double runLength;
                string name;
                // getPipeName supplies both the header text and the piece run length used for the
                // first scale.
                vListData.table.weldLines.getPipeName(pieceGid, out name, out runLength);
                this.grpPipeView.Header = name;

                canvas.Children.Clear();
                var y = grd.ActualHeight / 2;
                var right = grd.ActualWidth - 10;

                // The run is always drawn from x=10 to right, whatever the lengths are.
                Line run = new Line() {
                    X1 = 10,
                    Y1 = y,
                    X2 = right,
                    Y2 = y,
                    Stroke = Brushes.Black,
                    StrokeThickness = 15,
                };
                canvas.Children.Add(run);

                // Each nonzero outlet larger than the current maximum resets factor, so factor
                // ends as right divided by the largest outlet run length. Example: right=490 and a
                // maximum of 2450 give 0.2, so an outlet at 1225 is drawn at x=245.
                double maxRunLength = -1;
                var factor = right / runLength;
                var outlets = table.weldOutlet.getOutlets(pieceGid);
                foreach(DataRow r in outlets.Rows) {
                    var iOutletRunLength = (double)r["run_length"];
                    if(iOutletRunLength != 0) {
                        if(iOutletRunLength > maxRunLength) {
                            factor = right / iOutletRunLength;
                            maxRunLength = iOutletRunLength;
                        }
                    }
                }
                // With no rows, or no positive run length, nothing can be scaled, so the run line
                // is cleared and the canvas is hidden.
                if(maxRunLength <= 0) {
                    canvas.Children.Clear();
                    canvas.Visibility = Visibility.Hidden;
                    return;
                }

                foreach(DataRow outlet in outlets.Rows) {
                    var iOutletRunLength = (double)outlet["run_length"];
                    var pos = (string)outlet["fitting_pos"];
                    // Rows whose fitting text contains NoFitting get no marker.
                    if(((string)outlet["fitting"]).Contains(config_vList.NoFitting)) {
                        continue;
                    }
                    // Only rows with type code 400 or 14 keep their own position. All other rows
                    // are forced to "-9" and drawn as a fitting bar.
                    bool isHole = (long)outlet["type_code"] == 400L;
                    bool isWeld = (long)outlet["type_code"] == 14L;
                    if(!isHole && !isWeld) {
                        pos = "-9";
                    }

                    // Paired positions share a marker: 2 and 6 away, 3 and 7 down, 4 and 8
                    // towards, 1 and 5 up. Any other position string draws nothing.
                    switch(pos) {
                        default:
                        break;

                        case "2":
                        case "6":
                        pipeAway(iOutletRunLength * factor, y - 5, canvas, isHole);                        
                        break;
                        case "7":
                        case "3":
                        pipeDown(iOutletRunLength * factor, y, canvas, isHole);
                        break;
                        case "4":
                        case "8":
                        pipeTowards(iOutletRunLength * factor, y - 5, canvas, isHole);
                        break;
                        case "1":
                        case "5":
                        pipeUp(iOutletRunLength * factor, y, canvas, isHole);
                        break;
                        case "-9":
                        pipeFitting(iOutletRunLength * factor, y, canvas);                        
                        break;
                    }
                }

            } catch {
                // A failure while drawing, such as a null database value that cannot be cast,
                // clears any partial drawing. Canvas visibility stays as it was.
                canvas.Children.Clear();
            }
        }

    }
}
