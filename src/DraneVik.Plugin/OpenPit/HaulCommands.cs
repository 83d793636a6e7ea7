/*
 * Runs a command that repeatedly shows a haul dialog, leaving it for editor picks of the pit
 * boundary or dump points and reopening it after each pick. It stops when the user chooses Draw or
 * any other exit. Before the loop it needs at least two stored surfaces, and it restores the last
 * saved haul request and the material list from the last volume request. Any pick clears the
 * preview report, because the request it was computed from has changed. When Draw is chosen with a
 * report in hand, it labels the blocks and can insert a summary table.
 */
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;

namespace DraneVik.Plugin.Features.OpenPit;

public class HaulCommands
{
	/// <summary>
	/// Collects the names of layers whose records are not dependent, which leaves out layers from
	/// external references, and returns them sorted.
	/// </summary>
	private static System.Collections.Generic.List<string> LayerNames(Database db)
	{
		System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
		using Transaction transaction = db.TransactionManager.StartTransaction();
		foreach (ObjectId item in (LayerTable)transaction.GetObject(db.LayerTableId, OpenMode.ForRead))
		{
			LayerTableRecord layerTableRecord = (LayerTableRecord)transaction.GetObject(item, OpenMode.ForRead);
			if (!layerTableRecord.IsDependent)
			{
				names.Add(layerTableRecord.Name);
			}
		}
		transaction.Commit();
		return names.OrderBy((string n) => n).ToList();
	}

	[CommandMethod("ZALDELIA_LT_CUNGDO")]
	public void Haul()
	{
		CommandGuard.Run("ZALDELIA_LT_CUNGDO", delegate(Document doc, Editor ed)
		{
			System.Collections.Generic.List<SurfaceDefinition> surfaces = SurfaceStore.List(doc.Database);
			// A before surface and an after surface are both needed, so one surface is not enough.
			if (surfaces.Count < 2)
			{
				throw new UserException("Cần ít nhất 2 bề mặt (hiện trạng và kế hoạch) để biết khối lượng cần chở.");
			}
			HaulRequest haulRequest = HaulService.LoadLast(doc.Database);
			// Passes the saved before and after names to DefaultPair and takes its result for
			// both, so the dialog opens with a usable pair.
			var (before, after) = VolumeService.DefaultPair(doc.Database, haulRequest.Before, haulRequest.After);
			haulRequest.Before = before;
			haulRequest.After = after;
			System.Collections.Generic.List<string> surfaceNames = surfaces.Select((SurfaceDefinition d) => d.Name).ToList();
			System.Collections.Generic.List<string> layers = LayerNames(doc.Database);
			VolumeRequest volumeRequest = VolumeService.LoadLast(doc.Database);
			System.Collections.Generic.List<RockMaterial> materials = volumeRequest.Materials;
			HaulReport haulReport = null;
			while (true)
			{
				// The dialog gets a compute callback so it can run a preview against this
				// document. It returns the chosen action and, when it has one, a new report.
				var (action, report) = HaulDialog.Show(haulRequest, haulReport, surfaceNames, layers, materials, (HaulRequest r) => HaulService.Compute(doc, r));
				// Keeps the earlier report when the dialog returns none.
				haulReport = report ?? haulReport;
				if (action == HaulDialogAction.PickBoundary)
				{
					PromptEntityResult entity = ed.GetEntity(ClosedCurve.Options("\nChọn polyline kín giới hạn vùng khai thác: "));
					if (entity.Status == PromptStatus.OK)
					{
						// A null outline means the curve cannot be used, so the previous boundary
						// handle is left as it was.
						if (ClosedCurve.Xy(doc.Database, entity.ObjectId) == null)
						{
							ed.WriteMessage("\n[ZALDELIA] Đường vừa chọn không phải polyline KÍN — không dùng được. Chọn lại đường kín (PEDIT → Close nếu cần).\n");
						}
						else
						{
							haulRequest.BoundaryHandle = entity.ObjectId.Handle.ToString();
						}
					}
					// Clears the report after every pick attempt, even a cancelled one, so Draw
					// never uses a preview built from old settings.
					haulReport = null;
					continue;
				}
				if (action == HaulDialogAction.Draw)
				{
					break;
				}
				// Any action other than the three handled here ends the command without drawing.
				if (action != HaulDialogAction.PickDump)
				{
					return;
				}
				PromptPointResult point = ed.GetPoint("\nChọn vị trí điểm đổ (cửa bãi thải, kho, tuyển...): ");
				if (point.Status == PromptStatus.OK)
				{
					// The default name counts from the existing dumps: with 2 dumps already added,
					// it offers number 3.
					PromptResult promptResult = ed.GetString(new PromptStringOptions($"\nTên điểm đổ <Điểm đổ {haulRequest.Dumps.Count + 1}>: ")
					{
						AllowSpaces = true
					});
					// Cancel drops the picked point. An empty or blank answer falls back to the
					// numbered default name.
					if (promptResult.Status == PromptStatus.Cancel)
					{
						haulReport = null;
						continue;
					}
					string name = (promptResult.Status == PromptStatus.OK && promptResult.StringResult.Trim().Length > 0) ? promptResult.StringResult.Trim() : $"Điểm đổ {haulRequest.Dumps.Count + 1}";
					// Converts the picked point from the user coordinate system to world
					// coordinates. Only X and Y are stored.
					Point3d point3d = point.Value.TransformBy(ed.CurrentUserCoordinateSystem);
					haulRequest.Dumps.Add(new DumpPoint
					{
						Name = name,
						X = point3d.X,
						Y = point3d.Y
					});
				}
				haulReport = null;
			}
			// Choosing Draw with no report, for example right after a pick, ends without drawing
			// anything.
			if (haulReport != null)
			{
				// The label height comes from the block size of the request the report was
				// computed from.
				double h = HaulService.LabelHeight(haulReport.Request.BlockSize);
				int labelled = HaulService.Draw(doc, haulReport, h);
				PromptPointResult promptPointResult = ed.GetPoint(new PromptPointOptions("\nChọn điểm đặt bảng cung độ (Enter = không chèn bảng): ")
				{
					AllowNone = true
				});
				// Pressing Enter returns None, which skips the table.
				if (promptPointResult.Status == PromptStatus.OK)
				{
					VolumeService.InsertTable(doc, promptPointResult.Value.TransformBy(ed.CurrentUserCoordinateSystem), ("CUNG ĐỘ VẬN CHUYỂN (" + haulReport.Request.Before + " → " + haulReport.Request.After + ")").ToUpperInvariant(), HaulService.SummaryHeader, HaulService.SummaryRows(haulReport), volumeRequest.TableTextHeight, "KL-BANG", null, null, null, false);
				}
				ed.WriteMessage($"\n[ZALDELIA] Đã ghi cung độ quy đổi của {labelled} khối lên bình đồ (layer {HaulService.ResultLayer}).\n");
			}
		});
	}
}
