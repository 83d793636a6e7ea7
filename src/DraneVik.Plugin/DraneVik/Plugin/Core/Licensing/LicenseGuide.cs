/*
 * Supplies the user help topic on activation as static text. It is built from guide paragraphs,
 * headings, tips and steps, and some steps carry a command to launch with its button label.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Core.Licensing;

/// <summary>Hướng dẫn kích hoạt.</summary>
public static class LicenseGuide
{
    /// <summary>
    /// Yields one topic. The trial length and offline period stated in it are fixed text, not
    /// values read from the licence code.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics()
    {
        // Both commands attached to steps here, ZALDELIA_KICHHOAT and ZALDELIA_TRANGWEB, are in
        // LicenseGuard.Free, so the buttons work before activation. The closing tip about the
        // clock matches the ClockRollback status in Verify, which only triggers once the clock is
        // more than one day behind the signing time or the last use.
        yield return new GuideTopic("Chung", "Kích hoạt plugin",
            "Dùng thử 60 ngày, sau đó nhập mã kích hoạt; dùng được khi không có mạng tối đa 30 ngày.",
            new[]
            {
                G.P("Các lệnh ZALDELIA CAD chỉ chạy trên máy đã kích hoạt. Khi chưa kích hoạt, bấm nút hoặc gõ lệnh nào cũng hiện cửa sổ Kích hoạt; Hướng dẫn, Danh sách lệnh, Thông tin và Kiểm tra cập nhật vẫn dùng được."),
                G.H("Dùng thử 60 ngày"),
                G.P("Cài xong, lần đầu mở AutoCAD có mạng Internet là máy được dùng thử đầy đủ tính năng trong 60 ngày — không cần mã. Mở AutoCAD sẽ thấy dòng \"Đang dùng thử, còn N ngày\". Mỗi máy chỉ được dùng thử một lần (cài lại plugin không tính lại từ đầu)."),
                G.Tip("Hết 60 ngày dùng thử, các lệnh bị khóa — nhập mã kích hoạt như dưới đây để dùng tiếp."),
                G.H("Kích hoạt lần đầu"),
                G.Step("Xin mã kích hoạt dạng ZALDELIA-XXXX-XXXX-XXXX từ tác giả Trần Minh Khoa hoặc nơi cung cấp ZALDELIA CAD. Mỗi mã dùng được cho một số máy nhất định."),
                G.Step("Mở cửa sổ Kích hoạt (tab ZALDELIA CAD → Kích hoạt, hoặc gõ ZALDELIA_KICHHOAT), dán mã, bấm \"Kích hoạt\". Máy cần vào được Internet lần này.", "ZALDELIA_KICHHOAT", "Mở cửa sổ Kích hoạt"),
                G.Step("Thấy dòng \"✔ ZALDELIA CAD đã được kích hoạt\" là xong — các lệnh dùng được ngay, không cần mở lại AutoCAD."),
                G.H("Dùng khi không có mạng"),
                G.P("Sau khi kích hoạt, plugin dùng được không cần mạng tối đa 30 ngày. Mỗi lần mở AutoCAD có mạng, plugin tự kiểm tra lại ở nền (tối đa 1 lần/ngày) và gia hạn thêm 30 ngày — người dùng không phải làm gì."),
                G.Tip("Quá 30 ngày không có mạng: lệnh bị khóa lại, chỉ cần nối mạng rồi mở cửa sổ Kích hoạt — plugin tự kiểm tra lại, không phải nhập lại mã."),
                G.H("Đổi máy"),
                G.Step("Trên máy cũ: cửa sổ Kích hoạt → \"Hủy kích hoạt máy này\" để trả lại suất, rồi kích hoạt máy mới bằng cùng mã."),
                G.Tip("Máy cũ hỏng / không mở được: báo người phụ trách gỡ máy cũ khỏi mã trên trang quản trị."),
                G.Step("Mã đã gắn với email Google của anh / chị: đăng nhập cadplugin.example/tai-khoan để xem mã, hạn dùng và các máy đã kích hoạt.", "ZALDELIA_TRANGWEB", "Mở trang web ZALDELIA CAD"),
                G.Tip("Đồng hồ máy tính phải đúng ngày: chỉnh lùi ngày Windows sẽ làm plugin khóa lệnh."),
            });
    }
}
