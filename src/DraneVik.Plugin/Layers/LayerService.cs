/*
 * Classifies and counts the entities on each layer, creates and styles standard layers, and
 * renames or merges layers onto a target list. ForEachEntity is the one entity walk: Analyze uses
 * it to fill per-layer tallies, and Apply uses it to move entities onto merge targets. Ensure is
 * the single way a layer gets created, and both CreateStandard and Apply call it. It and the
 * entity walk need a transaction from the caller. Apply validates every target name before locking
 * the document, then renames, then merges, and finally purges the emptied source layers in one
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Features.Layers
{
	/// <summary>
	/// Layer analysis and standards service: counts what each layer holds, creates and styles
	/// standard layers, and renames/merges layers onto the standard list.
	/// </summary>
	public static class LayerService
	{
		public static List<LayerInfo> Analyze(Database db, IReadOnlyList<LayerSpec> specs)
		{
			// Nine counts per layer id, indexed by the switch below: 0 points, 1 elevation texts,
			// 2 other texts, 3 3D polylines, 4 2D linework, 5 hatches, 6 block references, 7
			// dimensions, and 8 the total.
			var counts = new Dictionary<ObjectId, int[]>();
			var result = new List<LayerInfo>();
			using (var tr = db.TransactionManager.StartTransaction())
			{
				ForEachEntity(db, tr, e =>
				{
					// A layer's first entity stores a zeroed array; because arrays are references,
					// incrementing c updates the stored tally.
					if (!counts.TryGetValue(e.LayerId, out var c)) counts[e.LayerId] = c = new int[9];
					// The total counts every visited entity, attributes included, whether or not a
					// category below matches.
					c[8]++;
					switch (e)
					{
						case DBPoint _: c[0]++; break;
						// Case order matters: any entity PointCollector accepts as a measure point
						// counts as a point here and never reaches the text or linework cases.
						case Entity _ when PointCollector.IsMeasurePoint(e): c[0]++; break;
						// AttributeReference derives from DBText, so attributes passed in by
						// ForEachEntity are classified as elevation or plain text too.
						case DBText t:
							if (ElevationText.TryParse(t.TextString, out _)) c[1]++;
							else c[2]++;
							break;
						// MText.Text is the contents without formatting codes, so elevation
						// parsing sees plain characters.
						case MText m:
							if (ElevationText.TryParse(m.Text, out _)) c[1]++;
							else c[2]++;
							break;
						case Polyline3d _: c[3]++; break;
						case Polyline _:
						case Polyline2d _:
						case Line _:
						case Arc _:
						case Circle _: c[4]++; break;
						case Hatch _: c[5]++; break;
						case Dimension _: c[7]++; break;
						case BlockReference _: c[6]++; break;
						default: break;  // other entities count only toward the total
					}
				});
				LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
				foreach (ObjectId id in lt)
				{
					LayerTableRecord ltr = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
					if (ltr.IsDependent) continue;  // xref-dependent layers are not editable here
					// Layers that hold no entities are still listed, with all-zero content.
					int[] c = counts.TryGetValue(id, out int[] v) ? v : new int[9];
					result.Add(new LayerInfo(
						ltr.Name,
						new LayerContent(c[0], c[1], c[2], c[3], c[4], c[5], c[6], c[7], c[8]),
						ltr.Color.IsByAci ? ltr.Color.ColorIndex : (short)7,
						LayerStandard.IsStandard(specs, ltr.Name),
						IsOff: ltr.IsOff || ltr.IsFrozen,
						IsLocked: ltr.IsLocked));
				}
				tr.Commit();
			}
			// Non-standard layers first, then by content.
			return result.OrderBy(l => l.IsStandard).ThenByDescending(l => l.Content.Total).ThenBy(l => l.Name).ToList();
		}

		/// <summary>Runs the action on every entity (and block attribute) of all non-xref block records.</summary>
		private static void ForEachEntity(Database db, Transaction tr, Action<Entity> action)
		{
			BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
			foreach (ObjectId btrId in bt)
			{
				BlockTableRecord btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
				// Xref and xref-dependent definitions are skipped, so their entities are neither
				// counted nor moved. Each block definition is walked once, however many references
				// it has.
				if (btr.IsFromExternalReference || btr.IsDependent) continue;
				foreach (ObjectId id in btr)
				{
					// Erased objects are skipped. The final true opens entities on locked layers
					// too, which Apply needs when it upgrades them for write.
					if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
					action(e);
					// Attribute references live on the reference, not in the block record, so they
					// are visited separately.
					if (e is BlockReference br)
					{
						foreach (ObjectId arId in br.AttributeCollection)
						{
							if (tr.GetObject(arId, OpenMode.ForRead, false, true) is AttributeReference ar) action(ar);
						}
					}
				}
			}
		}

		/// <summary>
		/// Creates every standard layer that doesn't already exist (per-project layers only if a period is given, e.g. "11.25").
		/// Returns the number created (existing layers untouched unless <paramref name="resetExisting"/> is true).
		/// </summary>
		public static int CreateStandard(Document doc, IReadOnlyList<LayerSpec> specs, string? period = null, bool resetExisting = false)
		{
			Database db = doc.Database;
			int created = 0;
			using (doc.LockDocument())
			{
				using Transaction tr = db.TransactionManager.StartTransaction();
				LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
				foreach (LayerSpec spec in specs)
				{
					// Per-project specs need a period: spec "X" with period "11.25" becomes layer
					// "X-11.25".
					if (spec.Periodic && string.IsNullOrEmpty(period)) continue;
					string name = spec.Periodic ? $"{spec.Name}-{period}" : spec.Name;
					// Existence is checked before Ensure so that only new layers are counted. With
					// resetExisting set, existing layers are restyled but not counted.
					bool existed = lt.Has(name);
					if (existed && !resetExisting) continue;
					Ensure(db, tr, name, specs, applyStyle: true);
					if (!existed) created++;
				}
				tr.Commit();
			}
			return created;
		}

		/// <summary>
		/// Creates a layer if it doesn't already exist (no error if it does) and returns its ObjectId.
		/// A new layer that belongs to the standard list is styled (color, linetype, lineweight);
		/// otherwise the fallback color/weight is used. An existing layer is restyled only when
		/// <paramref name="applyStyle"/> is true.
		/// </summary>
		public static ObjectId Ensure(Database db, Transaction tr, string name, IReadOnlyList<LayerSpec> specs,
			bool applyStyle = false, short fallbackColor = 7, LineWeight fallbackWeight = LineWeight.ByLineWeightDefault)
		{
			var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
			// The spec is matched on the full name. Without a match, a new layer keeps the
			// fallback color and weight, and an existing one is left as is.
			LayerSpec? spec = LayerStandard.Find(specs, name, out _);
			if (lt.Has(name))
			{
				ObjectId existing = lt[name];
				if (applyStyle && spec != null) Style(db, tr, (LayerTableRecord)tr.GetObject(existing, OpenMode.ForWrite), spec);
				return existing;
			}
			// The table stays open for read unless a layer has to be added.
			if (!lt.IsWriteEnabled) lt.UpgradeOpen();
			var ltr = new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, fallbackColor), LineWeight = fallbackWeight };
			ObjectId id = lt.Add(ltr);
			// The new record belongs to the caller's transaction, so it is committed or discarded
			// with it.
			tr.AddNewlyCreatedDBObject(ltr, true);
			if (spec != null) Style(db, tr, ltr, spec);
			return id;
		}

		/// <summary><see cref="Ensure"/> with the catalog's specs; existing layers are not restyled.</summary>
		public static ObjectId EnsureStandard(Database db, Transaction tr, string name, short fallbackColor = 7, LineWeight fallbackWeight = LineWeight.ByLineWeightDefault)
		{
			return Ensure(db, tr, name, LayerCatalog.LoadSpecs(), applyStyle: false, fallbackColor, fallbackWeight);
		}

		private static void Style(Database db, Transaction tr, LayerTableRecord rec, LayerSpec s)
		{
			rec.Color = Color.FromColorIndex(ColorMethod.ByAci, s.Color);
			rec.LinetypeObjectId = Linetype(db, tr, s.Linetype);
			rec.LineWeight = ToLineWeight(s.Lineweight);
			rec.IsPlottable = s.Plot;
			if (rec.Description != s.Description) rec.Description = s.Description;
		}

		/// <summary>
		/// Returns the drawing's linetype if present. Otherwise it tries the metric LIN file, then
		/// the imperial one. If neither yields the name, it falls back to Continuous.
		/// </summary>
		internal static ObjectId Linetype(Database db, Transaction tr, string name)
		{
			LinetypeTable lt = (LinetypeTable)tr.GetObject(db.LinetypeTableId, OpenMode.ForRead);
			if (lt.Has(name)) return lt[name];
			// Linetype not in this drawing yet: load it from an installed LIN file.
			foreach (string lin in new[] { "acadiso.lin", "acad.lin" })
			{
				try
				{
					db.LoadLineTypeFile(name, lin);
					// Checked again so that the next file is tried when this one did not define
					// the name.
					if (lt.Has(name)) return lt[name];
				}
				catch (Exception ex)
				{
					// A failed load is only logged; the loop goes on to the next file.
					Log.Info($"Không nạp được kiểu nét {name} từ {lin}: {ex.Message}");
				}
			}
			return db.ContinuousLinetype;
		}

		/// <summary>Nearest non-negative LineWeight enum value for e.g. 0.35 mm; negative input gives the default lineweight.</summary>
		private static LineWeight ToLineWeight(double mm)
		{
			if (mm < 0) return LineWeight.ByLineWeightDefault;
			// For example, 0.33 mm gives target 33. LineWeight035 (distance 2) beats LineWeight030
			// (distance 3). The filter drops ByLayer, ByBlock and Default because they are
			// negative.
			int target = (int)Math.Round(mm * 100);
			return Polyfills.Polyfill.GetValues<LineWeight>()
				.Where(w => (int)w >= 0)
				.OrderBy(w => Math.Abs((int)w - target))
				.First();
		}

		/// <summary>
		/// Renames / merges layers to match the standard list. Merges move entities onto the
		/// target layer (created styled if missing), then the emptied layers are purged and erased.
		/// Renamed layers are restyled (color/linetype/lineweight/plot) when <paramref name="applyStyle"/> is true.
		/// The current layer follows a merged one.
		/// </summary>
		public static ApplyResult Apply(Document doc, IReadOnlyDictionary<string, string> mapping, IReadOnlyList<LayerSpec> specs, bool applyStyle)
		{
			Database db = doc.Database;
			// Empty targets skip the format check. All checks run before the document is locked,
			// so a bad name leaves the drawing unchanged.
			var bad = mapping.Values.Where(v => v.Length > 0 && !LayerStandard.IsWellFormed(v)).ToList();
			if (bad.Count > 0) throw new UserException("Tên layer đích không đúng chuẩn: " + string.Join(", ", bad.Take(5)));

			int renamed = 0, merged = 0, movedEntities = 0, deleted = 0;
			var kept = new List<string>();
			using (doc.LockDocument())
			{
				using Transaction tr = db.TransactionManager.StartTransaction();
				LayerTable lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
				var names = new List<string>();
				foreach (ObjectId id in lt)
				{
					var rec = (LayerTableRecord)tr.GetObject(id, OpenMode.ForRead);
					if (!rec.IsDependent) names.Add(rec.Name);
				}
				// Only entries whose source layer exists in the drawing (compared
				// case-insensitively) and is not a system layer reach the plan.
				var plan = LayerMergePlan.Build(
					mapping.Where(kv => names.Contains(kv.Key, StringComparer.OrdinalIgnoreCase) && !LayerStandard.IsSystem(kv.Key))
						   .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase),
					names);

				// All renames happen before any merge, so merge steps look layers up by their
				// post-rename names.
				foreach (var step in plan.Where(s => s.Kind == MergeKind.Rename))
				{
					var rec = (LayerTableRecord)tr.GetObject(lt[step.From], OpenMode.ForWrite);
					rec.Name = step.To;
					if (LayerStandard.Find(specs, step.To, out _) is { } spec && applyStyle) Style(db, tr, rec, spec);
					renamed++;
				}

				var move = new Dictionary<ObjectId, ObjectId>();
				foreach (var step in plan.Where(s => s.Kind == MergeKind.Merge))
				{
					// Several sources may share a target. The first Ensure creates it, and later
					// calls find and return the same id.
					move[lt[step.From]] = Ensure(db, tr, step.To, specs, applyStyle);
					merged++;
				}
				if (move.Count > 0)
				{
					// A single entity walk moves entities from all merge sources at once.
					ForEachEntity(db, tr, e =>
					{
						if (!move.TryGetValue(e.LayerId, out ObjectId target)) return;
						e.UpgradeOpen();
						e.LayerId = target;
						movedEntities++;
					});
					// The current layer cannot be purged, so it is switched to the merge target
					// first.
					if (move.TryGetValue(db.Clayer, out ObjectId cur)) db.Clayer = cur;
					var toPurge = new ObjectIdCollection();
					foreach (ObjectId id in move.Keys) toPurge.Add(id);
					// Purge leaves in the collection only the ids that nothing references any
					// more. Layers still referenced elsewhere are therefore kept instead of
					// erased.
					db.Purge(toPurge);
					foreach (ObjectId id in move.Keys)
					{
						var rec = (LayerTableRecord)tr.GetObject(id, OpenMode.ForWrite);
						if (toPurge.Contains(id)) { rec.Erase(); deleted++; }
						else kept.Add(rec.Name);  // layer still referenced — keep it
					}
				}
				tr.Commit();
			}
			Log.Info($"Chuẩn hóa layer: đổi tên {renamed}, gom {merged}, chuyển {movedEntities} đối tượng, xóa {deleted}, giữ {kept.Count}");
			return new ApplyResult(renamed, merged, movedEntities, deleted, kept);
		}
	}
}
