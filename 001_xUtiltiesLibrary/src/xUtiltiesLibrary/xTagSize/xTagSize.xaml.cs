/*
 * Code-behind for a WPF window that lists tag family types from the open Revit document and offers
 * a table of base text sizes. The Revit constructor initialises RevitUT, fills the tag list and
 * binds the window to proxyTagSize. On load the window sets its icon and builds the size table in
 * metric or imperial form. While loaded, the size label follows localization events. Create hides
 * the window and passes the family and type name from TagSizeOptions.TagFamily to
 * RevitUT.changeTagSize.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using utilsNameSpace;
using BelsaVia;
using ZaldeTia.UtilitiesLibrary.xTagSize;
using ZenbeRel;
using FenmeRia;

namespace xUtiltiesLibrary.xTagSize;

public partial class xTagSize
{
	/// <summary>
	/// Binding source: loadTags fills Tags and SelectedTag, and localize fills Sizes.
	/// </summary>
	private readonly ProxyTagSizeOptions proxyTagSize=new ProxyTagSizeOptions();
	public xTagSize()
	{
		this.InitializeComponent();
		base.Loaded+=delegate(object sender,RoutedEventArgs args)
		{
			// Removing the handler before adding it keeps a second Loaded event from attaching it
			// twice.
			res.localizationEvent-=RefreshTranslations;
			res.localizationEvent+=RefreshTranslations;
			RefreshTranslations("");
		};
		base.Unloaded+=delegate(object sender,RoutedEventArgs args)
		{
			res.localizationEvent-=RefreshTranslations;
		};
	}

	private void RefreshTranslations(string language)
	{
		// Dispatcher.Invoke runs the label update on the UI thread, whichever thread raises the
		// event.
		base.Dispatcher.Invoke(delegate
		{
			lblTextSize.Text=res.Str(convertMetricImperial.isMetric?"Tag Base Text Size (mm)" : "Tag Base Text Size (in)");
		});
	}

	public xTagSize(RevitInfo rt)
	{
		this.InitializeComponent();
		base.Loaded+=delegate(object sender,RoutedEventArgs args)
		{
			res.localizationEvent-=RefreshTranslations;
			res.localizationEvent+=RefreshTranslations;
			RefreshTranslations("");
		};
		base.Unloaded+=delegate(object sender,RoutedEventArgs args)
		{
			res.localizationEvent-=RefreshTranslations;
		};
		// This must come before loadTags, which reads the document from RevitUT.revitInfo.
		RevitUT.init(this,rt);
		loadTags();
		base.DataContext=proxyTagSize;
		FrameUtils.setVideoFrame(frameHelpVideo,config.title,1900L);
	}

	private void loadTags()
	{
		FilteredElementCollector filteredElementCollector=new FilteredElementCollector(RevitUT.revitInfo.doc);
		// Keeps element types whose category id matches one of four fixed values. Types with no
		// category are skipped.
		IEnumerable<FamilySymbol> collection=from x in filteredElementCollector.OfClass(typeof(FamilySymbol)).WhereElementIsElementType()
			where x.Category != null && (GetElementId.getElementId(x.Category.Id) == -2008047L || GetElementId.getElementId(x.Category.Id) == -2008100L || GetElementId.getElementId(x.Category.Id) == -2008056L || GetElementId.getElementId(x.Category.Id) == -2008060L)
			select (FamilySymbol)x;
		proxyTagSize.Tags=new ObservableCollection<FamilySymbol>(collection);
		// Keeps the earlier selection by Id if it is still in the new list. Otherwise it picks the
		// first tag, or null if the list is empty.
		if(proxyTagSize.SelectedTag!=null && proxyTagSize.Tags.Any((FamilySymbol x) => x.Id==proxyTagSize.SelectedTag.Id))
		{
			proxyTagSize.SelectedTag=proxyTagSize.Tags.First((FamilySymbol x) => x.Id==proxyTagSize.SelectedTag.Id);
		}
		else
		{
			proxyTagSize.SelectedTag=proxyTagSize.Tags.FirstOrDefault();
		}
	}

	public void localize()
	{
		if(convertMetricImperial.isMetric)
		{
			lblTextSize.Text=res.Str("Tag Base Text Size (mm)");
			// Both branches use the same keys and change only the labels, e.g. 0.0625 shows as
			// "1.6 mm" or "1/16\"".
			proxyTagSize.Sizes=new Dictionary<double,string>
			{
				{
					0.015625, "0.4 mm"
				},
				{
					0.03125, "0.8 mm"
				},
				{
					0.046875, "1.2 mm"
				},
				{
					0.0625, "1.6 mm"
				},
				{
					0.078125, "2.0 mm"
				},
				{
					0.09375, "2.4 mm"
				},
				{
					0.109375, "2.8 mm"
				},
				{
					0.125, "3.2 mm"
				},
				{
					0.15625, "4.0 mm"
				},
				{
					0.1875, "4.8 mm"
				}
			};
		}
		else
		{
			lblTextSize.Text=res.Str("Tag Base Text Size (in)");
			proxyTagSize.Sizes=new Dictionary<double,string>
			{
				{
					0.015625, "1/64\""
				},
				{
					0.03125, "1/32\""
				},
				{
					0.046875, "3/64\""
				},
				{
					0.0625, "1/16\""
				},
				{
					0.078125, "5/64\""
				},
				{
					0.09375, "3/32\""
				},
				{
					0.109375, "7/64\""
				},
				{
					0.125, "1/8\""
				},
				{
					0.15625, "5/32\""
				},
				{
					0.1875, "3/16\""
				}
			};
		}
	}

	private void Window_Loaded(object sender,RoutedEventArgs e)
	{
		base.Icon=res.imageSourceIcon("viking1");
		localize();
	}

	private void BtnCreate_Click(object sender,EventArgs e)
	{
		// The window is hidden, not closed, and loses Topmost before the size change runs.
		Hide();
		base.Topmost=false;
		RevitUT.changeTagSize(TagSizeOptions.TagFamily.FamilyName+" - "+TagSizeOptions.TagFamily.Name);
	}
}
