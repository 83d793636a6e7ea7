/*
 * Runs Revit geometry extraction for the element categories the user ticks, shows per-category
 * progress, and stores the result. The constructor builds the extraction helper from the command
 * data and reads its per-category counts into total labels and progress-bar maxima. Pressing OK
 * copies the two skip options into the helper, then extracts walls, ceilings, floors, roofs and
 * windows in that order, advancing each bar once per element. If any geometry was collected, it
 * turns that geometry into SQL, writes it to the vikingRevitGeometry table, reads that table back
 * and then closes. Cancel only closes.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.Revit.UI;
using ControlLib;
using ExtractGeometry;
using ZenbeRel;


namespace vCalc.Dialogs
{
   
    public partial class PromptForGeometryExtract : Window
    {
        /// <summary>
        /// Shared extraction helper used by every method here. It holds the category counts, the
        /// grouped elements, the skip options and the collected geometries.
        /// </summary>
        ExtractGeometry.ExtractGeometry eg;

  

        public PromptForGeometryExtract(ExternalCommandData cd)
        {
            this.InitializeComponent();
            localize();
            // Must exist before updateTotals, which reads its counts.
            eg = new ExtractGeometry.ExtractGeometry(cd);
            updateTotals();

            btnCancel.MouseUp += BtnCancel_MouseUp;
            btnOk.Click += BtnOk_ClickAsync;

        }

        /// <summary>
        /// Each count does two jobs: it is the category's total label and its progress bar's
        /// Maximum. The one-per-element increments in the OK handler then fill the bar toward that
        /// total.
        /// </summary>
        private void updateTotals()
        {
            lblExtractCeilingsCountTotal.Text = eg.counts[ExtractedGeometryType.CEILING].ToString();
            this.pgCeiling.Maximum = eg.counts[ExtractedGeometryType.CEILING];
            lblExtractFloorsCountTotal.Text = eg.counts[ExtractedGeometryType.FLOOR].ToString();
            this.pgFloor.Maximum = eg.counts[ExtractedGeometryType.FLOOR];
            lblExtractRoofsCountTotal.Text = eg.counts[ExtractedGeometryType.ROOF].ToString();
            this.pgRoof.Maximum = eg.counts[ExtractedGeometryType.ROOF];
            lblExtractWallsCountTotal.Text = eg.counts[ExtractedGeometryType.WALL].ToString();
            this.pgWall.Maximum = eg.counts[ExtractedGeometryType.WALL];
            lblExtractWindowsCountTotal.Text = eg.counts[ExtractedGeometryType.WINDOW].ToString();
            this.pgWindow.Maximum = eg.counts[ExtractedGeometryType.WINDOW];

        }

        /// <summary>
        /// Awaits the SQL built by the helper, which is given the current dispatcher and this
        /// window. It writes that SQL through the geometry table and then calls read on the same
        /// table.
        /// </summary>
        private async Task storeAsync()
        {
            var vg = vCalcData.table.vikingRevitGeometry;
            var sql = await eg.getSQLAsync(Dispatcher.CurrentDispatcher, this);
                vg.write(sql);
            vCalcData.table.vikingRevitGeometry.read();
        }


        /// <summary>
        /// This is async void because it is an event handler. Both buttons are disabled first, so
        /// OK cannot run twice and Cancel cannot close the window during extraction. The skip flags
        /// are set before the first extractElement call.
        /// </summary>
        private async void BtnOk_ClickAsync(object sender, EventArgs e)
        {
            btnCancel.IsEnabled = false;
            btnOk.IsEnabled = false;
            eg.skip_curtain_walls = chkSkipCurtainWalls.IsChecked.Value;
            eg.skip_tiny = chkSkipTiny.IsChecked.Value;


            // Each fa_ collection is made of keyed groups, and the group key is passed to
            // extractElement with every element of that group. For an unticked category, the else
            // branch jumps the bar straight to Maximum.
            if (chkExtractWalls.IsChecked.Value)
            {
                foreach (var kv in eg.fa_walls)
                {
                    foreach (var wl in kv.Value)
                    {
                        eg.extractElement(wl, ExtractedGeometryType.WALL, kv.Key);
                        // The loop runs on the UI thread with no await until storeAsync. The
                        // progress bar and its counter label are updated here after each element.
                        Dispatcher.Invoke(() =>
                        {
                            pgWall.Value++;
                            lblExtractWallsCount.Text = pgWall.Value.ToString();
                        }, DispatcherPriority.Render);
                    }
                }
            }
            else
            {
                // A skipped category is shown as complete rather than left empty.
                Dispatcher.Invoke(() =>
                {
                    pgWall.Value = pgWall.Maximum;
                }, DispatcherPriority.Render);
            }

            if (chkExtractCeilings.IsChecked.Value)
            {
                foreach (var kv in eg.fa_ceilings)
                {
                    foreach (var ceiling in kv.Value)
                    {
                        eg.extractElement(ceiling, ExtractedGeometryType.CEILING, kv.Key);
                        Dispatcher.Invoke(() =>
                        {
                            pgCeiling.Value++;
                            lblExtractCeilingsCount.Text = pgCeiling.Value.ToString();
                        }, DispatcherPriority.Render);
                    }
                }
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    pgCeiling.Value = pgCeiling.Maximum;
                }, DispatcherPriority.Render);
            }

            if (chkExtractFloors.IsChecked.Value)
            {
                foreach (var kv in eg.fa_floors)
                {
                    foreach (var floor in kv.Value)
                    {
                        eg.extractElement(floor, ExtractedGeometryType.FLOOR, kv.Key);
                        Dispatcher.Invoke(() =>
                        {
                            pgFloor.Value++;
                            lblExtractFloorsCount.Text = pgFloor.Value.ToString();
                        }, DispatcherPriority.Render);
                    }
                }
                
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    pgFloor.Value = pgFloor.Maximum;
                }, DispatcherPriority.Render);
            }

            if (chkExtractRoofs.IsChecked.Value)
            {
                foreach (var kv in eg.fa_roofs)
                {
                    foreach (var roof in kv.Value)
                    {
                        eg.extractElement(roof, ExtractedGeometryType.ROOF, kv.Key);
                        Dispatcher.Invoke(() =>
                        {
                            pgRoof.Value++;
                            lblExtractRoofsCount.Text = pgRoof.Value.ToString();
                        }, DispatcherPriority.Render);
                    }
                }
            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    pgRoof.Value = pgRoof.Maximum;
                }, DispatcherPriority.Render);
            }


            if (chkExtractWindows.IsChecked.Value)
            {
                foreach (var kv in eg.fa_windows)
                {
                    foreach (var wdw in kv.Value)
                    {
                        eg.extractElement(wdw, ExtractedGeometryType.WINDOW, kv.Key);
                        Dispatcher.Invoke(() =>
                        {
                            pgWindow.Value++;
                            lblExtractWindowsCount.Text = pgWindow.Value.ToString();
                        }, DispatcherPriority.Render);
                    }
                }

            }
            else
            {
                Dispatcher.Invoke(() =>
                {
                    pgWindow.Value = pgWindow.Maximum;
                }, DispatcherPriority.Render);
            }

            // The project bar and total are set, and storage runs, only when at least one geometry
            // was collected. Otherwise nothing is written and the dialog just closes.
            if (eg.extractedGeometries.Count > 0)
            {
                Dispatcher.Invoke(() =>
                {
                    pgProject.Maximum = eg.extractedGeometries.Count;
                    
                    lblProjectObjectsCountTotal.Text = eg.extractedGeometries.Count.ToString();

                }, DispatcherPriority.Render);
                await storeAsync();
            }
           
                

            // Reached after storage finishes, or straight away when nothing was extracted.
            Close();
        }


        /// <summary>
        /// Cancel is wired to MouseUp, not Click, and clears the button's Selected state before
        /// closing.
        /// </summary>
        private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
        {
            btnCancel.Selected = false;
            Close();
        }
        /// <summary>
        /// Only the title is localized, through a res.Str lookup.
        /// </summary>
        private void localize()
        {
            Title = res.Str("Revit Geometry Extraction");
        }

    }
}
