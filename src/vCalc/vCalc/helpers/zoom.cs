using RevitCmdNameSpace;

namespace vCalc.helpers
{
	/// <summary>
	/// Zooms the host view to a model element and tells subscribers which element was targeted.
	/// </summary>
	public static class Zoom
	{
		// Define events declaration
		public delegate void zoomToElementDelegate(long elementId);
		public static event zoomToElementDelegate elementZoomEvent;
		/// <summary>
		/// Zoom on the element with the corresponding eId
		/// </summary>
		/// <param name="eId">eId of the element</param>
		public static void to(long eId)
		{
			// An id of zero means no element, so neither the zoom nor the event fires.
			if (eId == 0L)
				return;
			HACommands.showMe(eId, 2);
			elementZoomEvent?.Invoke(eId);
		}
	}
}
