/*
 * Binding source for the selected node and the values used to add a pipe from it. Diameter,
 * direction and length start at 50, 6 and 10 feet, with length kept converted through FtoM and
 * read back through MtoF. CreatePipe inserts a pipe row from the selected node with these values
 * and, when FollowNodes is on, raises followNodeEvent with the returned id so
 * ModelSelectionHandler can select the new node.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using ConvertMetricImperialCAA;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    public class SelectedNode : INotifyPropertyChanged {
        public SelectedNode() { }

        public delegate void followNodeDelegate(long nodeId);
        public event followNodeDelegate followNodeEvent;

        DrawNode select_node;
        /// <summary>
        /// Also announces NodeName, which is derived from this value.
        /// </summary>
        public DrawNode SelectNode {
            get { return select_node; }
            set {
                select_node = value;
                OnPropertyChanged("SelectNode");
                OnPropertyChanged("NodeName");
            }
        }
        public Dictionary<int, string> DiameterValues {
            get { return xDesignManagerData.PipeData.ImperialDiameters; }
        }
        public Dictionary<int, string> DirectionValues {
            get {
                return xDesignManagerData.PipeData.dAusrichtunStr;
            }
        }
        public Dictionary<bool, string> FollowNodeValues {
            get { return new Dictionary<bool, string> { { true, "Yes" }, { false, "No" } }; }
        }
        bool follow_nodes = true;
        public bool FollowNodes {
            get { return follow_nodes; }
            set {
                follow_nodes = value;
                OnPropertyChanged("FollowNodes");
            }
        }
        int diameter = 50;
        public int Diameter {
            get { return diameter; }
            set {
                try {
                    diameter = value;
                    OnPropertyChanged("Diameter");
                } catch { }
            }
        }
        int direction = 6;
        public int Direction {
            get { return direction; }
            set {
                try {
                    direction = value;
                    OnPropertyChanged("Direction");
                } catch { }
            }
        }
        public string NodeName {
            get {
                if (SelectNode == null) {
                    return "No Selection";
                }
                return SelectNode.NodeId.ToString();
            }
        }
        double length = convertMetricImperialCAA.FtoM(10, true);
        public double Length {
            get { return convertMetricImperialCAA.MtoF(length, true, false); }
            set {
                length = convertMetricImperialCAA.FtoM(value, false);
                OnPropertyChanged("Length");
            }
        }

        /// <summary>
        /// SelectNode must be set; the stored converted length is passed, not the feet value shown.
        /// </summary>
        public void CreatePipe() {
            var newNodeId = xDesignManagerData.table.pipe.insertWithValues(SelectNode.NodeId, length, diameter, direction);
            if (follow_nodes) {
                followNodeEvent?.Invoke(newNodeId);
            }
        }

        /// <summary>
        /// Only Length is re-announced, so bindings reread its converted value.
        /// </summary>
        internal void ForcePropertyChanged() {
            OnPropertyChanged("Length");
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
