/*
 * Keeps two kinds of pick state for pipes and nodes drawn in a HelixToolkit viewport.
 * BulkModelSelection toggles pipes into a dictionary that pairs each pipe with a bounding-box
 * visual in the main view. Each change rereads the selected pipes' rows into a comma-joined id
 * string and sets the editable length, size, schedule and direction to the most frequent value in
 * the selection. The bulk methods pass those values with the ids or pipes to
 * vCalcData.table.bulkPipes. SelectedModelObject holds one picked pipe or node, moves a single box
 * to its bounds and refreshes labels through the DrawManager.
 */
using HelixToolkit.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media.Media3D;

namespace vCalc.Managers
{
    /// <summary>
    /// The property setters raise no change events themselves; setCommonValues and the selection
    /// methods call RaisePropertyChanged after they change a value.
    /// </summary>
    public class BulkModelSelection : INotifyPropertyChanged
    {
        public DrawManager dm;
        public event PropertyChangedEventHandler PropertyChanged;
        public RectangleSelectionCommand RectangleSelectionCommand { get; private set; }
        public PointSelectionCommand PointSelectionCommand { get; private set; }
        private void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Each entry's box is also a child of dm.mainView, so adding or removing an entry must add
        /// or remove that child as well.
        /// </summary>
        public Dictionary<DrawPipe, BoundingBoxVisual3D> selection = new Dictionary<DrawPipe, BoundingBoxVisual3D>();

        private double pipe_length_w = 10; 
        private long size_id = 6;
        /// <summary>
        /// The default depends on the isEMEA project flag, which is read when the object is built,
        /// so the project table must already be loaded.
        /// </summary>
        private string schedule_gid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";

        /// <summary>
        /// The Direction setter checks values against the keys of vCalcData.Pipes.dDirection, not
        /// against this list.
        /// </summary>
        public List<string> dDirection = new List<string> { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };
        private string direction = "+X";

        /// <summary>
        /// Holds ids such as "3,7,12" and is passed to the length, delete and direction updates.
        /// </summary>
        string selected_pipes = "";

        public double PipeLengthW
        {
            get { return pipe_length_w; }
            set { this.pipe_length_w = value; }
        }
        public long SizeId
        {
            get { return size_id; }
            set { this.size_id = value; }
        }
        public string ScheduleGID
        {
            get { return schedule_gid; }
            // Rebinds the form's size choices for the new schedule, so dm and its form must be set
            // before this setter runs.
            set { this.schedule_gid = value; dm.form.bindBulkSelectedPipeSizes();}
        }
        public string Direction
        {
            get { return direction; }
            // An unknown key is ignored and the old direction stays.
            set { if (!vCalcData.Pipes.dDirection.ContainsKey(value)) return; this.direction = value; }
        }

        public string SelectedPipes
        {
            get { return selected_pipes; }
            set { this.selected_pipes = value; }
        }
        /// <summary>
        /// Reads and sets the hit mode of the rectangle command only; the point command is not
        /// touched.
        /// </summary>
        public SelectionHitMode SelectionMode
        {
            get
            {
                return RectangleSelectionCommand.SelectionHitMode;
            }

            set
            {
                this.RectangleSelectionCommand.SelectionHitMode = value;
            }
        }

        /// <summary>
        /// Gets the select modes.
        /// </summary>
        public IEnumerable<SelectionHitMode> SelectionModes
        {
            get
            {
                return Enum.GetValues(typeof(SelectionHitMode)).Cast<SelectionHitMode>();
            }
        }
        /// <summary>
        /// Both commands use the parent's viewport and send hits to the same two form handlers, so
        /// mainView and form must exist before construction.
        /// </summary>
        public BulkModelSelection(DrawManager parent)
        {
            dm = parent;
            RectangleSelectionCommand = new RectangleSelectionCommand(parent.mainView.Viewport,
                parent.form.HandleSelectionModelsEvent,
                parent.form.HandleSelectionVisualsEvent);
            PointSelectionCommand = new PointSelectionCommand(parent.mainView.Viewport,
                parent.form.HandleSelectionModelsEvent,
                parent.form.HandleSelectionVisualsEvent);
        }

        /// <summary>
        /// Toggles the pipe: a second call with the same pipe removes it and its box.
        /// </summary>
        public void selectPipe(DrawPipe pipe)
        {
            if(selection.ContainsKey(pipe))
            {
                dm.mainView.Children.Remove(selection[pipe]);
                selection.Remove(pipe);
            }
            else
            {
                // The bounds are computed once with the identity transform, so the box stays where
                // it was if the pipe is later moved.
                selection[pipe] = new BoundingBoxVisual3D { BoundingBox = Visual3DHelper.FindBounds(pipe, Transform3D.Identity) };
                dm.mainView.Children.Add(selection[pipe]);
            }
            setCommonValues();
            RaisePropertyChanged("SelectedPipes");
        }

        /// <summary>
        /// Recomputes the shared values and the id string without changing which pipes are
        /// selected.
        /// </summary>
        public void doneUpdating()
        {
            setCommonValues();
            RaisePropertyChanged("SelectedPipes");

        }

        // & functions
        public void setBulkLength()
        {
            if (selection.Count > 0)
            {
                vCalcData.table.bulkPipes.updatePipeLength(selected_pipes, pipe_length_w);
                // Only the length update marks the hydraulic calculation as out of date in this
                // class.
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
            }
        }
        public void deleteBulk()
        {
            if (selection.Count > 0)
            {
                vCalcData.table.bulkPipes.deleteBulkPipes(selected_pipes);
            }
        }
        public void setBulkSchedule()
        {
            if (selection.Count > 0)
            {
                // Schedule and diameter take the selected DrawPipe objects, while length, delete
                // and direction take the id string.
                vCalcData.table.bulkPipes.setBulkSchedule(schedule_gid, selection.Keys.ToList());

            }
        }
        public void setBulkDiameter()
        {
            if (selection.Count > 0)
            {
                vCalcData.table.bulkPipes.setBulkDiameter(size_id, selection.Keys.ToList());

            }
        }
        public void setBulkDirection()
        {
            if (selection.Count > 0)
            {
                // Passes the value mapped from the direction key together with the key itself.
                vCalcData.table.bulkPipes.setDirection(vCalcData.Pipes.dDirection[direction], direction, selected_pipes);

            }
        }
        private void setCommonValues()
        {
            if (selection.Count == 0)
            {
                selected_pipes = "";
                return;
            }
            List<string> list_schedule_gids = new List<string>();
            List<string> list_directions = new List<string>();
            List<long> list_size_ids = new List<long>();
            List<double> list_pipe_lengths = new List<double>();
            List<long> list_pipe_ids = new List<long>();
            foreach (var item in selection)
            {
                // A row that fails a lookup or cast is skipped from that point on. Values read
                // before the failure stay in their lists, so the lists can differ in length.
                try
                {
                    list_schedule_gids.Add((string)item.Key.r["schedule_gid"]);
                    list_directions.Add((string)item.Key.r["direction"]);
                    list_size_ids.Add((long)item.Key.r["size_id"]);
                    list_pipe_lengths.Add((double)item.Key.r["pipe_length"]);
                    list_pipe_ids.Add((long)item.Key.r["id"]);
                }
                catch
                {

                }
            }
            // If no selected pipe could be read, the ids string is cleared and the shown values
            // are left as they were.
            if (list_pipe_ids.Count== 0) { selected_pipes = ""; return; }
            // For example, ids 3 and 7 give "3,7".
            selected_pipes = string.Join(",", list_pipe_ids);


            // A pipe's id is read last, so a non-empty id list means each list holds at least one
            // value and MostCommon gets no empty list. For example, lengths 10, 10 and 12.5 give
            // 10.
            string new_schedule_gid = MostCommon(list_schedule_gids);
            string new_direction = MostCommon(list_directions);
            long new_size_id = MostCommon(list_size_ids);
            double new_pipe_length = MostCommon(list_pipe_lengths);

            // The schedule is set before the size, so the form's size choices are rebound for the
            // new schedule before SizeId changes.
            if (new_schedule_gid != this.schedule_gid)
            {
                ScheduleGID = new_schedule_gid;
                RaisePropertyChanged("ScheduleGID");
            }
            if (new_direction != this.direction)
            {
                Direction = new_direction;
                RaisePropertyChanged("Direction");
            }
            if (new_size_id != this.size_id)
            {
                SizeId = new_size_id;
                RaisePropertyChanged("SizeId");
            }
            // Exact double comparison, so a length that differs only by rounding still counts as a
            // change.
            if (new_pipe_length != this.pipe_length_w)
            {
                PipeLengthW = new_pipe_length;
                RaisePropertyChanged("PipeLengthW");
            }

        }
        /// <summary>
        /// Removes every box from the view before emptying the dictionary. The shown length, size,
        /// schedule and direction keep their last values.
        /// </summary>
        public void clearSelection()
        {
            foreach (var item in selection)
            {
                dm.mainView.Children.Remove(item.Value);
            }
            selection.Clear();
            selected_pipes = "";
            RaisePropertyChanged("SelectedPipes");
        }

        // * static functions
        public static T MostCommon<T>(IEnumerable<T> list)
        {
            // Groups stay in order of first appearance and the descending sort is stable, so ties
            // go to the value seen first, e.g. "+X", "-Y" gives "+X". First throws on an empty
            // sequence.
            return (from i in list
                    group i by i into grp
                    orderby grp.Count() descending
                    select grp.Key).First();
        }
    }
    public class SelectedModelObject
    {
        public enum SelectedObjectType
        {
            NONE, NODE, PIPE
        }

        // instance variables 
        public SelectedObjectType selected_type;
        public DrawPipe selected_pipe;
        public DrawNode selected_node;

        public DrawManager dm;
        public PlaceHolderPipe selected_pipe_data;
        public PlaceHolderNode selected_node_data;
        /// <summary>
        /// One box is reused for whichever pipe or node is picked, and Rect3D.Empty means nothing
        /// is picked.
        /// </summary>
        public BoundingBoxVisual3D b3d  = new BoundingBoxVisual3D { BoundingBox = Rect3D.Empty };

        public SelectedModelObject(DrawManager parent)
        {
            // Both holders get a reference to this object before dm is assigned.
            selected_node_data = new PlaceHolderNode(this);
            selected_pipe_data = new PlaceHolderPipe(this);

            this.dm = parent;
        }

        // public functions
        public void selectPipe(DrawPipe pipe)
        {
            selected_pipe = pipe;
            selected_pipe_data.set(pipe.pipe_id);

            b3d.BoundingBox = Visual3DHelper.FindBounds(pipe, Transform3D.Identity);
            // selectPipe leaves selected_node as it was, and selectNode leaves selected_pipe;
            // selected_type tells which one is current.
            selected_type = SelectedObjectType.PIPE;

            dm.refreshLabels();
        }
        public long getSelectedPipeId()
        {
            // The pipe id comes from the data holder, while the node id below is read from the
            // DrawNode itself.
            return selected_pipe_data.Id;
        }
        public long getSelectedNodeId() {
            return selected_node.node_id;
        }
        public void selectNode(DrawNode node)
        {
            selected_node = node;
            b3d.BoundingBox = Visual3DHelper.FindBounds(node, Transform3D.Identity);
            selected_type = SelectedObjectType.NODE;
            this.selected_node_data.set(node.node_id);
            dm.refreshLabels();
        }

        public void clearSelection()
        {
            selected_node = null;
            selected_pipe = null;
            b3d.BoundingBox = Rect3D.Empty;
            selected_type = SelectedObjectType.NONE;
            selected_pipe_data.clearSelection();
            selected_node_data.clearSelection();
            // Labels are refreshed last so they see the cleared state.
            dm.refreshLabels();
        }
    }
}
