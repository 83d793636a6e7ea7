/*
 * Reads elevation labels from block references whose value is split across a whole-part and a
 * fraction-part attribute, and shifts those labels vertically. Pairs loads the configured tag
 * pairs from the "cos-tag" settings once and caches them. TryPair gathers the attributes and
 * resolves the elevation, using the block's Z as the fallback. TryShift first resolves the
 * elevation, then writes the new value into both attributes, and moves the block only when the
 * value came from Z. Callers supply an open transaction, and TryShift opens the attributes for
 * write inside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// CosTag-BlockRef tach 2 attribute (phan nguyen + phan thap phan). Cao lay tu noi dung
/// attribute, neu khong co thi lay Z cua block; khi dich thi ghi nguoc vao 2 attribute.
/// Cap attribute cau hinh qua settings "cos-tag".
/// </summary>
internal static class BlockCos {
  /// <summary>
  /// Stays null until Pairs is first read; after that, changes to the saved settings are not picked
  /// up.
  /// </summary>
  private static IReadOnlyList<CosTagPair>? _pairs;
  internal static IReadOnlyList<CosTagPair> Pairs =>
    _pairs ??= SettingsStore.Load<CosTagSettings>("cos-tag").Effective();

  /// Doc moi attribute (tag, noi dung) cua 1 block reference.
  internal static List<(string Tag, string Value)> Attributes(BlockReference br, Transaction tr) {
    List<(string Tag, string Value)> list = [];
    // Erased entries and objects that are not attribute references are skipped, so the list
    // follows the collection's order with those entries left out.
    foreach (ObjectId id in br.AttributeCollection) {
      if (id.IsErased) continue;
      if (tr.GetObject(id, OpenMode.ForRead) is not AttributeReference a) continue;
      list.Add((a.Tag, a.TextString));
    }
    return list;
  }

  /// CosTag (value-mode): cao lay tu noi dung attribute neu co, neu khong thi lay Z cua block.
  internal static bool TryPair(BlockReference br, Transaction tr, out CosAttrValue value) {
    value = default;
    // A block with fewer than two attributes cannot hold a pair, so it is rejected before any
    // attribute is opened.
    if (br.AttributeCollection.Count < 2) return false;
    return CosAttributePair.TryResolve(Attributes(br, tr), br.Position.Z, out value, Pairs);
  }

  /// Dich CosTag-BlockRef theo dz: ghi lai cao moi vao 2 attribute; block chi bi dich
  /// khi cao khong lay tu noi dung attribute.
  internal static bool TryShift(BlockReference br, Transaction tr, double dz) {
    if (!TryPair(br, tr, out CosAttrValue val)) return false;
    List<(string Tag, string Value)> atts = Attributes(br, tr);
    // The suffix found here is used only for its length, which sets how many fraction digits the
    // new value is written with.
    if (!CosAttributePair.TryFind(atts, Pairs, out _, out string suf)) return false;
    // Picks the first configured pair whose two tags both appear on the block, comparing trimmed
    // tags without regard to case.
    CosTagPair pair = Pairs.First(p =>
      atts.Any(a => string.Equals(a.Tag.Trim(), p.Whole, StringComparison.OrdinalIgnoreCase)) &&
      atts.Any(a => string.Equals(a.Tag.Trim(), p.Fraction, StringComparison.OrdinalIgnoreCase)));
    // New elevation is the old one plus dz; for example, a value of 125.4 with dz = -2 gives
    // 123.4.
    var (wholeText, fracDigits) = CosAttributePair.Format(
      (val.FromText ? val.TextValue! : val.Z) + dz, suf.Length);
    foreach (ObjectId id in br.AttributeCollection) {
      if (id.IsErased) continue;
      if (tr.GetObject(id, OpenMode.ForWrite) is not AttributeReference a) continue;
      if (string.Equals(a.Tag.Trim(), pair.Whole, StringComparison.OrdinalIgnoreCase))
        a.TextString = wholeText;
      else if (string.Equals(a.Tag.Trim(), pair.Fraction, StringComparison.OrdinalIgnoreCase))
        a.TextString = fracDigits;
    }
    // When the elevation came from Z, the block is moved by dz as well, so its Z matches the
    // rewritten labels.
    if (!val.FromText) {
      // The block may be open only for read, so it is upgraded before it is transformed.
      if (!br.IsWriteEnabled) br.UpgradeOpen();
      br.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, dz)));
    }
    return true;
  }
}
