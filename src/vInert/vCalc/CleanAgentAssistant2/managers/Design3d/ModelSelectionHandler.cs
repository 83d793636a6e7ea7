/*
 * Tracks which pipe or node of the 3D design is selected and keeps the highlight, the bound
 * SelectedPipe and SelectedNode models and listeners in step. A click goes through SelectObject,
 * which toggles on the model's PostEffects: an empty value selects and borders it, any other
 * clears the current selection. selectObjectEvent reports add, remove, clear and rebind to this
 * instance's subscribers, while the static externalSelectObjectEvent carries only pipe unique ids.
 * After a rebuild, RedrawReselect maps the stored selection onto the new objects.
 */
using HelixToolkit.Wpf.SharpDX;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    class ModelSelectionHandler {

        public delegate void selectObjectDelegate(string action, MeshGeometryModel3D selection);
        public event selectObjectDelegate selectObjectEvent;

        public delegate void externalSelectObjectDelegate(string action, string uniqueId);
        /// <summary>
        /// A plain static delegate field, not an event, shared by every handler instance.
        /// </summary>
        public static externalSelectObjectDelegate externalSelectObjectEvent;

        public SelectedPipe SelectedPipe = new SelectedPipe();
        public SelectedNode SelectedNode = new SelectedNode();

        DrawModel drawModel;
        public ModelSelectionHandler(DrawModel drawModel) {
            this.drawModel = drawModel;
            // Lets SelectedNode.CreatePipe move the selection to the node it just created.
            SelectedNode.followNodeEvent += SelectedNode_followNodeEvent;
        }

        /// <summary>
        /// Does nothing when the id is not yet in the current Nodes dictionary, e.g. before the
        /// network is rebuilt with the new pipe.
        /// </summary>
        private void SelectedNode_followNodeEvent(long nodeId) {
            if (drawModel.PipeNetwork.Nodes.ContainsKey(nodeId)) {
                SelectObject(drawModel.PipeNetwork.Nodes[nodeId]);
            }
        }

        /// <summary>
        /// Only pipes yield an id, found on the model's DataContext or the model itself; nodes give
        /// an empty string, which suppresses the external notification.
        /// </summary>
        private string getUniqueId(MeshGeometryModel3D selection) {
            if ((selection.DataContext as DrawPipe) != null) {
                return (selection.DataContext as DrawPipe).Id;
            }
            if ((selection as DrawPipe) != null) {
                return (selection as DrawPipe).Id;
            }
            return "";
        }

        public void SelectObject(MeshGeometryModel3D selection) {
            
            string selectUniqueId = getUniqueId(selection);
            if (selection.PostEffects == "")
            {
                updateSelectedObject(selection);
                selectObjectEvent?.Invoke("add", selection);

                if (selectUniqueId != "") {
                    externalSelectObjectEvent?.Invoke("select", selectUniqueId);
                }

            } else {
                // Clears whatever is currently selected, not necessarily the clicked model.
                turnOffCurrentSelected();
                selectObjectEvent?.Invoke("remove", selection);

                if (selectUniqueId != "") {
                    externalSelectObjectEvent?.Invoke("remove", selectUniqueId);
                }
            }
        }

        public void RedrawReselect() {
            checkIfSelectedElementStillExists();
            emitReselectEvent();
        }

        public void ForcePropertyChanged() {
            SelectedPipe.ForcePropertyChanged();
            SelectedNode.ForcePropertyChanged();
        }

        /// <summary>
        /// BuildModel creates new DrawPipe and DrawNode objects, so the selection is re-pointed to
        /// the object now under the same pipe Id or node id, or dropped when that key is gone.
        /// </summary>
        private void checkIfSelectedElementStillExists() {
            if (SelectedPipe.SelectPipe != null && !drawModel.PipeNetwork.Pipes.ContainsKey(SelectedPipe.SelectPipe.Id)) {
                SelectedPipe.SelectPipe = null;
            } else if (SelectedPipe.SelectPipe != null) {
                SelectedPipe.SelectPipe = drawModel.PipeNetwork.Pipes[SelectedPipe.SelectPipe.Id];
            }
            if (SelectedNode.SelectNode != null && !drawModel.PipeNetwork.Nodes.ContainsKey(SelectedNode.SelectNode.NodeId)) {
                SelectedNode.SelectNode = null;
            } else if (SelectedNode.SelectNode != null) {
                SelectedNode.SelectNode = drawModel.PipeNetwork.Nodes[SelectedNode.SelectNode.NodeId];
            }

        }

        /// <summary>
        /// A pipe selection wins over a node selection; the border is set on the re-pointed object
        /// before rebinding.
        /// </summary>
        private void emitReselectEvent() {
            if (SelectedPipe.SelectPipe == null && SelectedNode.SelectNode == null) {
                selectObjectEvent?.Invoke("clear", null);
                return;
            }
            if (SelectedPipe.SelectPipe != null) {
                SelectedPipe.SelectPipe.PostEffects = "border";
                selectObjectEvent?.Invoke("rebind", SelectedPipe.SelectPipe);
                return;
            }
            if (SelectedNode.SelectNode != null) {
                SelectedNode.SelectNode.PostEffects = "border";
                selectObjectEvent?.Invoke("rebind", SelectedNode.SelectNode);
                return;
            }
        }

        /// <summary>
        /// Clearing first keeps at most one object highlighted. A pipe is looked up by Id in Pipes,
        /// so an id missing there throws KeyNotFoundException.
        /// </summary>
        private void updateSelectedObject(MeshGeometryModel3D selection) {
            turnOffCurrentSelected();
            setSelectedValue(selection);
            addBorder();
        }

        private void addBorder() {
            if (SelectedPipe.SelectPipe != null) {
                SelectedPipe.SelectPipe.PostEffects = "border";
                return;
            }
            if (SelectedNode.SelectNode != null) {
                SelectedNode.SelectNode.PostEffects = "border";
            }
        }
        private void setSelectedValue(MeshGeometryModel3D selection) {
            if ((selection.DataContext as DrawPipe) != null) {
                SelectedPipe.SelectPipe = drawModel.PipeNetwork.Pipes[(selection.DataContext as DrawPipe).Id];
            } else if ((selection as DrawPipe) != null) {
                SelectedPipe.SelectPipe = drawModel.PipeNetwork.Pipes[(selection as DrawPipe).Id];
            } else if ((selection.DataContext as DrawNode) != null) {
                SelectedNode.SelectNode = (selection.DataContext as DrawNode);
            } else if ((selection as DrawNode) != null) {
                SelectedNode.SelectNode = (selection as DrawNode);
            }
        }

        /// <summary>
        /// Resetting PostEffects to empty makes the next click on that object select it again.
        /// </summary>
        private void turnOffCurrentSelected() {
            if (SelectedPipe.SelectPipe != null) {
                SelectedPipe.SelectPipe.PostEffects = "";
                SelectedPipe.SelectPipe = null;
            }
            if (SelectedNode.SelectNode != null) {
                SelectedNode.SelectNode.PostEffects = "";
                SelectedNode.SelectNode = null;
            }
        }
    }

}
