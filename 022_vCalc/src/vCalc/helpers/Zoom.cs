/*
 * Zooms to an element by id by calling HACommands.showMe with argument 2 and then raising
 * elementZoomEvent; an id of 0 does nothing.
 */
using RevitCmdNameSpace;
using vCalcData;

namespace vCalc.helpers
{
#nullable enable
   public static class Zoom
   {
      public delegate void zoomToElementDelegate(long elementId);
      public static event zoomToElementDelegate? elementZoomEvent;
      public static void to(long eId)
      {
         if (eId == 0) return;
         HACommands.showMe(eId, 2);
         elementZoomEvent?.Invoke(eId);
      }
   }
}
