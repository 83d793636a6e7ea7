/*
 * Holds the inputs for one loose survey line, taken either from the drawing or as two typed
 * coordinate pairs (X1, Y1 and X2, Y2), along with its group, name, left and right values, offset,
 * a repeat flag and a status text. Left and Right default to 100, Offset to 20, and Repeat to
 * true.
 */
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
    /// <summary>Lấy điểm tuyến lẻ: chọn trên bản vẽ hoặc gõ tọa độ.</summary>
    public sealed class LooseLineRequest
    {
        public LooseMode Mode { get; set; }
        public string Target { get; set; } = "";
        public double X1 { get; set; }
        public double Y1 { get; set; }
        public double X2 { get; set; }
        public double Y2 { get; set; }
        public string NewGroup { get; set; } = "Tuyến lẻ";
        public string Name { get; set; } = "";
        public double Left { get; set; } = 100;
        public double Right { get; set; } = 100;
        public double Offset { get; set; } = 20;
        public bool Repeat { get; set; } = true;
        public string Status { get; set; } = "";
    }
}
