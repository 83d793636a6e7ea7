/*
 * Groups the pipes the user has selected, or picks when the current selection holds no pipe, into
 * grid rows of pipes that share name, diameter, length and orientation. The constructor fills the
 * dictionary through getSelectedPipe and binds its values sorted by key. Clicking the first column
 * zooms to a row's first pipe. Create passes to setSelectedPipe, which replaces the Revit
 * selection with the pipes of every row whose Choosen flag is set, then closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RevitNameSpaceUT;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using BelsaVia;
using FenmeRia;
using utilsNameSpace;

namespace xUtiltiesLibrary.Forms
{
    /// <summary>
    /// One grid row per group of matching pipes; ids are held as long numbers, and Count is read
    /// from Elements, so it grows as getSelectedPipe adds matches.
    /// </summary>
    internal class SelectedPipes
    {
        /// <summary>
        /// A row starts with its first pipe id and unchecked.
        /// </summary>
        public SelectedPipes(string name, string length, string diameter, string orientation, long element)
        {
            Name = name;
            Length = length;
            Diameter = diameter;
            Orientation = orientation;
            Elements = new List<long>();
            Elements.Add(element);
            Choosen = false;
        }
        public long Count { get { return Elements.Count; } }
        public bool Choosen { get; set; }
        public string Name { get; set; }
        public string Length { get; set; }
        public string Diameter { get; set; }
        public string Orientation { get; set; }
        public List<long> Elements { get; set; }
        public string Locate { get { return config.showMePng;  } }
    }
    public partial class bulkEditPipe 
    {
        private RevitCmdNameSpace.RevitInfo rt;
        /// <summary>
        /// Keyed by name, diameter, length and orientation joined with newlines, so each distinct
        /// combination gets exactly one row.
        /// </summary>
        private Dictionary<string, SelectedPipes> selectedPipe = new Dictionary<string, SelectedPipes>();

        public bulkEditPipe(RevitCmdNameSpace.RevitInfo rt)
        {
            this.rt = rt;
            RevitUT.init(this, rt);

            InitializeComponent();
            localize();
            selectedPipe = new Dictionary<string, SelectedPipes>();
            getSelectedPipe();
            // Keys are compared as text, so rows sort by name first, then by the displayed
            // diameter string; "100 mm" sorts before "25 mm" because '1' precedes '2'.
            Dictionary<string, SelectedPipes> sorted = selectedPipe.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value);
            dgvPipe.ItemsSource = sorted.Values;
            // Column 0 is the locate column handled in DgvPipe_MouseUp.
            dgvPipe.Columns[0].IsReadOnly = true;
            FrameUtils.setVideoFrame(frameHelpVideo, config.title, 1300);
            eventsOn();

        }
        #region // localized definitions and routines
        public void localize()
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
        }
        #endregion

        #region // load and setup
        public void eventsOn()
        {
            btnCreate.Click += BtnCreate_Click;
            btnCancel.Click += new System.EventHandler(BtnCancel_Click);
            dgvPipe.MouseUp += new MouseButtonEventHandler(DgvPipe_MouseUp);
        }

        #endregion
        #region // events
        private void BtnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }
        private void BtnCreate_Click(object sender, EventArgs e)
        {
            setSelectedPipe();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Icon = ZenbeRel.res.imageSourceIcon("viking1");
        }
        private void DgvPipe_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Clicks that land outside a cell, such as on a header or empty space, leave no valid
            // current cell and are ignored.
            if (!dgvPipe.CurrentCell.IsValid) return;
            if (dgvPipe.CurrentCell.Column == null) return;
            // DisplayIndex is the column's on-screen position, so the locate action follows
            // whichever column is shown first.
            if (dgvPipe.CurrentCell.Column.DisplayIndex == 0)
                BtnLoc_MouseUp(sender, e);
        }
        #endregion
        #region // routines
        private void BtnLoc_MouseUp(object sender, MouseButtonEventArgs e)
        {

            try
            {
                // Shows the first pipe of the clicked row; if there is no current item, the cast
                // or index throws and the click does nothing.
                RevitUT.showMe(((SelectedPipes)((DataGrid)sender).CurrentItem).Elements[0], 2);
            }
            catch { }

        }
        private void getSelectedPipe()
        {
            try
            {
                IList<Reference> selectedPipes = new List<Reference>();
                // Only pipes in the existing selection are kept; other element kinds are dropped.
                if (rt.uidoc.Selection.GetElementIds().Count > 0)
                {
                    foreach (ElementId id in rt.uidoc.Selection.GetElementIds())
                    {
                        Element e = rt.doc.GetElement(id);
                        if (e is Autodesk.Revit.DB.Plumbing.Pipe)
                            selectedPipes.Add(new Reference(e));
                    }
                }
                // With no pipes selected, the user picks through a pipe filter; cancelling the
                // pick throws, the catch below logs it, and the grid stays empty.
                if (selectedPipes.Count == 0)
                    selectedPipes = rt.uidoc.Selection.PickObjects(Autodesk.Revit.UI.Selection.ObjectType.Element, new RevitUtilsNameSpace.PickUtils.PipePickFilter(), ZenbeRel.res.Str("Select pipes to modify"));

                foreach (Reference r in selectedPipes)
                {
                    Element e = rt.doc.GetElement(r);
                    Autodesk.Revit.DB.Plumbing.Pipe pipe = (Autodesk.Revit.DB.Plumbing.Pipe)e;
                    string len = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.CURVE_ELEM_LENGTH).AsValueString();
                    string dia = e.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).AsValueString();
                    string name = pipe.Name;
                    // Casts assume the pipe lies on a straight line; Direction is a unit vector.
                    Autodesk.Revit.DB.XYZ direction = ((Autodesk.Revit.DB.Line)((Autodesk.Revit.DB.LocationCurve)e.Location).Curve).Direction;
                    string pipeOrientation = "Horzontal";
                    // Components within .001 of zero count as zero. A zero Z keeps the horizontal
                    // default, a nonzero Z with zero X and Y gives Vertical, and a nonzero Z plus
                    // any X or Y gives Sloped; for example (0.995, 0, 0.0998) is Sloped.
                    if (Math.Abs(direction.Z) > .001) { if (Math.Abs(direction.X) < .001 && Math.Abs(direction.Y) < .001) { pipeOrientation = "Vertical"; } }
                    if (Math.Abs(direction.Z) > .001) { if (Math.Abs(direction.X) > .001 || Math.Abs(direction.Y) > .001) { pipeOrientation = "Sloped"; } }

                    // Length and diameter are compared as formatted display text, so pipes that
                    // differ by less than the display precision share a row.
                    string key = name + "\n" + dia + "\n" + len + "\n" + pipeOrientation;
                    if (selectedPipe.ContainsKey(key))
                    {
                        selectedPipe[key].Elements.Add(GetElementId.getElementId(e.Id));
                    }
                    else
                        selectedPipe.Add(key, new SelectedPipes(name, len, dia, pipeOrientation, GetElementId.getElementId(e.Id)));
                }
            }
            catch (Exception e)
            { log.warn(log.eApp.revitPlugin, "getSelectedPipe() " + e.Message); }
        }
        /// <summary>
        /// Collects the ids of checked rows and makes them the Revit selection; with nothing
        /// checked, the selection is cleared. The window closes only if this succeeds.
        /// </summary>
        private void setSelectedPipe()
        {
            try
            {
                ICollection<ElementId> ids = new List<ElementId>();
                foreach (SelectedPipes spipe in selectedPipe.Values)
                {
                    if (spipe.Choosen)
                    {
                        foreach (long id in spipe.Elements)
                        {
                            // Long ids are turned back into ElementIds through the document in
                            // RevitUT.revitInfo, not through rt.
                            Element e = RevitUT.revitInfo.doc.GetElement(GetElementId.createElementId(id));
                            ids.Add(e.Id);
                        }
                    }
                }
                rt.uidoc.Selection.SetElementIds(ids);
                Close();
            }
            catch (Exception e)
            { log.warn(log.eApp.revitPlugin, "setSelectedPipe() " + e.Message); }
        }
        #endregion

    }
}
