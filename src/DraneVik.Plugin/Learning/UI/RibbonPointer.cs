/*
 * Points the learner at the ribbon button of a command: finds where the button sits (tab, work
 * area, section, panel, split button, the panel's expanded part), opens that place on the ribbon
 * and marks the button's caption with an arrow until the mark is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Windows;
using DraneVik.Plugin.UI;

namespace DraneVik.Plugin.Features.Learning.UI;

public static class RibbonPointer
{
    private const string Mark = "➤ ";
    /// <summary>Buttons marked by Show, with their own caption.</summary>
    private static readonly List<(RibbonButton Button, string Text)> Marked = new();

    /// <summary>Chỗ đầu tiên trên Ribbon có nút mang lệnh này; null khi không có.</summary>
    public static RibbonLocation? Find(string command) => Locate(command)?.At;

    /// <summary>"Tab › Lĩnh vực › Mục › Panel › Nút" — phần trùng nhau không lặp.</summary>
    public static string PathText(RibbonLocation at)
    {
        var parts = new List<string> { at.TabTitle, at.DomainTitle, at.SectionTitle, at.PanelTitle };
        if (at.InMore) parts.Add("▾ mở rộng");
        if (at.ParentText != null) parts.Add(at.ParentText + " ▾");
        parts.Add(at.ButtonText);
        var path = new List<string>();
        foreach (string p in parts.Select(p => (p ?? "").Replace('\n', ' ').Trim()))
            if (p.Length > 0 && (path.Count == 0 || !string.Equals(path[path.Count - 1], p, StringComparison.OrdinalIgnoreCase))) path.Add(p);
        return string.Join(" › ", path);
    }

    /// <summary>Mở đúng tab/lĩnh vực/mục của nút và đánh dấu nút; false khi không có nút hoặc tab bị ẩn.</summary>
    public static bool Show(string command)
    {
        Clear();
        var found = Locate(command);
        if (found == null) return false;
        var (at, button) = found.Value;
        RibbonTabDef def = RibbonBuilder.TabDefs.First(t => t.Key == at.TabKey);
        if (!RibbonBuilder.TabVisible(def.Key)) return false;
        RibbonDomain domain = def.Domains.First(d => d.Key == at.DomainKey);
        if (at.SectionIndex >= 0) domain.CurrentSection = at.SectionIndex;
        RibbonBuilder.ShowDomain(domain.Key);
        Marked.Add((button, button.Text));
        button.Text = Mark + button.Text;
        return true;
    }

    /// <summary>Bỏ mọi dấu đã đánh.</summary>
    public static void Clear()
    {
        foreach (var (button, text) in Marked) button.Text = text;
        Marked.Clear();
    }

    private static (RibbonLocation At, RibbonButton Button)? Locate(string command)
    {
        if (string.IsNullOrEmpty(command)) return null;
        foreach (RibbonTabDef def in RibbonBuilder.TabDefs)
            foreach (RibbonDomain domain in def.Domains)
            {
                var places = domain.Sections.Count == 0
                    ? domain.Panels.Select(p => (Index: -1, Title: "", Panel: p))
                    : domain.Sections.SelectMany((s, i) => s.Panels.Select(p => (Index: i, s.Title, Panel: p)));
                foreach (var (index, sectionTitle, panel) in places)
                {
                    if (panel.Source == null) continue;
                    bool more = false;
                    foreach (RibbonItem item in panel.Source.Items)
                    {
                        if (item is RibbonPanelBreak) { more = true; continue; }
                        foreach (var (button, parent) in Buttons(item, null))
                            if (string.Equals(button.CommandParameter as string, command, StringComparison.OrdinalIgnoreCase))
                                return (new RibbonLocation(def.Key, def.Title, domain.Key, domain.Title, index, sectionTitle,
                                    panel.Source.Title, StripMark(button.Text), parent, more), button);
                    }
                }
            }
        return null;
    }

    private static IEnumerable<(RibbonButton Button, string? Parent)> Buttons(RibbonItem item, string? parent)
    {
        switch (item)
        {
            case RibbonRowPanel row:
                foreach (RibbonItem child in row.Items)
                    foreach (var b in Buttons(child, parent)) yield return b;
                break;
            case RibbonSplitButton split:
                foreach (RibbonItem child in split.Items)
                    foreach (var b in Buttons(child, split.Text)) yield return b;
                break;
            case RibbonButton button:
                yield return (button, parent);
                break;
        }
    }

    private static string StripMark(string? text) =>
        text != null && text.StartsWith(Mark, StringComparison.Ordinal) ? text.Substring(Mark.Length) : text ?? "";
}
