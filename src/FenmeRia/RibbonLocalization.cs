/*
 * Keeps ribbon panels' text in the current language. The constructor walks every panel title and
 * every item's text, tooltip and long description, including pulldown and radio-group children.
 * For each non-empty string it stores an action that translates that original string through
 * res.Str and writes the result back. It runs all actions once, then reruns them on each
 * res.localizationEvent, on the thread that built the object.
 */
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using ZenbeRel;

namespace FenmeRia
{
	/// <summary>
	/// Refreshes the Zenvizo ribbon's localized text when the shared language changes.
	/// </summary>
	public sealed class RibbonLocalization : IDisposable
	{
		/// <summary>
		/// Taken from the constructing thread, so the object must be created on the ribbon's UI
		/// thread for later refreshes to land there.
		/// </summary>
		private readonly Dispatcher dispatcher;
		private readonly List<Action> refreshActions = new List<Action>();
		private bool disposed;

		public RibbonLocalization(IEnumerable<RibbonPanel> panels)
		{
			dispatcher = Dispatcher.CurrentDispatcher;
			foreach (RibbonPanel panel in panels)
			{
			   // The untranslated string is captured once as the lookup key, so each refresh
			   // translates from the original and never from text already translated.
			   Capture(panel.Title, text => panel.Title = text);
			   foreach (RibbonItem item in panel.GetItems())
			   {
				  CaptureItem(item);
			   }
			}

			Refresh();
			res.localizationEvent += OnLanguageChanged;
		}

		private void Capture(string? source, Action<string> setText)
		{
			// Null or empty text gets no action and is left untouched on every refresh.
			if (!string.IsNullOrEmpty(source))
			{
			   refreshActions.Add(() => setText(res.Str(source)));
			}
		}

		private void CaptureItem(RibbonItem item)
		{
			Capture(item.ItemText, text => item.ItemText = text);
			Capture(item.ToolTip, text => item.ToolTip = text);
			Capture(item.LongDescription, text => item.LongDescription = text);

			if (item is PulldownButton pulldown)
			{
			   // Pulldown children are enumerated as PushButton and radio-group children as
			   // ToggleButton, each recursed into like top-level items.
			   foreach (PushButton child in pulldown.GetItems())
			   {
				  CaptureItem(child);
			   }
			}
			else if (item is RadioButtonGroup radio)
			{
			   foreach (ToggleButton child in radio.GetItems())
			   {
				  CaptureItem(child);
			   }
			}
		}

		private void OnLanguageChanged(string? language)
		{
			if (dispatcher.CheckAccess())
			{
			   Refresh();
			}
			else
			{
			   // When the event fires on another thread, the refresh is queued on the UI
			   // dispatcher without waiting for it.
			   dispatcher.BeginInvoke(Refresh);
			}
		}

		private void Refresh()
		{
			// A refresh queued before Dispose may still run afterwards; this flag makes it do
			// nothing.
			if (disposed)
			{
			   return;
			}

			foreach (Action refresh in refreshActions)
			{
			   refresh();
			}
		}

		public void Dispose()
		{
			// The flag is set before unsubscribing so an in-flight or queued refresh stops as
			// well.
			disposed = true;
			res.localizationEvent -= OnLanguageChanged;
			refreshActions.Clear();
		}
	}
}
