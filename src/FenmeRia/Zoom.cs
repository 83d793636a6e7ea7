/*
 * Zooms the active view to an element, optionally together with a list of others, selects it and
 * draws its lines red through a view override, and later undoes the zoom and the override.
 * highlightElement is used in pairs. Called with no ZoomInfo, it returns one holding the view's
 * previous zoom corners and the element's original override. Called again with that ZoomInfo, it
 * restores both and returns null. Each call that passes the id check also stores its documents in
 * the public static uidoc and doc fields.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;

namespace FenmeRia
{
   public static class Zoom
   {
      /// <summary>
      /// Overwritten by each highlightElement call with a non-zero id, so it holds the last
      /// documents passed in.
      /// </summary>
      public static UIDocument uidoc = null;
      public static Document doc = null;

      public class ZoomInfo
      {
         /// <summary>
         /// Corners as returned by GetZoomCorners; restoreCurrentView uses the first two as the
         /// rectangle to zoom back to.
         /// </summary>
         public System.Collections.Generic.IList<XYZ> cords;
         /// <summary>
         /// The element's override in the active view, read before the red override is applied and
         /// written back on the restoring call.
         /// </summary>
         public OverrideGraphicSettings overrideGraphicSettingsOrig;
      }


      /// <summary>
      /// Finds the open UIView whose ViewId matches the document's active view; returns null when
      /// none matches.
      /// </summary>
      private static UIView getActiveUIView(Document doc, UIDocument uidoc)
      {
         foreach (UIView view in uidoc.GetOpenUIViews())
         {
            if (view.ViewId.Equals(doc.ActiveView.Id))
            {
               return view;
            }
         }

         return null;
      }

      public static void saveCurrentView(Document doc, UIDocument uidoc, ZoomInfo zi)
      {
         UIView theview = getActiveUIView(doc, uidoc);

         // With no matching view the ZoomInfo is left as it was.
         if (theview == null)
         {
            return;
         }

         //...here we will get the corners
         if (zi.cords != null)
         {
            if (zi.cords.Count > 0)
            {
               zi.cords.Clear();
            }
         }

         // The list is replaced, not refilled, so any earlier corners are discarded.
         zi.cords = theview.GetZoomCorners();

         return;
      }

      public static void restoreCurrentView(Document doc, UIDocument uidoc, ZoomInfo zi)
      {
         UIView theview = getActiveUIView(doc, uidoc);

         if (theview != null && zi.cords != null)
         {
            // Zooms to the rectangle between the first two saved corners.
            theview.ZoomAndCenterRectangle(zi.cords[0], zi.cords[1]);
         }

         if (zi.cords != null)
         {
            zi.cords.Clear();
         }
         // The corners are dropped after use, so calling restore again with the same ZoomInfo
         // skips the zoom.
         zi.cords = null;

         return;
      }

      public static ZoomInfo highlightElement(Document Doc, UIDocument uiDoc, long id, ZoomInfo zoomInfo = null, Boolean highlight = true, bool select = true, object lastId = null)
      {
         // An id of 0 returns null before the static fields are touched.
         if (id == 0)
         {
            return null;
         }

         //set the data
         uidoc = uiDoc; //we can not remove this line since some functions doens't take denitly UIDocument as parameter              
         doc = Doc;

         //crate the element
         ElementId elementId = GetElementId.createElementId(id);
         List<ElementId> idList = new List<ElementId>() { elementId };
         Element e = doc.GetElement(elementId);

         // When no element has this id, null is returned, but the static fields have already been
         // updated.
         if (e == null)
         {
            return null;
         }

         UIView theview = getActiveUIView(doc, uiDoc);

         // A null zoomInfo means highlight; a non-null one means undo the earlier highlight.
         if (zoomInfo == null) //restore on and then off
         {
            try
            {
               ZoomInfo myZoomInfo = new ZoomInfo();

               //SAVE THE CURRENT ZOOM
               saveCurrentView(doc, uiDoc, myZoomInfo);

               if (select)
               {
                  //SELECT THE CURRENT ELEMENT
                  uidoc.Selection.SetElementIds(idList);
               }

               //GET THE ELEMENT'S BOUNDING BOX IN THE ACTIVE VIEW
               BoundingBoxXYZ boundingList = e.get_BoundingBox(doc.ActiveView);

               //SUPPORT TO HIGHLIGHT MULTIPLE PIPES LIKE THE PIPE LINE PREVIEW, FREEZE AND THAW ZONES
               if (lastId != null)
               {
                  // lastId is used only when it is a List<long>; any other type is ignored. Each
                  // listed element's box in the active view widens the union axis by axis.
                  // Example: element min (0,0,0) max (2,2,2) plus min (-1,1,0) max (3,1,5) gives
                  // min (-1,0,0) max (3,2,5).
                  if (lastId is List<long> list_ids)
                  {
                     foreach (var id_each in list_ids)
                     {
                        var each_elementId = GetElementId.createElementId(id_each);
                        var each_ele = Doc.GetElement(each_elementId);

                        if (each_ele != null)
                        {
                           var each_boundingBox = each_ele.get_BoundingBox(Doc.ActiveView);

                           if (each_boundingBox != null)
                           {
                              boundingList.Min = new XYZ(
                                 Math.Min(boundingList.Min.X, each_boundingBox.Min.X),
                                 Math.Min(boundingList.Min.Y, each_boundingBox.Min.Y),
                                 Math.Min(boundingList.Min.Z, each_boundingBox.Min.Z)
                                 );

                              boundingList.Max = new XYZ(
                                 Math.Max(boundingList.Max.X, each_boundingBox.Max.X),
                                 Math.Max(boundingList.Max.Y, each_boundingBox.Max.Y),
                                 Math.Max(boundingList.Max.Z, each_boundingBox.Max.Z)
                                 );
                           }
                        }
                     }
                  }
               }

               //GIVE SOME SPACE BECAUSE WE ARE COMPARING Z VALUES ON THE PIPES, AND THEY MAY NOT DIVIDE (OR) SELECT THEM CORRECTLY
               boundingList.Min = boundingList.Min.Add(new XYZ(-3, -3, -3));
               // Pads the box by 3 internal units on every side, e.g. X from 0..2 becomes -3..5.
               boundingList.Max = boundingList.Max.Add(new XYZ(3, 3, 3));

               //ZOOM TO THE ELEMENT
               theview.ZoomAndCenterRectangle(boundingList.Min, boundingList.Max);

               //TO RESTORE THE ORIGINAL OVERRIDES EVENTUALLY
               myZoomInfo.overrideGraphicSettingsOrig = doc.ActiveView.GetElementOverrides(elementId);

               //SET IF IT'S JUST RESTORING THE OLD SETTINGS
               if (!highlight)
               {
                  // With highlight false the element is still zoomed to and selected, and the
                  // returned info carries its current override, so the restoring call writes back
                  // the same settings.
                  return myZoomInfo;
               }

               //EDIT THE NEW SETTINGS
               OverrideGraphicSettings oi = new OverrideGraphicSettings();
               // Only cut and projection line colours are overridden; every other graphic setting
               // stays at its default.
               var red = new Color(255, 0, 0);
               oi.SetCutLineColor(red);
               oi.SetProjectionLineColor(red);

               // Changing a view override modifies the document, so it runs in its own
               // transaction.
               using (Transaction t = new Transaction(doc, "Set Element Override"))
               {
                  t.Start();
                  doc.ActiveView.SetElementOverrides(elementId, oi);
                  t.Commit();
               }

               return myZoomInfo;
            }
            catch
            {
               // Any exception in the highlight branch ends in null, even if the zoom or selection
               // had already changed.
               return null;
            }
         }
         else //restore off
         {
            // The restoring branch neither selects nor zooms to the element; it returns to the
            // saved zoom, then puts back the saved override.
            restoreCurrentView(doc, uiDoc, zoomInfo);

            using (Transaction t = new Transaction(doc, "Reset Element Override"))
            {
               t.Start();
               doc.ActiveView.SetElementOverrides(elementId, zoomInfo.overrideGraphicSettingsOrig);
               t.Commit();
            }

            // Returning null lets the caller treat the next call as a fresh highlight.
            return null;
         }
      }

   }
}
