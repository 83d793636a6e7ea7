using System;

namespace DraneVik.Plugin.Features.Survey.Logic
{
    public static partial class FieldBookReader
    {
        /// <summary>
        /// The old text books (DAIXIEN, DAIBANG, DAIDOCMIA, BADAY, THUYBINH_DH). Their column layout is
        /// not part of this source, so they are refused with the way round: read them through the
        /// declared-column reader.
        /// </summary>
        public static FieldBook OldText(string text) =>
            throw new FormatException("Sổ chữ kiểu cũ (DAIXIEN / DAIBANG / DAIDOCMIA / BADAY / THUYBINH_DH) chưa đọc được trong bản này — dùng \"tự khai cột\" (TXT/CSV) để đọc sổ.");
    }
}
