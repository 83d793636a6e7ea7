/*
 * Builds and edits a 3D layout of supply manifolds in a Helix viewport and turns that layout into
 * a bill of materials. DrawModel creates the `groups` collection of ManifoldGroup objects in one
 * of two ways: from the Options values (SetupContainer) or from rows saved in the vikingStorage
 * table (SetupExistingContainer). Both ways add each group and its ConnectingPipe directly to the
 * viewport's Items. Store, BuildBOM, AllGroupsValid and the connection-count helpers all read that
 * shared `groups` collection, so one of the two setup methods must run first. ManifoldBank splits
 * a container count into triple and double manifolds, loads an FBX model for each, and lines the
 * models up along X with coupling meshes between them. The camera is bound two-way to CamPos and
 * CamLookDir, and their setters keep the spotlight on the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using CleanAgentAssistant.Managers;
using HelixToolkit.SharpDX;
using HelixToolkit.SharpDX.Assimp;
using HelixToolkit.Wpf.SharpDX;
using BelsaVia;
using Color = System.Windows.Media.Color;
using MeshBuilder = HelixToolkit.Geometry.MeshBuilder;
using OrthographicCamera = HelixToolkit.Wpf.SharpDX.OrthographicCamera;
using ProjectionCamera = HelixToolkit.Wpf.SharpDX.ProjectionCamera;
using SceneNodeGroupModel3D = HelixToolkit.Wpf.SharpDX.SceneNodeGroupModel3D;
using Trace = System.Diagnostics.Trace;
using vCalc.CleanAgentAssistant2.managers.Design3d;
using vList.Managers;

namespace vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator;

/// <summary>
/// View model behind the layout viewport; it owns the camera, the spotlight and the grid, and
/// places manifold groups and pipes into the parent's viewport.
/// </summary>
internal class DrawModel : BaseViewModel
{
    /// <summary>
    /// Stays null until SetupContainer or SetupExistingContainer assigns it; every method that
    /// enumerates it depends on that having happened.
    /// </summary>
    public ObservableCollection<ManifoldGroup> groups;
    /// <summary>
    /// The field initializer does not go through the CamLookDir setter, so the spotlight keeps its
    /// own default direction until a different value is written through the property.
    /// </summary>
    private Vector3D camLookDir = new Vector3D(-10, -10, -10);

    /// <summary>
    /// Taken from the parent in the constructor; the setup methods add and remove ManifoldGroup and
    /// ConnectingPipe items in its Items collection directly.
    /// </summary>
    public Viewport3DX mainView { get; private set; }
    /// <summary>
    /// Supplies container quantity, bank count, row count, initial offset and pressure-reducing
    /// pipe length to SetupContainer, Store and BuildBOM.
    /// </summary>
    public ProxyOptions Options = new ProxyOptions();
    public ObservableCollection<BOMPart> parts = new ObservableCollection<BOMPart>();
    private CleanAgentAssistant.Managers.SupplyLayoutGenerator parent;
    private Point3D camPos = new Point3D(-10, -10, -10);
    private SpotLight3D spotlight = new SpotLight3D();

    public LineGeometry3D Grid { get; private set; }
    public Transform3D GridTransform { get; set; }
    /// <summary>
    /// Holds the spotlight, added in setupGroupModels, so the light stays in the scene while group
    /// items are cleared and rebuilt.
    /// </summary>
    public ObservableElement3DCollection StaticElements { get; private set; } = new ObservableElement3DCollection();

    public ObservableCollection<KeyValuePair<string, ManifoldConstants.RackingType>> RackingTypes => ManifoldConstants.RackingTypes;

    /// <summary>
    /// Bound two-way to the camera's LookDirection in setupSpotlight; a change also points the
    /// spotlight the same way, so the light follows the view direction. An equal value is ignored.
    /// </summary>
    public Vector3D CamLookDir
    {
        get => camLookDir;
        set
        {
            if (camLookDir != value)
            {
                camLookDir = value;
                spotlight.Direction = value;
            }
        }
    }

    /// <summary>
    /// Bound two-way to the camera's Position; a change moves the spotlight with the camera. An
    /// equal value is ignored.
    /// </summary>
    public Point3D CamPos
    {
        get => camPos;
        set
        {
            if (camPos != value)
            {
                camPos = value;
                spotlight.Position = value;
            }
        }
    }

    /// <summary>
    /// setupCamera must run before setupSpotlight, because setupSpotlight binds properties of
    /// Camera and needs that object to exist. mainView is copied from the parent before any method
    /// that adds items runs.
    /// </summary>
    public DrawModel(CleanAgentAssistant.Managers.SupplyLayoutGenerator parent)
    {
        EffectsManager = new DefaultEffectsManager();

        mainView = parent.mainView;
        this.parent = parent;

        setupCamera();
        setupSpotlight();
        setupGroupModels();
        setupGrid();
    }

    private void setupCamera()
    {
        // With Z as the up direction the scene's XY plane acts as the floor, which matches the
        // Z-normal grid built in setupGrid.
        Camera = new OrthographicCamera
        {
            FarPlaneDistance = 10000,
            Width = 20,
            UpDirection = new Vector3D(0, 0, 1)
        };
    }

    /// <summary>
    /// Recreates the vikingStorage table and inserts one row per group. The layout-wide values
    /// InitialOffsetI and PressureReducingPipeLengthI are repeated on every row;
    /// SetupExistingContainer reads them back from the first row only.
    /// </summary>
    internal void Store()
    {
        xDesignManagerData.table.vikingStorage.create();

        foreach (var mg in groups)
        {
            xDesignManagerData.table.vikingStorage.insert(mg.BankID, mg.RackingType, mg.ContainerQty, mg.Rows,
                mg.ConnectionLength, Options.InitialOffsetI, mg.SingleBank, Options.PressureReducingPipeLengthI);
        }
    }

    /// <summary>
    /// Rebuilds groups from the saved rows in table order. Each row's Id is treated as a 1-based
    /// position: a row with Id 3 connects to groups[1], the second group added. The rows must
    /// therefore come in Id order starting at 1, with no gaps.
    /// </summary>
    internal ObservableCollection<ManifoldGroup> SetupExistingContainer()
    {
        groups = new ObservableCollection<ManifoldGroup>();
        var TransformX = 0f;
        var dataSet = false;
        long totalContainerQty = 0;

        foreach (DataRow row in xDesignManagerData.table.vikingStorage.dt.Rows)
        {
            // Selecting the row makes the storage accessor properties below read their values from
            // this row.
            xDesignManagerData.table.vikingStorage.row = row;
            // Options are restored once, from the first row, together with the total number of
            // rows.
            if (!dataSet)
            {
                dataSet = true;
                Options.SetupSavedOptions(xDesignManagerData.table.vikingStorage.PressureReducingPipeLength,
                    xDesignManagerData.table.vikingStorage.Offset, xDesignManagerData.table.vikingStorage.dt.Rows.Count);
            }

            totalContainerQty += xDesignManagerData.table.vikingStorage.ContainerQty;

            var manifoldGroup = new ManifoldGroup(
                xDesignManagerData.table.vikingStorage.ContainerQty,
                xDesignManagerData.table.vikingStorage.RackingType,
                xDesignManagerData.table.vikingStorage.Id,
                xDesignManagerData.table.vikingStorage.Rows,
                xDesignManagerData.table.vikingStorage.SingleBank,
                xDesignManagerData.table.vikingStorage.Offset
            );

            // For every group after the first, a pipe is built from the previous group to this
            // one. The pipe's TotalOffset is carried in TransformX into the next connector, so
            // each bank sits further along X. The flag Id == 2 marks the first connecting pipe,
            // and BankTransform places the new group at the pipe's end.
            if (xDesignManagerData.table.vikingStorage.Id > 1)
            {
                var connector = new ConnectingPipe(groups[(int)xDesignManagerData.table.vikingStorage.Id - 2], manifoldGroup, TransformX,
                    xDesignManagerData.table.vikingStorage.Id == 2,
                    xDesignManagerData.table.vikingStorage.PressureReducingPipeLength,
                    xDesignManagerData.table.vikingStorage.Spacing);

                TransformX = connector.TotalOffset;
                mainView.Items.Add(connector);
                manifoldGroup.Transform = connector.BankTransform;
            }
            else if (xDesignManagerData.table.vikingStorage.Id == 1 && xDesignManagerData.table.vikingStorage.dt.Rows.Count == 1)
            {
                var connector = new ConnectingPipe(manifoldGroup,
                    xDesignManagerData.table.vikingStorage.PressureReducingPipeLength,
                    xDesignManagerData.table.vikingStorage.Spacing);

                mainView.Items.Add(connector);
            }

            groups.Add(manifoldGroup);
            mainView.Items.Add(manifoldGroup);
        }

        // The summed quantity of all rows is written back so Options reflects the stored layout.
        Options.SetContainerQty(totalContainerQty);
        return groups;
    }

    /// <summary>
    /// The grid lies in the plane with normal Z, matching the camera's up direction, and is shifted
    /// by half of its extent of 10 in X and Y.
    /// </summary>
    private void setupGrid()
    {
        Grid = LineBuilder.GenerateGrid(new Vector3(0, 0, 1), 0, 10);
        GridTransform = new TranslateTransform3D(-5, -5, 0);
    }

    private void setupGroupModels()
    {
        StaticElements.Add(spotlight);
    }

    /// <summary>
    /// Matches are gathered first and removed afterwards, because removing from Items while a
    /// foreach enumerates it would invalidate the enumerator. Only ManifoldGroup and ConnectingPipe
    /// items are removed; any other items stay.
    /// </summary>
    private void clearExistingContainers()
    {
        var mgs = new List<ManifoldGroup>();
        var cons = new List<ConnectingPipe>();

        foreach (Element3D obj in mainView.Items)
        {
            var mg = obj as ManifoldGroup;
            if (mg != null) mgs.Add(mg);
            var con = obj as ConnectingPipe;
            if (con != null) cons.Add(con);
        }

        foreach (var mg in mgs) mainView.Items.Remove(mg);
        foreach (var con in cons) mainView.Items.Remove(con);
    }

    /// <summary>
    /// Fitting counts for the connections between groups are taken from the helper methods before
    /// the loop; each valid group then adds its own fittings, webbing, racking and pipe lengths.
    /// The results replace the vikingBOM table, and maxLength is written to the pipe table.
    /// </summary>
    public void BuildBOM()
    {
        parts.Clear();

        var partCounts = new Dictionary<string, long>();
        var pipeLengths = new List<double>();

        long capQty = 0;
        long crossQty = 0;
        long cplQty = getConnectingElbows();
        long teeQty = getConnectingTees();
        long cplgQty = 0;
        long nippleQty = getConnectingNipples();
        long totalContainerQty = 0;

        // Both running totals start with the pressure-reducing pipe, and maxLength starts from the
        // manifold total. pipeLengths keeps one entry per pipe piece; these entries later become
        // PIPE- part numbers.
        double totalPipeLength = Options.PressureReducingPipeLengthI;
        double totalManifoldLength = Options.InitialOffsetI + Options.PressureReducingPipeLengthI;
        double maxLength = totalManifoldLength;

        pipeLengths.Add(totalPipeLength);

        //we now have the connecting elbows, the connecting tees, and the couplings

        //nipples - 1 connecting between
        //connecting couplings - anything greater than 1 group
        //if only 1 group and if it is double we need 3
        foreach (var mg in groups)
        {
            // Invalid groups add nothing at all: no containers, fittings, pipe or length.
            if (!mg.Valid) continue;

            totalContainerQty += mg.ContainerQty;
            // A double-racked group adds the initial offset twice as a single piece. For example,
            // InitialOffsetI 1.5 adds 3.0 to totalPipeLength and one entry of 3.0.
            if (mg.RackingTypeE == ManifoldConstants.RackingType.DOUBLE)
            {
                totalPipeLength += Options.InitialOffsetI * 2;
                pipeLengths.Add(Options.InitialOffsetI * 2);
            }
            else
            {
                totalPipeLength += Options.InitialOffsetI;
                pipeLengths.Add(Options.InitialOffsetI);
            }

            capQty += mg.GetCapQty();
            crossQty += mg.GetCrossQty();
            cplQty += mg.GetElbowQty();
            teeQty += mg.GetTeeQty();
            // Group couplings are counted only when a connection run exists: more than one group,
            // or a single double group. This is the same test that gives the start tee in
            // getConnectingTees.
            if (groups.Count > 1 || (groups.Count == 1 && groups[0].RackingTypeE == ManifoldConstants.RackingType.DOUBLE)) cplgQty += mg.GetCouplingQty();
            nippleQty += mg.GetNippleQty();

            // Adds this group's webbing counts into the shared dictionary, creating a key the
            // first time it appears.
            foreach (var kvp in mg.GetWebbing())
                if (partCounts.ContainsKey(kvp.Key))
                    partCounts[kvp.Key] += kvp.Value;
                else
                    partCounts[kvp.Key] = kvp.Value;

            foreach (var kvp in mg.GetRacking())
                if (partCounts.ContainsKey(kvp.Key))
                    partCounts[kvp.Key] += kvp.Value;
                else
                    partCounts[kvp.Key] = kvp.Value;

            //handle the manifold length
            //already accounted for the container connected pipes on the group (hence the times 2)
            if (mg.ConnectedFromPipe != null || mg.ConnectedToPipe != null)
            {
                // At most one pipe is counted per group. An incoming pipe that routes to the
                // pressure reducer adds its full length to the HP total but half of it to the
                // manifold total. For example, TotalLength 4 adds 4 and 2, with entries 4 and 2.
                // Otherwise, an outgoing pipe that does not route to the reducer adds its full
                // length to both totals.
                if (mg.ConnectedFromPipe != null && mg.ConnectedFromPipe.RoutesToPressureReducer)
                {
                    totalPipeLength += mg.ConnectedFromPipe.TotalLength;
                    totalManifoldLength += mg.ConnectedFromPipe.TotalLength / 2;
                    pipeLengths.Add(mg.ConnectedFromPipe.TotalLength);
                    pipeLengths.Add(mg.ConnectedFromPipe.TotalLength / 2);
                }
                else if (mg.ConnectedToPipe != null && !mg.ConnectedToPipe.RoutesToPressureReducer)
                {
                    totalPipeLength += mg.ConnectedToPipe.TotalLength;
                    totalManifoldLength += mg.ConnectedToPipe.TotalLength;
                    pipeLengths.Add(mg.ConnectedToPipe.TotalLength);
                    pipeLengths.Add(mg.ConnectedToPipe.TotalLength);
                }
            }

            // totalManifoldLength keeps growing over the loop, so each group's own maximum length
            // is measured from the run so far; the largest such sum is kept.
            var tmpMagLength = mg.GetMaxLength() + totalManifoldLength;
            if (tmpMagLength > maxLength) maxLength = tmpMagLength;

            // Couplings inside each bank are added whether or not the connection condition above
            // held.
            foreach (Element3D element in mg.Banks)
            {
                var manifoldBank = element as ManifoldBank;
                if (manifoldBank != null) cplgQty += manifoldBank.GetCouplingQty();
            }
        }

        Trace.WriteLine("Max Length - " + maxLength);
        Trace.WriteLine("Connecting Length - " + totalManifoldLength);
        Trace.WriteLine("Total Pipe Length - " + totalPipeLength);

        // For two listed cylinder article numbers the nipple part switches from 28DSBNIP to
        // 212DSBNIP; the same key is used everywhere nipples are counted below.
        var useEmpty = xDesignManagerData.table.plant.FlaschenArtikelnummer == 4001054 ||
                       xDesignManagerData.table.plant.FlaschenArtikelnummer == 4001034
            ;

        // One nipple per container plus one per cap. The connection nipples are added to the same
        // key in both branches below.
        partCounts[useEmpty ? "212DSBNIP" : "28DSBNIP"] = totalContainerQty + capQty;
        partCounts["2234FSRT"] = totalContainerQty;

        // The flag selects between two part-number families for the same fittings. These
        // assignments replace, rather than add to, any same-named key that came from webbing or
        // racking.
        if (xDesignManagerData.table.systemConfig.isOXEOCF)
        {
        partCounts["2FSCPLG"] = cplgQty;
        partCounts[useEmpty ? "212DSBNIP" : "28DSBNIP"] += nippleQty;
        partCounts["2FST"] = teeQty;
        partCounts["2FSL"] = cplQty;
        partCounts["2FSCROSS"] = crossQty;
        partCounts["2FSCAP"] = capQty;
        }
        else
        {
        partCounts["2XFSCPL"] = cplgQty;
        partCounts[useEmpty ? "212DSBNIP" : "28DSBNIP"] += nippleQty;
        partCounts["2XFST"] = teeQty;
        partCounts["2XFSL"] = cplQty;
        partCounts["2XFSCROSS"] = crossQty;
        partCounts["2XFSCAP"] = capQty;
        }

        // Zero lengths are skipped. Each other length becomes a part number formatted with N2, so
        // lengths equal to two decimals share one key. For example, 3 and 3.001 both give
        // PIPE-3.00 with a count of 2. N2 also uses the current culture's separators.
        foreach (var pipeLength in pipeLengths)
        {
            if (pipeLength == 0) continue;

            var partNumber = "PIPE-" + pipeLength.ToString("N2"); //types don't matter, we only go for distinct lengths
            if (partCounts.ContainsKey(partNumber))
                partCounts[partNumber]++;
            else
                partCounts[partNumber] = 1;
        }

        //remove zeros

        //Need to now update our database
        xDesignManagerData.table.vikingBOM.create();

        // Only positive counts are stored. The HP and manifold pipe totals follow as their own
        // entries, with the length as the quantity.
        foreach (var kvp in partCounts)
        {
            if (kvp.Value > 0)
                xDesignManagerData.table.vikingBOM.insert(kvp.Key, kvp.Value);
        }

        xDesignManagerData.table.vikingBOM.insert("HPPipe", totalPipeLength);
        xDesignManagerData.table.vikingBOM.insert("ManifoldPipe", totalManifoldLength);

        xDesignManagerData.table.pipe.updateManifoldLength(maxLength);
    }

    /// <summary>
    /// One nipple joins several groups, and a lone double group needs 3. No groups, or one group
    /// that is not double, needs none.
    /// </summary>
    private long getConnectingNipples()
    {
        if (groups.Count > 1) return 1;
        if (groups.Count == 1 && groups[0].RackingTypeE == ManifoldConstants.RackingType.DOUBLE) return 3;
        return 0;
    }

    /// <summary>
    /// Worked case for three groups [DOUBLE, non-double, DOUBLE]: 1 start tee, plus 1 for the
    /// double first group, plus 1 for the non-double middle group, plus 1 for the double last
    /// group, which gives 4. With a single group, index 0 matches neither branch, so only the start
    /// tee counts: 1 if the group is double, otherwise 0.
    /// </summary>
    private long getConnectingTees()
    {
        var teeQty = 0;

        if (groups.Count > 1 || (groups.Count == 1 && groups[0].RackingTypeE == ManifoldConstants.RackingType.DOUBLE)) teeQty = 1; //the start tee

        for (var i = 0; i < groups.Count; i++)
        {
            if (i == 0 && groups.Count > 1 || i > 0 && i == groups.Count - 1)
            {
                //last one
                if (groups[i].RackingTypeE == ManifoldConstants.RackingType.DOUBLE) teeQty += 1;
            }
            else if (i > 0 && i != groups.Count - 1)
            {
                if (groups[i].RackingTypeE == ManifoldConstants.RackingType.DOUBLE)
                    teeQty += 2;
                else
                    teeQty += 1;
            }
        }

        return teeQty;
    }

    /// <summary>
    /// Two elbows exist whenever a connection run exists, under the same condition as the start tee
    /// and the connection nipples.
    /// </summary>
    private long getConnectingElbows()
    {
        if (groups.Count == 0) return 0;
        if (groups.Count > 1) return 2;
        if (groups[0].RackingTypeE == ManifoldConstants.RackingType.DOUBLE) return 2;

        return 0;
    }

    /// <summary>
    /// Existing groups and pipes are cleared even when the quantity is 0, in which case an empty
    /// collection is returned. Containers are split evenly with integer division, and the last bank
    /// takes the remainder. For example, 10 containers in 3 banks gives 3, 3 and 4. Bank numbers
    /// are 1-based, matching the Id convention used when saved rows are reloaded.
    /// </summary>
    public ObservableCollection<ManifoldGroup> SetupContainer()
    {
        clearExistingContainers();

        groups = new ObservableCollection<ManifoldGroup>();
        if (Options.ContainerQty == 0) return groups;

        var groupContainerSplit = (long)Math.Floor(Options.ContainerQty / (double)Options.Banks);
        ManifoldGroup mg;
        var TransformX = 0f;

        for (var bank = 0; bank < Options.Banks; bank++)
        {
            if (bank == Options.Banks - 1)
                mg = new ManifoldGroup(Options.ContainerQty - groupContainerSplit * bank, Options.RowCount, bank + 1,
                    Options.InitialOffsetI);
            else
                mg = new ManifoldGroup(groupContainerSplit, Options.RowCount, bank + 1, Options.InitialOffsetI);

            // Only a one-bank layout is marked SingleBank; Store saves this flag per group.
            if (Options.Banks == 1) mg.SingleBank = true;

            //create the connectors
            if (bank > 0)
            {
                // The spacing here is a fixed 5, while SetupExistingContainer uses the saved
                // Spacing value.
                var connector = new ConnectingPipe(groups[bank - 1], mg, TransformX, bank == 1,
                    (float)Options.PressureReducingPipeLengthI, 5f);
                // Without this carried offset, every connector after the second would start at X 0
                // and overlap the earlier banks.
                TransformX = connector.TotalOffset; //we need to track the offset so the next connector has the correct X value
                mainView.Items.Add(connector);

                mg.Transform = connector.BankTransform;
            }
            else if (bank == 0 && Options.Banks == 1)
            {
                //the only one, set the starting length
                var connector = new ConnectingPipe(mg, (float)Options.PressureReducingPipeLengthI, 5f);
                mainView.Items.Add(connector);
            }

            groups.Add(mg);
            mainView.Items.Add(mg);
        }

        return groups;
    }

    /// <summary>
    /// Returns true for an empty collection, and throws if no setup method has assigned groups yet.
    /// </summary>
    public bool AllGroupsValid()
    {
        foreach (var manifoldGroup in groups)
            if (!manifoldGroup.Valid)
                return false;

        return true;
    }

    /// <summary>
    /// Binds the camera's Position and LookDirection two-way to this object, so camera moves write
    /// back to CamPos and CamLookDir, which then move the spotlight. Camera must already exist. An
    /// outer angle of 180 makes the cone as wide as possible.
    /// </summary>
    public void setupSpotlight()
    {
        var camPos = new Binding("CamPos") { Source = this, Mode = BindingMode.TwoWay };
        BindingOperations.SetBinding(Camera, ProjectionCamera.PositionProperty, camPos);

        var camLookDir = new Binding("CamLookDir") { Source = this, Mode = BindingMode.TwoWay };
        BindingOperations.SetBinding(Camera, ProjectionCamera.LookDirectionProperty, camLookDir);

        spotlight.Color = Colors.White;
        spotlight.OuterAngle = 180;
        spotlight.InnerAngle = 0;
        spotlight.Range = 1000;
    }

    /// <summary>
    /// Clicks made while the right button is down are ignored. A hit on a connecting pipe that has
    /// a target group changes that group's ConnectionLength by 1: the middle button shortens it and
    /// any other button lengthens it. Only a direct hit on the pipe model itself counts.
    /// </summary>
    public void OnMouseDown3DHandler(object sender, MouseDown3DEventArgs e)
    {
        if (e.OriginalInputEventArgs.RightButton == System.Windows.Input.MouseButtonState.Pressed) return;
        if (e.HitTestResult != null)
        {
            var connectingPipe = e.HitTestResult.ModelHit as ConnectingPipe;
            if (connectingPipe != null && connectingPipe.ConnectToMG != null)
            {
                if (e.OriginalInputEventArgs.MiddleButton == System.Windows.Input.MouseButtonState.Pressed)
                    connectingPipe.ConnectToMG.ConnectionLength -= 1;
                else
                    connectingPipe.ConnectToMG.ConnectionLength += 1;
            }
        }
    }
}

/// <summary>
/// Plain holder pairing a part number with a quantity.
/// </summary>
public class BOMPart
{
    private string part_number;
    private long quantity;

    public string PartNumber
    {
        get => part_number;
        set => part_number = value;
    }

    public long Quantity
    {
        get => quantity;
        set => quantity = value;
    }

    public BOMPart(string partNumber, long quantity)
    {
        PartNumber = partNumber;
        Quantity = quantity;
    }
}

/// <summary>
/// A group of FBX manifold models and coupling meshes for one bank. The constructor calls
/// ensureAssimpLoaded outside its try block, so a native-library failure throws from the
/// constructor. Model-loading failures inside setupModel are only logged, and because the counts
/// are calculated first, they stay usable for the BOM even then.
/// </summary>
internal class ManifoldBank : GroupModel3D
{
    /// <summary>
    /// Static, so the native library is loaded at most once per process no matter how many banks
    /// are built or on which threads.
    /// </summary>
    private static readonly object assimpLoadLock = new object();
    private static bool isAssimpLoaded;

    public long DoubleManifolds;
    public long TripleManifolds;
    private readonly ObservableElement3DCollection bank = new ObservableElement3DCollection();

    public ManifoldBank(long containerQty)
    {
        ensureAssimpLoaded();
        calculateManifoldQuantities(containerQty);

        try
        {
            setupModel();
        }
        catch (Exception e)
        {
            log.fatal(log.eApp.SupplyLayoutGenerator, e.Message, true);
        }
    }

    /// <summary>
    ///     Returns the total number of connecting elements required
    ///     We require a minimum of one elements between the manifolds
    /// </summary>
    /// <returns></returns>
    public long GetCouplingQty()
    {
        // One coupling between each neighbouring pair of manifolds. For example, 7 containers give
        // 1 triple and 2 doubles, so 2 couplings. With 0 containers both counts are 0 and this
        // returns -1.
        return TripleManifolds + DoubleManifolds - 1;
    }

    /// <summary>
    /// Adds the per-type base lengths plus 2/12 for each coupling. For 7 containers: 2.7883332 + 2
    /// × 1.8041667 + 2 × 2/12, about 6.73.
    /// </summary>
    public double GetLength()
    {
        var length = 0f;
        length += getBaseManifoldLength(ManifoldType.DOUBLE) * DoubleManifolds;
        length += getBaseManifoldLength(ManifoldType.TRIPLE) * TripleManifolds;
        length += GetCouplingQty() * (2 / 12f);

        return length;
    }

    private void calculateManifoldQuantities(long containerQty)
    {
        //work out the total number
        //remove the triples as many as possible
        //then remove the even amount of doubles (if needed remove 1 triple and add 3);
        var qty = containerQty;

        //if this is after 2 then we only add one double for it

        // two after three can't be made up, will need 3 then a 2
        // three after three just adds another 3 if needed
        TripleManifolds = (int)Math.Floor((double)qty / 3);
        // qty now holds the remainder, 0, 1 or 2. For example, 5 containers leave 1 triple and a
        // remainder of 2, which then becomes 1 double.
        qty -= TripleManifolds * 3;
        // A remainder of 1 cannot be built from doubles, so one triple is given back and 4
        // containers become 2 doubles. For example 7 gives 2 triples, becomes 1 triple and 2
        // doubles. With fewer than 3 containers and a remainder of 1 no triple is given back.
        if (qty % 2 == 1 && TripleManifolds > 0) //1 left, add one to the Triples
        {
            TripleManifolds--;
            qty += 3;
        } //note we should never have a remainder of 2 here

        // A single container left over is rounded up to one double.
        DoubleManifolds = (qty + 1) / 2;
    }

    /// <summary>
    /// The flag is set only on success, so a failed load is tried again on the next call. A library
    /// that is already loaded is accepted as is. Otherwise only the SharpAssimpNative folder next
    /// to this assembly is searched, and every failure throws with the searched path in its
    /// message.
    /// </summary>
    private static void ensureAssimpLoaded()
    {
        lock (assimpLoadLock)
        {
            if (isAssimpLoaded) return;

            var library = SharpAssimp.Unmanaged.AssimpLibrary.Instance;
            if (library.IsLibraryLoaded)
            {
                isAssimpLoaded = true;
                return;
            }

            var assemblyDirectory = Path.GetDirectoryName(typeof(ManifoldBank).Assembly.Location);
            if (string.IsNullOrEmpty(assemblyDirectory))
                throw new InvalidOperationException("Unable to determine the vInert add-in directory for SharpAssimp.");

            var candidatePaths = new[]
            {
                Path.Combine(assemblyDirectory, "SharpAssimpNative", "assimp.dll")
            };

            var libraryPath = candidatePaths.FirstOrDefault(File.Exists);
            if (libraryPath == null)
                throw new FileNotFoundException("Unable to find the SharpAssimp native library. Searched: " +
                                                string.Join("; ", candidatePaths));

            bool loaded;
            try
            {
                loaded = library.LoadLibrary(libraryPath);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException("SharpAssimp could not load the native library from: " + libraryPath +
                                                    ". Candidate paths: " + string.Join("; ", candidatePaths), e);
            }

            if (!loaded)
                throw new InvalidOperationException("SharpAssimp could not load the native library from: " + libraryPath +
                                                    ". Candidate paths: " + string.Join("; ", candidatePaths));

            log.info(log.eApp.SupplyLayoutGenerator, "SharpAssimp native library loaded from " + libraryPath);
            isAssimpLoaded = true;
        }
    }

    /// <summary>
    ///     How wide each manifold assembly is
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private float getBaseManifoldLength(ManifoldType type)
    {
        // Per-type base lengths used by GetLength; any other type throws.
        switch (type)
        {
            case ManifoldType.DOUBLE:
                return 1.8041667f;
            case ManifoldType.TRIPLE:
                return 2.7883332f;
            default:
                throw new Exception("Unknown manifold type specified.");
        }
    }

    /// <summary>
    /// Shifts the position by a fixed amount, then builds a solid gray cylinder along X. It runs
    /// from offset + 5/24 to offset - 2/24, a length of 7/24, with diameter 5.5/24, 32 segments
    /// around, and a fixed Y and Z height.
    /// </summary>
    private MeshGeometryModel3D getCouplingAtOffset(float offset)
    {
        offset -= 0.57434386f;

        var tmpModel = new MeshGeometryModel3D();
        var tmpMesh = new MeshBuilder();
        var bottom = new Vector3(offset + 5 / 24f, 0.32078806f, 6.4829397f);
        var top = new Vector3(offset - 2 / 24f, 0.32078806f, 6.4829397f);

        tmpMesh.AddPipe(bottom, top, 0, 5.5f / 24f, 32);

        tmpModel.Geometry = tmpMesh.ToMeshGeometry3D();
        tmpModel.Material = DiffuseMaterials.Gray;

        return tmpModel;
    }

    private string getFBXName(ManifoldType type)
    {
        switch (type)
        {
            case ManifoldType.DOUBLE:
                return "OXEO_2_CylinderExport_Manifold_CAA.fbx";
            case ManifoldType.TRIPLE:
                return "OXEO_3_CylinderExport_Manifold_CAA.fbx";
            default:
                throw new Exception("Unknown manifold type specified.");
        }
    }

    /// <summary>
    ///     Loads the given FBX from the configuration image folder.
    /// </summary>
    /// <param name="type"></param>
    /// <returns></returns>
    private SceneNodeGroupModel3D loadManifold(ManifoldType type)
    {
        var fileName = getFBXName(type);
        var assemblyDirectory = Path.GetDirectoryName(typeof(ManifoldBank).Assembly.Location) ?? string.Empty;
        var candidatePaths = new[]
        {
            Path.Combine(configNameSpace.configCommon.vikingProgramData, "resources", "images", fileName),
            Path.Combine(assemblyDirectory, "resources", fileName)
        };
        var path = candidatePaths.FirstOrDefault(File.Exists);
        if (path == null)
        {
            log.warn(log.eApp.SupplyLayoutGenerator, "Unable to find manifold FBX files - " + string.Join("; ", candidatePaths));
            throw new FileNotFoundException(fileName + " not found");
        }

        HelixToolkitScene scene = null;
        try
        {
            ensureAssimpLoaded();

            using (var importer = new Importer())
            {
                const float centimeterToFoot = 0.0328084f;
                // The scale makes imported geometry use the same units as the offsets in
                // setupModel.
                importer.Configuration.GlobalScale = centimeterToFoot;
                importer.Configuration.SkeletonSizeScale = centimeterToFoot;
                scene = importer.Load(path);
            }
        }
        catch (Exception e)
        {
            log.warn(log.eApp.SupplyLayoutGenerator, "SupplyLayoutGenerator importer exception " + e.Message);
            throw new Exception("Unable to load manifold FBX file - " + path, e);
        }

        if (scene == null)
        {
            log.warn(log.eApp.SupplyLayoutGenerator, "Unable to load manifold FBX file - " + path);
            throw new Exception(fileName + " not found");
        }

        var node = new SceneNodeGroupModel3D();
        node.AddNode(scene.Root);

        return node;
    }

    /// <summary>
    ///     Loads models from FBX files
    /// </summary>
    private void setupModel()
    {
        //place negative doubles on the front to get it protruding just a little out

        //half of a triple is 35.387184 girth and 11.795729 depth
        //half of a double is 23.59146 girth and 11.795729 depth
        //so we can place them based on
        //11.795729(ndx*2) + 35.387184(N.T.xF55.6251)

        Transform3D tmpTransform;

        // Triples go first, spaced 3 × 11.795729 / 12 apart: 0, about 2.9489, about 5.8979. A
        // Transform3DGroup applies its children in order, so each model is rotated 90° about X and
        // then moved along X.
        for (var tri = 0; tri < TripleManifolds; tri++)
        {
            var tmpModel = loadManifold(ManifoldType.TRIPLE);
            var trans = new Transform3DGroup();

            var offset = 11.795729f * (tri * 3) / 12f;

            trans.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90)));
            trans.Children.Add(new TranslateTransform3D(offset, 0, 0));

            tmpModel.Transform = trans;

            bank.Add(tmpModel);

            //create coupling to next model
            bank.Add(getCouplingAtOffset(offset));
        }

        for (var dbl = 0; dbl < DoubleManifolds; dbl++)
        {
            var tmpModel = loadManifold(ManifoldType.DOUBLE);
            var trans = new Transform3DGroup();

            //these need to line up with the triples, so we end up adding the offset of the triples
            var offset = (11.795729f * (dbl * 2) + 35.387184f * TripleManifolds) / 12f;
            trans.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), 90)));
            trans.Children.Add(new TranslateTransform3D(offset, 0, 0));
            tmpModel.Transform = trans;

            bank.Add(tmpModel);

            //create coupling to next model
            bank.Add(getCouplingAtOffset(offset));
        }

        // add single coupling at end of bank
        float finalOffset = (11.795729f * (DoubleManifolds * 2) + 35.387184f * TripleManifolds) / 12f;
        bank.Add(getCouplingAtOffset(finalOffset));

        // Setting ItemsSource to the filled collection makes the group display all of its models
        // and couplings.
        ItemsSource = bank;
    }

    private enum ManifoldType
    {
        DOUBLE,
        TRIPLE
    }
}
