/*
 * Groups Revit pipes into grid rows by name, diameter, length and orientation, and on Create
 * replaces the Revit selection with every pipe in the ticked rows. The pipes come from the current
 * selection, keeping only Pipe elements, or from an interactive pick when the selection holds no
 * pipes. Clicking a cell in the first column shows the first pipe of that row in Revit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI.Selection;
using ControlLib;
using RevitCmdNameSpace;
using RevitNameSpaceUT;
using RevitUtilsNameSpace;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelsaVia;
using ZenbeRel;
using FenmeRia;

namespace xUtiltiesLibrary.Forms
{
 public partial class bulkEditPipe : Window
 {
  private RevitInfo rt;
  /// <summary>
  /// The key joins name, diameter, length and orientation with newlines, and each value collects
  /// the element ids of the pipes that match.
  /// </summary>
  private Dictionary<string, SelectedPipes> selectedPipe = new Dictionary<string, SelectedPipes>();

  public bulkEditPipe(RevitInfo rt)
  {
   this.rt = rt;
   RevitUT.init(this, rt);
   InitializeComponent();
   localize();

   selectedPipe = new Dictionary<string, SelectedPipes>();
   getSelectedPipe();

   // Sort the dictionary using LINQ
   var sortedPipes = selectedPipe.OrderBy(x => x.Key)
                            .ToDictionary(x => x.Key, x => x.Value);

   // Now, assign the sorted dictionary to the DataGrid's ItemsSource
   dgvPipe.ItemsSource = sortedPipes.Values;

   // Column 0 is the locate column: a click there calls showMe instead of editing the cell.
   dgvPipe.Columns[0].IsReadOnly = true;
   FrameUtils.setVideoFrame(frameHelpVideo, utilsNameSpace.config.title, 1300);
   eventsOn();
  }

  public void localize()
  {
   this.Icon = res.imageSourceIcon("viking1");
  }

  public void eventsOn()
  {
   btnCreate.Click += BtnCreate_Click;
   btnCancel.Click += BtnCancel_Click;
   dgvPipe.MouseUp += DgvPipe_MouseUp;
  }
  private void BtnCancel_Click(object sender, EventArgs e)
  { Close(); }

  private void BtnCreate_Click(object sender, EventArgs e)
  { setSelectedPipe(); }

  private void Window_Loaded(object sender, RoutedEventArgs e)
  { Icon = res.imageSourceIcon("viking1"); }

  private void DgvPipe_MouseUp(object sender, MouseButtonEventArgs e)
  {
   if (!dgvPipe.CurrentCell.IsValid)
    return;

   if (dgvPipe.CurrentCell.Column == null)
    return;

   if (dgvPipe.CurrentCell.Column.DisplayIndex == 0)
    BtnLoc_MouseUp(sender, e);
  }

  private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
  {
   try
   {
    SelectedPipes sp = (SelectedPipes)((DataGrid)sender).CurrentItem;
    List<long> ids = sp.Elements;
    // Shows only the first pipe of the group. Any exception here is swallowed.
    RevitUT.showMe(ids[0], 2);
   }
   catch
   { }
  }

  private void getSelectedPipe()
  {
   try
   {
    IList<Reference> selRefElements = new List<Reference>();
    if (rt.uidoc.Selection.GetElementIds().Count > 0)
    {
     foreach (ElementId id in rt.uidoc.Selection.GetElementIds())
     {
      Element ele = rt.doc.GetElement(id);
      if (ele is Pipe)
       selRefElements.Add(new Reference(ele));
     }
    }
    // Prompts only when the existing selection held no pipes; cancelling the prompt throws, and
    // the catch below leaves the grid empty.
    if (selRefElements.Count == 0)
    {
     selRefElements = rt.uidoc.Selection.PickObjects(ObjectType.Element,
      new PickUtils.PipePickFilter(), res.Str("Select pipes to modify"));
    }
    foreach (Reference r in selRefElements)
    {
     Element ele = rt.doc.GetElement(r);
     Pipe pipe = ele as Pipe;
     string length = ele.get_Parameter(BuiltInParameter.CURVE_ELEM_LENGTH).AsValueString();
     string diameter = ele.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsValueString();
     double d = pipe.Diameter;
     string name = pipe.Name;
     // Takes the unit direction of the pipe's location line, so the pipe's curve is taken to be a
     // Line.
     XYZ direction = ((Line)((LocationCurve)ele.Location).Curve).Direction;
     string orientation = "Horzontal";
     // A tolerance of 0.001 applies to each direction component. Only Z gives Vertical, Z together
     // with X or Y gives Sloped, and anything else stays Horzontal; for example, (0.6, 0, 0.8) is
     // Sloped.
     if (Math.Abs(direction.Z) > 0.001 && Math.Abs(direction.X) < 0.001 && Math.Abs(direction.Y) < 0.001)
      orientation = "Vertical";

     if (Math.Abs(direction.Z) > 0.001)
     {
      if (Math.Abs(direction.X) > 0.001 || Math.Abs(direction.Y) > 0.001)
       orientation = "Sloped";
     }
     // Length and diameter are display strings, so pipes that differ below the display precision
     // fall into the same row.
     string key = name + "\n" + diameter + "\n" + length + "\n" + orientation;
     if (selectedPipe.ContainsKey(key))
      selectedPipe[key].Elements.Add(ele.Id.getElementId());
     else
      selectedPipe.Add(key, new SelectedPipes(name, length, diameter, orientation, ele.Id.getElementId()));

    }

   }
   catch (Exception ex)
   {
    log.warn(log.eApp.x, "getSelectedPipe() " + ex.Message);
   }
  }
  private void setSelectedPipe()
  {
   try
   {
    ICollection<ElementId> sel = new List<ElementId>();
    // Only rows with Choosen set add their ids; if none is ticked, the Revit selection is set to
    // empty.
    foreach (SelectedPipes sp in selectedPipe.Values)
    {
     if (sp.Choosen)
     {
      foreach (long l in sp.Elements)
      {
       Element ele = RevitUT.revitInfo.doc.GetElement(l.createElementId());
       sel.Add(ele.Id);
      }
     }
    }
    // The window closes only when the selection succeeds; after an exception it stays open.
    rt.uidoc.Selection.SetElementIds(sel);
    this.Close();
   }

   catch (Exception ex)
   {
    log.warn(log.eApp.x, "setSelectedPipe() " + ex.Message);
   }
  }

 }

 internal class SelectedPipes
 {
  public SelectedPipes(string name, string length, string diameter, string orientation, long element)
  {
   this.Name = name;
   this.Length = length;
   this.Diameter = diameter;
   this.Orientation = orientation;
   this.Elements = new List<long>();
   this.Elements.Add(element);
   this.Choosen = false;
  }
  /// <summary>
  /// Derived from Elements, so it grows as more matching pipes join the group.
  /// </summary>
  public long Count
  {
   get { return Elements.Count; }
  }
  public bool Choosen
  {
   get;
   set;
  }

  public string Name
  {
   get;
   set;
  }

  public string Length
  {
   get;
   set;
  }

  public string Diameter
  {
   get;
   set;
  }
  public string Orientation
  {
   get;
   set;
  }
  public List<long> Elements
  {
   get;
   set;
  }
  /// <summary>
  /// Returns the same configured image path for every row.
  /// </summary>
  public string Locate { get { return utilsNameSpace.config.showMePng; } }

 }
}
