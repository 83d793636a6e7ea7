/*
 * Immutable records: PlotOptions holds one print run's settings, and SheetJob describes one
 * prepared sheet with its frame, paper, optional millimetres per unit, optional crop and output
 * file base name.
 */
namespace DraneVik.Plugin.Features.Printing
{
    /// <summary>
    /// Tham số in cho một phiên in.
    /// </summary>
    public sealed record PlotOptions(
        string Device,
        string StyleSheet,
        bool Lineweights,
        bool Center,
        int Copies,
        bool ScaleLineweights = false,
        bool Transparency = false,
        bool UseLayoutPageSetup = false,
        bool PdfShxComments = false)
    {
        /// <summary>
        /// Copies every flag from the profile, while the caller supplies the device and copy count
        /// for each run.
        /// </summary>
        public static PlotOptions From(Logic.PrintProfile p, string device, int copies = 1)
            => new(device, p.StyleSheet, p.PlotLineweights, p.Center, copies,
                   p.ScaleLineweights, p.PlotTransparency, p.UseLayoutPageSetup, p.PdfShxComments);
    }

    /// <summary>
    /// Một tờ in đã chuẩn bị sẵn.
    /// </summary>
    public sealed record SheetJob(
        Logic.PlotFrame Frame,
        Logic.MediaInfo Media,
        double? MmPerUnit,
        Logic.CropBox? Crop,
        string FileBase);
}
