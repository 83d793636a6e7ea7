/*
 * Collects sprinkler nodes picked in the 3D view and turns them into a new design area with one
 * sprinkler row per picked node. selectNode toggles a node in the selection dictionary and adds or
 * removes a bounding-box highlight in dm.mainView. doneUpdating then publishes the joined node
 * labels through SelectedNodes, and clearSelection removes every highlight. create checks the
 * selection and Name, inserts the design area, inserts the sprinklers under the returned row id
 * using the form-bound values, and rereads the sprinkler table. The PressureMode setter also
 * enables or disables inputs on dm.form, so dm and its form must exist before that setter is used.
 */
using HelixToolkit.Wpf;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media.Media3D;
using BelsaVia;

namespace vCalc.Managers;

public class BulkModelNodeSelection : INotifyPropertyChanged
{
    public DrawManager dm;
    /// <summary>
    /// Maps each selected node to the highlight box drawn around it. The key set is the selection,
    /// and each value is what must be taken out of the viewport when its node leaves the selection.
    /// </summary>
    public Dictionary<DrawNode, BoundingBoxVisual3D> selection = new Dictionary<DrawNode, BoundingBoxVisual3D>();


    public event PropertyChangedEventHandler? PropertyChanged;
    private void RaisePropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    public enum DesignAreaMode { PRESSURE, DAPRESSURE }
    
    public string Name // da name
    {
        get { return design_area_name; }
        set {  design_area_name = value; }
    }
    private string design_area_name = "";
    public double CoverageArea // per da
    {
        get { return coverage_area; }
        set {  coverage_area = value; }
    }
    /// <summary>
    /// The defaults are given as 2000, 0.2 and 7 and passed through ConvertMetricImperial
    /// conversions, while the K-factor default switches between 80 and 5.6 on isMetric.
    /// </summary>
    private double coverage_area = ConvertMetricImperial.F2toM2(2000);
    public double Density
    {
        get { return density; }
        set { density = value; } // per da
    }
    private double density = ConvertMetricImperial.gpm_f2_to_mm_min(0.2);
    public double KFactor
    {
        get { return kfactor; }
        set { kfactor = value; } // uses per spk
    }
    private double kfactor = ConvertMetricImperial.isMetric?80:5.6;
    public double MinSpkPressure
    {
        get { return min_spk_pressure; }
        set { min_spk_pressure = value; } // uses per spk
    }
    private double min_spk_pressure = ConvertMetricImperial.psiToBar(7);

    public string SelectedNodes // uses per spk
    {
        get { return selected_nodes; }
        set { selected_nodes = value; }
    }
    private string selected_nodes = "";

    /// <summary>
    /// Setting PRESSURE disables the form's density and coverage inputs, because create sends zeros
    /// for those fields in that mode; any other value enables them again.
    /// </summary>
    public DesignAreaMode PressureMode
    {
        get { return pressure_mode; }
        set
        {
            if (value == DesignAreaMode.PRESSURE)
            {
                dm.form.impDADensity.IsEnabled = false; // per da
                dm.form.impDACoverageArea.IsEnabled = false; // per da
            }
            else
            {
                dm.form.impDADensity.IsEnabled = true; // per da
                dm.form.impDACoverageArea.IsEnabled = true; // per da
            }
            pressure_mode = value;
        }
    }
    private DesignAreaMode pressure_mode = DesignAreaMode.DAPRESSURE;

    /// <summary>
    /// Display text for each pressure mode; each value is what PressureMode receives when that text
    /// is picked.
    /// </summary>
    public Dictionary<string,DesignAreaMode> dPressureModes = new Dictionary<string, DesignAreaMode>
    {
        {"Pressure Only", DesignAreaMode.PRESSURE },
        {"Density + Pressure", DesignAreaMode.DAPRESSURE }
    };
    /// <summary>
    /// Reads and writes the hit mode on dm.bms's rectangle selection command instead of storing a
    /// value, so dm.bms must be set before this is bound.
    /// </summary>
    public HelixToolkit.Wpf.SelectionHitMode SelectionMode
    {
        get { return dm.bms.RectangleSelectionCommand.SelectionHitMode; }
        set { dm.bms.RectangleSelectionCommand.SelectionHitMode = value; }
    }
    public IEnumerable<HelixToolkit.Wpf.SelectionHitMode> SelectionModes
    {
        // Every value of HelixToolkit's SelectionHitMode enum, enumerated again on each read.
        get { return Enum.GetValues(typeof(HelixToolkit.Wpf.SelectionHitMode)).Cast<HelixToolkit.Wpf.SelectionHitMode>(); }
    }

    public BulkModelNodeSelection(DrawManager parent)
    {
        this.dm = parent;
    }

    /// <summary>
    /// Make a design area out of the selected spk nodes
    /// </summary>
    /// <returns>false if something invalid</returns>
    public bool create()
    {
        // An empty selection is rejected before anything is written.
        if (selection.Count==0)
        {
            BelsaVia.MsgBox.Show(ZenbeRel.res.Str("No sprinklers selected - please select sprinklers to create design area with or Cancel."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return false;
        }
        // An empty name, or one that designAreas.validate rejects, stops creation with no rows
        // written.
        if (this.Name=="" || !vCalcData.table.designAreas.validate(this.Name))
        {
            BelsaVia.MsgBox.Show(ZenbeRel.res.Str("You must choose a design area name and it cannot be the same as an existing design area."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return false;
        }

        // The form flag is raised only around the design-area insert. Calculations stay disabled
        // until the sprinkler table is reread, and the earlier disableCalcs value is saved so that
        // it is restored rather than forced to false.
        dm.form.skipDAChanged = true;
        bool oldcalcstate = vCalc.Calculations.hydraulicCalculation.disableCalcs;
        vCalc.Calculations.hydraulicCalculation.disableCalcs = true;
        long lastInsertRowId = vCalcData.table.designAreas.insert(this.Name);
        dm.form.skipDAChanged = false;
        // In PRESSURE mode each sprinkler gets zero density and zero coverage; only the K-factor
        // and minimum pressure come from the inputs.
        if (PressureMode == DesignAreaMode.PRESSURE)
        {
            // create the insert query for the sprinklers, using defaults from
            // the input, and do not set density or coverage
            foreach (var kvp in selection)
            {
                vCalcData.table.sprinklers.insertBulkSprinkler(lastInsertRowId, kvp.Key.node_id, this.KFactor, 0, 0, this.MinSpkPressure);
            }
        }
        else // pressure and density
        {
            // The total coverage is split equally, so 185.8 over 4 selected nodes gives 46.45 per
            // sprinkler. Count cannot be zero here because create returned early on an empty
            // selection.
            double newcoveragearea = CoverageArea / selection.Count;
            foreach (var kvp in selection)
            {
                vCalcData.table.sprinklers.insertBulkSprinkler(lastInsertRowId, kvp.Key.node_id, this.KFactor,this.Density, newcoveragearea, this.MinSpkPressure);
            }
        }
        // load new sprinklers
        vCalcData.table.sprinklers.read();
        // restore calc state
        vCalc.Calculations.hydraulicCalculation.disableCalcs = oldcalcstate;
        // Results are marked out of date after the calc flag is restored; this method runs no
        // calculation itself.
        vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
        return true;
    }
    /// <summary>
    /// (un)select a node by add/removing a boundingboxvisual3D around it
    /// </summary>
    /// <param name="node"></param>
    public void selectNode(DrawNode node)
    {
        // A second call for the same node unselects it. Its box is taken out of the viewport
        // before the entry is dropped, because the entry is how the box is found.
        if (selection.ContainsKey(node))
        {
            dm.mainView.Children.Remove(selection[node]);
            selection.Remove(node);
        }
        else
        {
            // The box is fitted to the node's bounds with an identity transform, so it sits in the
            // node's own coordinates.
            selection[node] = new BoundingBoxVisual3D
            {
                BoundingBox = Visual3DHelper.FindBounds(node, Transform3D.Identity)
            };
            dm.mainView.Children.Add(selection[node]);
        }
    }
    /// <summary>
    /// Fire notify event that lets user know whats selected
    /// </summary>
    public void doneUpdating()
    {
        // Labels are joined with commas in dictionary enumeration order; an empty selection gives
        // an empty string.
        List<string> selectedspknames = new List<string>();
        foreach (var kvp in selection)
        {
            selectedspknames.Add(kvp.Key.node_label);
        }
        this.selected_nodes = string.Join(",", selectedspknames);
        // The backing field is written directly, so the change notice is raised by hand with the
        // property's name.
        RaisePropertyChanged("SelectedNodes");
    }
    public void clearSelection()
    {
        // Every highlight leaves the viewport before the dictionary is cleared, so no box is left
        // drawn without an entry.
        foreach (var kvp in selection)
        {
            dm.mainView.Children.Remove(kvp.Value);
        }
        selection.Clear();
        this.selected_nodes = "";
        RaisePropertyChanged("SelectedNodes");
    }
}
