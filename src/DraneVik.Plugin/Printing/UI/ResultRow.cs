namespace DraneVik.Plugin.Features.Printing.UI
{
    /// <summary>Một dòng kết quả in nhiều bản vẽ cho DataGrid.</summary>
    public sealed record ResultRow(int Number, string Name, string State, string Note, string Path)
    {
        /// <summary>Chi tiết: đường dẫn, kèm ghi chú nếu có.</summary>
        public string Detail => Path + (Note.Length > 0 ? "\n" + Note : "");
    }
}
