/*
 * Wraps the plot progress dialog for one run: the constructor labels, begins and shows it, and
 * Dispose ends and releases it, so callers hold it in a using block, updating Done and polling
 * Cancelled.
 */
using System;
using Autodesk.AutoCAD.PlottingServices;
using Autodesk.AutoCAD.Runtime;

namespace DraneVik.Plugin.Features.Printing
{
    /// <summary>
    /// Wrapper <see cref="PlotProgressDialog"/> kèm nhãn Tiếng Việt.
    /// </summary>
    public sealed class PlotProgress : IDisposable
    {
        public PlotProgressDialog Dialog { get; }
        public int Total { get; }
        public int Done { get; set; }
        /// <summary>
        /// Read live from the dialog on each access, so it reflects a cancel click as soon as it
        /// happens.
        /// </summary>
        public bool Cancelled => Dialog.IsPlotCancelled;

        private bool _disposed;

        public PlotProgress(int total)
        {
            // Clamps the sheet count to at least one, so a total of 0 becomes 1.
            Total = Math.Max(1, total);
            Dialog = new PlotProgressDialog(false, Total, true);

            Dialog.set_PlotMsgString(PlotMessageIndex.DialogTitle, "ZALDELIA - Đang in");
            Dialog.set_PlotMsgString(PlotMessageIndex.CancelJobButtonMessage, "Hủy in");
            Dialog.set_PlotMsgString(PlotMessageIndex.CancelSheetButtonMessage, "Hủy tờ");
            Dialog.set_PlotMsgString(PlotMessageIndex.SheetSetProgressCaption, "Tiến độ");
            Dialog.set_PlotMsgString(PlotMessageIndex.SheetProgressCaption, "Tờ đang in");

            Dialog.LowerPlotProgressRange = 0;
            Dialog.UpperPlotProgressRange = 100;
            Dialog.PlotProgressPos = 0;

            Dialog.OnBeginPlot();
            Dialog.IsVisible = true;
        }

        public void Dispose()
        {
            // Repeated Dispose calls return here, so the dialog is ended only once.
            if (_disposed) return;
            _disposed = true;

            // The finally releases the dialog even if ending the plot throws.
            try
            {
                Dialog.PlotProgressPos = 100;
                Dialog.OnEndPlot();
            }
            finally
            {
                Dialog.Dispose();
            }
        }
    }
}
