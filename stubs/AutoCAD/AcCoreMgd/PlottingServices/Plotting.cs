// Stand-in for AutoCAD's plotting services the add-in reaches: the plot progress dialog and the
// list of plotter configurations; the plot engine stand-in is in PlotEngine.cs.
using System;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum PlotMessageIndex { DialogTitle, CancelJobButtonMessage, CancelSheetButtonMessage, SheetSetProgressCaption, SheetProgressCaption, Status }
    public enum PlotProgressDialogStatus { Canceled, Done }

    public class PlotProgressDialog : IDisposable
    {
        public PlotProgressDialog(bool isPreview, int numSheets, bool showCancelSheetButton) { NumberOfSheets = numSheets; }

        public int NumberOfSheets { get; }
        public int LowerPlotProgressRange { get; set; }
        public int UpperPlotProgressRange { get; set; } = 100;
        public int PlotProgressPos { get; set; }
        public int LowerSheetProgressRange { get; set; }
        public int UpperSheetProgressRange { get; set; } = 100;
        public int SheetProgressPos { get; set; }
        public bool IsPlotCancelled => false;
        public bool IsSheetCancelled => false;
        public bool IsVisible { get; set; }

        public bool set_PlotMsgString(PlotMessageIndex index, string value) => true;
        public void OnBeginPlot() { }
        public void OnEndPlot() { }
        public void OnBeginSheet() { }
        public void OnEndSheet() { }
        public void Dispose() { }
    }

    public static class PlotConfigManager
    {
        public static void RefreshList(RefreshCode code) { }
        public static bool IsDeviceListUpdated => true;
    }

    public enum RefreshCode { All, OnlyDevices, OnlyStyleSheets }
}
