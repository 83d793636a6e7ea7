/*
 * Supplies the help topic for the perspective export as one GuideTopic under the category label D,
 * with a title, a one-line summary and an ordered array of paragraphs, steps, tips and a warning
 * written in Vietnamese. The steps follow the workflow: build or reuse a terrain surface, open the
 * export dialog, then go through its tabs for layer roles, tree groups, buildings, roads and
 * water, camera and sun, preview, and terrain options. Steps tied to a command pass the command
 * name as cmd and the button label as btn: ZALDELIA_LT_TAO, ZALDELIA_LT_XUAT3D and
 * ZALDELIA_LT_LAYER3D. The tips describe behaviour that Scene3DState and Scene3DPresets carry out:
 * settings remembered in the drawing and presets saved to a shared folder.
 */
using System.Collections.Generic;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Scene3D;

/// <summary>Chủ đề trợ giúp của tính năng xuất phối cảnh 3D (ZALDELIA Lộ thiên).</summary>
public static class Scene3DGuide
{
    /// <summary>
    /// Category label passed as the first argument to the GuideTopic constructor, so every topic
    /// added to this array stays under the same category spelling.
    /// </summary>
    const string D = "Lộ thiên";

    /// <summary>
    /// The body is an expression, so each call builds a new array and no caller shares or changes
    /// another caller's sequence. The text names the command-line form -ZALDELIA_LT_XUAT3D, the
    /// preview layer ZALDELIA-XUAT3D-XEMTRUOC, the ZALDELIA3D_* layer prefix and the preset folder
    /// under %AppData%. These are plain strings with no link to the code that uses those names, so
    /// renaming any of them elsewhere leaves this wording stale unless it is edited here too.
    /// </summary>
    public static IEnumerable<GuideTopic> Topics() => new[]
    {
        new GuideTopic(D, "Xuất phối cảnh 3D cho Blender",
            "Bản đồ địa hình / tổng mặt bằng có cos → mô hình 3D dựng sẵn để Blender render ảnh phối cảnh.",
            new[]
            {
                G.P("Máy đọc bản vẽ và dựng sẵn mọi thứ: địa hình từ bề mặt ZALDELIA (chia vùng đường, nước, nhà, đá / taluy), đồng mức, cây đặt sẵn đúng chỗ, tên công trình đổi sang Unicode. " +
                    "Kết quả là thư mục <tên>.zaldelia3d gồm scene.glb (Blender mở được ngay: File → Import → glTF 2.0) và scene.json (cây, nhãn, thống kê cho addon Blender)."),
                G.Step("Có bề mặt địa hình của khu vực (ZALDELIA Bản đồ → Bản đồ → mục Bề mặt & đồng mức → Tạo bề mặt). Chưa có thì lúc xuất máy tạo nhanh theo layer điểm cos nhiều nhất.", cmd: "ZALDELIA_LT_TAO", btn: "Tạo bề mặt"),
                G.Step("Bấm \"Xuất phối cảnh 3D\" (cùng mục, panel Hiển thị). Thẻ Chung: chọn vùng xuất — polyline kín hoặc khung cửa sổ (bản vẽ có đối tượng lạc ở xa thì bắt buộc chọn vùng), chọn bề mặt, thư mục lưu và tên.", cmd: "ZALDELIA_LT_XUAT3D", btn: "Xuất phối cảnh 3D"),
                G.Step("Thẻ Layer → vai trò: máy đã gợi ý vai trò từng layer theo tên và loại đối tượng (đồng mức, đường, mép đường, nhà, cây, suối, rãnh, hàng rào, cột điện…). " +
                    "Sửa ở cột VAI TRÒ những layer gợi ý sai; layer không cần thì để \"Bỏ qua\". Tick \"Chỉ hiện layer có vai trò\" để soát nhanh."),
                G.Step("Thẻ Cây & vật thể: mỗi tên block cây gán một nhóm (cây to, cây vừa, cây bụi, hoa, tre trúc, cau dừa, thông, cột điện, cột đèn) — Blender thay mỗi nhóm bằng một mô hình cây. " +
                    "Sửa tán / chiều cao mặc định từng nhóm; vùng cây (hatch / polyline kín layer cây) được rải cây sẵn theo mật độ."),
                G.Step("Thẻ Nhà: máy tự khép vùng nhà từ nét hở / LINE, lấy tên công trình trong nhà, đùn khối theo số tầng ghi trong nhà (\"2T\", \"3 tầng\") hoặc quy tắc theo tên " +
                    "(Trạm bơm 4 m, Xưởng 8 m, Văn phòng 2 tầng… sửa / thêm được; cao 0 = chỉ nền như sân, bồn hoa). Mái bằng có tường chắn mái; bật mái dốc cho nhà hẹp nếu muốn."),
                G.Step("Thẻ Đường, nước, tường: mặt đường dựng từ vùng kín, từ ô hẹp dài giữa 2 mép đường (máy tự khép đầu đường) và từ tim đường; " +
                    "hồ → mặt nước phẳng ở cos bờ thấp nhất; suối, rãnh → dải theo bề rộng; hàng rào, tường chắn → khối mỏng bám địa hình; dây điện võng giữa các cột."),
                G.Step("Thẻ Camera & mặt trời: 4 góc chim bay + nhìn từ trên tự động; \"Thêm điểm nhìn…\" bấm chỗ đứng rồi chỗ nhìn tới (mắt 1,6 m = người đứng, cao hơn = flycam). " +
                    "Giờ mặt trời mặc định 9:00 hôm xuất — CAD tính sẵn hướng nắng theo toạ độ VN-2000."),
                G.Step("Bấm \"Xem trước\": máy vẽ tạm các vùng nhận ra (nhà xanh lam, nét đậm = tự khép; đường vàng; nước xanh lơ; rãnh xám; vùng xuất đỏ) lên layer " +
                    "ZALDELIA-XUAT3D-XEMTRUOC (không in) để soát. Sai vai trò thì sửa ở thẻ Layer → vai trò; bấm lại nút để mở hộp thoại. Xuất / Xem trước lần sau tự xóa hình tạm."),
                G.Step("Thẻ Địa hình & xuất: ngưỡng dốc ra đá / taluy, dung sai chia cung, xuất đồng mức, nhãn. Bấm Xuất → dòng lệnh báo số tam giác, nhà, cây, nhãn, số đối tượng bỏ (trùng, ngoài vùng, lỗi)."),
                G.Tip("Thiết lập được nhớ trong bản vẽ; \"Lưu thành mẫu\" để dùng lại ánh xạ layer / nhóm cây cho bản vẽ khác cùng quy cách (thư mục %AppData%\\DraneVik\\xuat3d-mau)."),
                G.Tip("Chưa chọn vùng riêng thì máy xuất toàn bề mặt (theo ranh giới bề mặt, không có thì khung bao bề mặt). Bản dòng lệnh -ZALDELIA_LT_XUAT3D không mở hộp thoại: hỏi Vùng / Bề mặt / Mẫu / Thư mục / Tên, Enter hết = xuất theo thiết lập đã lưu (dùng trong script)."),
                G.Step("Chuẩn bị bản vẽ cho 3D: Layer vẽ cho 3D → chọn loại (Duong, Nuoc = ao hồ, Moongnuoc = mép nước moong, Suoi, Nha, Cay, Diadanh, Vung = vùng bãi thải / than / sân…) → máy tạo layer ZALDELIA3D_* làm layer hiện hành, vẽ bằng PLINE / LINE thường (ao hồ, moong, nhà, vùng vẽ KÍN). Chọn sẵn nét có sẵn rồi bấm nút → nét chuyển sang layer đó.", cmd: "ZALDELIA_LT_LAYER3D", btn: "Layer vẽ cho 3D"),
                G.Tip("Bản vẽ chia layer lẫn lộn: thẻ Địa hình & xuất → tick \"Nét tham chiếu\" → nét của layer \"Bỏ qua\" (trừ khung, lưới, kích thước) sang ZALDELIA 3D, bên Blender chọn nét → gán Đường / Suối / Vùng bằng chuột. " +
                    "Nét vẽ tay từ ZALDELIA 3D chèn về CAD (layer ZALDELIA3D_DUONG, ZALDELIA3D_NUOC, ZALDELIA3D_VUNG_dat_thai…) lần xuất sau tự đủ vai trò; vùng ZALDELIA3D_VUNG_<vật liệu> in vật liệu đó vào địa hình."),
                G.Tip("Bản vẽ bị copy chồng (cùng đường ở 2 cao độ) máy tự khử trùng, giữ bản có cao độ khớp địa hình. Điểm cos ghi tách IH / DH đọc đúng phần thập phân (từ 2.14.9)."),
                G.Warn("Toạ độ trong tệp là toạ độ cục bộ = toạ độ thật − gốc (ghi trong scene.json → origin, làm tròn 100 m) để Blender giữ độ chính xác."),
            }),
    };
}
