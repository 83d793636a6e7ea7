/*
 * Runs a Revit geometry extraction with per-type progress bars and stores the result. The
 * constructor builds the extractor from the command data and turns its per-type counts into bar
 * maxima and total labels. OK copies the options and extracts each checked type's elements while
 * advancing that type's bar. If anything was extracted, it fetches SQL from the extractor, writes
 * it to the geometry table and reads that table back, then closes.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace vCalc.Dialogs
{
  /// <summary>
  /// Interaction logic for PromptForGeometryExtract.xaml
  /// </summary>
  public partial class PromptForGeometryExtract : Window
  {
    /// <summary>
    /// Holds the element groups, counts, options and extracted results that every step shares.
    /// </summary>
    private ExtractGeometry.ExtractGeometry eg;
    public PromptForGeometryExtract(Autodesk.Revit.UI.ExternalCommandData cd)
    {
      InitializeComponent();
      localize();
      eg = new ExtractGeometry.ExtractGeometry(cd);
      updateTotals();
      btnCancel.MouseUp += BtnCancel_MouseUp;
      btnOk.Click += BtnOk_ClickAsync;
    }
    private void updateTotals()
    {
      // Each type's count becomes both its total label and its bar maximum, so a fully processed
      // type fills its bar.
      lblExtractCeilingsCountTotal.Text = eg.counts[ExtractGeometry.ExtractedGeometryType.CEILING].ToString();
      pgCeiling.Maximum = eg.counts[ExtractGeometry.ExtractedGeometryType.CEILING];
      lblExtractFloorsCountTotal.Text = eg.counts[ExtractGeometry.ExtractedGeometryType.FLOOR].ToString();
      pgFloor.Maximum = eg.counts[ExtractGeometry.ExtractedGeometryType.FLOOR];
      lblExtractRoofsCountTotal.Text = eg.counts[ExtractGeometry.ExtractedGeometryType.ROOF].ToString();
      pgRoof.Maximum = eg.counts[ExtractGeometry.ExtractedGeometryType.ROOF];
      lblExtractWallsCountTotal.Text = eg.counts[ExtractGeometry.ExtractedGeometryType.WALL].ToString();
      pgWall.Maximum = eg.counts[ExtractGeometry.ExtractedGeometryType.WALL];
      lblExtractWindowsCountTotal.Text = eg.counts[ExtractGeometry.ExtractedGeometryType.WINDOW].ToString();
      pgWindow.Maximum = eg.counts[ExtractGeometry.ExtractedGeometryType.WINDOW];
    }
    private async Task storeAsync()
    {
      vCalcData.VikingRevitGeometry vikingRevitGeometry = vCalcData.table.vikingRevitGeometry;
      // The dispatcher and this window are passed to getSQLAsync. The table is read again only
      // after the write finishes.
      string sql = await eg.getSQLAsync(Dispatcher.CurrentDispatcher, this);
      vikingRevitGeometry.write( sql);
      vCalcData.table.vikingRevitGeometry.read();
    }

    private async void BtnOk_ClickAsync(object sender, EventArgs e)
    {
      // Both buttons stay disabled from here until Close, so the run cannot be cancelled or
      // started twice.
      btnCancel.IsEnabled = false;
      btnOk.IsEnabled = false;
      // The options must be set on the extractor before any element is extracted.
      eg.skip_curtain_walls = chkSkipCurtainWalls.IsChecked.Value;
      eg.skip_tiny = chkSkipTiny.IsChecked.Value;

      if (chkExtractWalls.IsChecked.Value)
      {
        // Each group key is passed to extractElement along with its elements. These loops run on
        // the UI thread before the only await, so the window stays busy until they finish.
        foreach (KeyValuePair<string, ICollection<Element>> kvp in eg.fa_walls)
        {
          foreach (var element in kvp.Value)
          {
            eg.extractElement(element, ExtractGeometry.ExtractedGeometryType.WALL, kvp.Key);
            // Invoking at ContextIdle from the UI thread lets higher-priority work such as
            // rendering run first, so the bar visibly advances after each element.
            Dispatcher.Invoke(() => { pgWall.Value += 1; lblExtractWallsCount.Text = pgWall.Value.ToString(); }, DispatcherPriority.ContextIdle);
          }
        }
      }
      else
        Dispatcher.Invoke(() => { pgWall.Value = pgWall.Maximum; }, DispatcherPriority.ContextIdle);

      if (chkExtractCeilings.IsChecked.Value)
      {
        foreach (KeyValuePair<string, ICollection<Element>> kvp in eg.fa_ceilings)
        {
          foreach (var element in kvp.Value)
          {
            eg.extractElement(element, ExtractGeometry.ExtractedGeometryType.CEILING, kvp.Key);
            Dispatcher.Invoke(() => { pgCeiling.Value += 1; lblExtractCeilingsCount.Text = pgCeiling.Value.ToString(); }, DispatcherPriority.ContextIdle);
          }
        }

      }
      else
        Dispatcher.Invoke(() => { pgCeiling.Value = pgCeiling.Maximum; }, DispatcherPriority.ContextIdle);

      if (chkExtractFloors.IsChecked.Value)
      {
        foreach (KeyValuePair<string, ICollection<Element>> kvp in eg.fa_floors)
        {
          foreach (var element in kvp.Value)
          {
            eg.extractElement(element, ExtractGeometry.ExtractedGeometryType.FLOOR, kvp.Key);
            Dispatcher.Invoke(() => { pgFloor.Value += 1; lblExtractFloorsCount.Text = pgFloor.Value.ToString(); }, DispatcherPriority.ContextIdle);
          }
        }

      }
      else
        Dispatcher.Invoke(() => { pgFloor.Value = pgFloor.Maximum; }, DispatcherPriority.ContextIdle);

      if (chkExtractRoofs.IsChecked.Value)
      {
        foreach (KeyValuePair<string, ICollection<Element>> kvp in eg.fa_roofs)
        {
          foreach (var element in kvp.Value)
          {
            eg.extractElement(element, ExtractGeometry.ExtractedGeometryType.ROOF, kvp.Key);
            Dispatcher.Invoke(() => { pgRoof.Value += 1; lblExtractRoofsCount.Text = pgRoof.Value.ToString(); }, DispatcherPriority.ContextIdle);
          }
        }
      }
      else
        Dispatcher.Invoke(() => { pgRoof.Value = pgRoof.Maximum; }, DispatcherPriority.ContextIdle);

      if (chkExtractWindows.IsChecked.Value)
      {
        foreach (KeyValuePair<string, ICollection<Element>> kvp in eg.fa_windows)
        {
          foreach (var element in kvp.Value)
          {
            eg.extractElement(element, ExtractGeometry.ExtractedGeometryType.WINDOW, kvp.Key);
            Dispatcher.Invoke(() => { pgWindow.Value += 1; lblExtractWindowsCount.Text = pgWindow.Value.ToString(); }, DispatcherPriority.ContextIdle);
          }
        }

      }
      else
        Dispatcher.Invoke(() => { pgWindow.Value = pgWindow.Maximum; }, DispatcherPriority.ContextIdle);

      // With nothing extracted, the store is skipped and the dialog just closes. Otherwise the
      // project bar and label take the extracted count.
      if (eg.extractedGeometries.Count > 0)
      {
        Dispatcher.Invoke(() => { pgProject.Maximum = eg.extractedGeometries.Count; lblProjectObjectsCountTotal.Text = eg.extractedGeometries.Count.ToString(); }, DispatcherPriority.ContextIdle);
        await storeAsync();
      }

      Close();
    }

    private void BtnCancel_MouseUp(object sender, MouseButtonEventArgs e)
    {
      // Clears the button's selected look before closing.
      btnCancel.Selected = false;
      Close();
    }
    private void localize()
    {
      Title = ZenbeRel.res.Str("Revit Geometry Extraction");
    }
  }
}
