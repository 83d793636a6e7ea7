/*
 * The global switch of the "Chỉ dẫn · Căn cứ kỹ thuật" side panel: while On, a dialog that attaches
 * a ReferenceWindow opens it beside itself. The switch is a per-user setting ("chidan", on by
 * default); every change is announced through OnChanged and on the command line.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.UI;

public static class ReferenceGuide
{
    public sealed class Settings
    {
        public bool On { get; set; } = true;
    }

    private const string StoreName = "chidan";

    public static event Action<bool>? OnChanged;

    public static bool On
    {
        get => SettingsStore.Load<Settings>(StoreName).On;
        set
        {
            if (On == value) return;
            SettingsStore.Update<Settings>(StoreName, s => s.On = value);
            OnChanged?.Invoke(value);
        }
    }

    /// <summary>Bật ↔ tắt chỉ dẫn và báo trên dòng lệnh.</summary>
    public static void Toggle()
    {
        On = !On;
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(On
            ? "\n[ZALDELIA] Chỉ dẫn · Căn cứ kỹ thuật: ĐANG BẬT — hộp thoại Bản đồ / Khối lượng mở kèm bảng chỉ dẫn (F1 ẩn / hiện tạm).\n"
            : "\n[ZALDELIA] Chỉ dẫn · Căn cứ kỹ thuật: ĐANG TẮT — F1 trong hộp thoại vẫn xem tạm được; gõ ZALDELIA_CHIDAN để bật lại.\n");
    }
}
