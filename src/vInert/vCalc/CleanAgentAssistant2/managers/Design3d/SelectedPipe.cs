/*
 * Binding source over the currently selected DrawPipe. Setting SelectPipe announces every derived
 * property, and getters fall back to 0 or "No Selection" when nothing is selected. Diameter and
 * Direction setters ignore a missing selection and swallow errors, while Id and the name and
 * length setters require a selection. Writes pass through DrawPipe, which forwards them to the
 * pipe table.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    public class SelectedPipe : INotifyPropertyChanged {

        DrawPipe select_pipe;
        /// <summary>
        /// ModelSelectionHandler sets this on click and after a rebuild; the five extra names match
        /// the bound properties below.
        /// </summary>
        public DrawPipe SelectPipe {
            get { return select_pipe; }
            set {
                select_pipe = value;
                OnPropertyChanged("SelectPipe");

                OnPropertyChanged("StartNodeName");
                OnPropertyChanged("EndNodeName");
                OnPropertyChanged("Diameter");
                OnPropertyChanged("Direction");
                OnPropertyChanged("Length");
            }
        }

        public SelectedPipe() { }

        public Dictionary<int, string> DiameterValues {
            get { return xDesignManagerData.PipeData.ImperialDiameters; }
        }
        public Dictionary<int, string> DirectionValues {
            get { 
            
                return xDesignManagerData.PipeData.dAusrichtunStr;
            }
        }
        /// <summary>
        /// Throws NullReferenceException when nothing is selected.
        /// </summary>
        public string Id {
            get { return SelectPipe.Id; }
        }

        public int Diameter {
            get { if (SelectPipe == null) { return 0; } return SelectPipe.Diameter; }
            set { 
                try {

                    if (SelectPipe == null) {
                        return;
                    }
                    SelectPipe.Diameter = value;
                    OnPropertyChanged("Diameter");
                } catch { }
            }
        }

        public int Direction {
            get { if (SelectPipe == null) { return 0; } return SelectPipe.Direction; }
            set { 
                try {
                    if (SelectPipe == null) {
                        return;
                    }
                    SelectPipe.Direction = value;
                    OnPropertyChanged("Direction");
                } catch { }
            }
        }

        /// <summary>
        /// The setter renames the start node and thereby changes the pipe's Id.
        /// </summary>
        public string StartNodeName {
            get { 
                if (SelectPipe == null) {
                    return "No Selection";
                }
                return SelectPipe.StartNodeName; 
            }
            set {
                SelectPipe.StartNodeName = value;
                OnPropertyChanged("StartNodeName");
            }
        }
        public string EndNodeName {
            get {
                if (SelectPipe == null) {
                    return "No Selection";
                }
                return SelectPipe.EndNodeName; 
            }
            set {
                SelectPipe.EndNodeName = value;
                OnPropertyChanged("EndNodeName");
            }
        }
        public double Length {
            get {
                if (SelectPipe == null) {
                    return 0;
                }
                return SelectPipe.Length; 
            }
            set {
                SelectPipe.Length = value;
                OnPropertyChanged("Length");
            }
        }

        /// <summary>
        /// False only when the given id is the selected pipe; with no selection any id is accepted.
        /// </summary>
        internal bool IsValidZoom(string uniqueId) {
            if (SelectPipe == null) {
                return true;
            }
            return SelectPipe.Id != uniqueId;
        }

        /// <summary>
        /// Re-announces all values without changing the selection.
        /// </summary>
        internal void ForcePropertyChanged() {
            OnPropertyChanged("StartNodeName");
            OnPropertyChanged("EndNodeName");
            OnPropertyChanged("Diameter");
            OnPropertyChanged("Direction");
            OnPropertyChanged("Length");
        }

        /// <summary>
        /// Start and End are narrowed from long to int for deleteRow; without a selection nothing
        /// is deleted.
        /// </summary>
        internal void DeletePipe() {
            if (SelectPipe == null) {
                return;
            }
            xDesignManagerData.table.pipe.deleteRow((int)SelectPipe.Start, (int)SelectPipe.End, true);
        }

        protected void OnPropertyChanged([CallerMemberName] string name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
