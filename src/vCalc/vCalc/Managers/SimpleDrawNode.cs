/*
 * Draws one pipe-network node in the viewport as a sphere, adds a cone for sprinkler types, and
 * colors it by node type. The constructor stores the position, sets the type to NODE, wraps the
 * single model in a group and adds itself to draw_options.pm.mainView. setNodeType picks the color
 * and whether the node is labeled. GetLabelCandidate turns a labeled node into a LabelCandidate
 * when node labels are switched on.
 */
using HelixToolkit.Geometry;
using HelixToolkit.Wpf;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace vCalc.Managers;

public class SimpleDrawNode : UIElement3D
{
    public long node_id;
    public string node_label;
    public Point3D position;
    public NodeType nt;

    private Point3D offset_position;
    private Point3D sprinkler_apex;

    public bool src;

    public SimpleDrawOptions draw_options;

    private bool is_labeled;
    /// <summary>
    /// Labeled nodes count as significant, except flowing sprinklers, which are labeled but left
    /// out.
    /// </summary>
    public bool IsSignificant => is_labeled && nt != NodeType.FLOWINGSPRINKLER;
    private GeometryModel3D model = new ();

    public enum NodeType
    {
        NODE, SPRINKLER, SOURCE, FLOWINGSPRINKLER
    }

    public SimpleDrawNode(long node_id, string node_label, Point3D position, SimpleDrawOptions draw_options)
    {
        this.draw_options = draw_options;
        this.node_id = node_id;
        this.node_label = node_label;
        this.offset_position = new Point3D();
        // These points are zeroed here and filled in by setPosition, which runs before the first
        // mesh is built.
        this.sprinkler_apex = new Point3D(); // def down
        setPosition(position);
        setNodeType(NodeType.NODE);


        Model3DGroup group = new Model3DGroup();
        group.Children.Add(model);
        Visual3DModel = group;

        this.draw_options.pm.mainView.Children.Add(this);
    }

    public void setNodeType(NodeType nt)
    {
        this.nt = nt;
        if (nt == NodeType.NODE)
        {
            // A plain node is labeled only if its label has neither configured prefix and is not
            // "SRC". This branch never sets is_labeled to false, so a node that was labeled stays
            // labeled when set back to NODE.
            if (!node_label.StartsWith(configNameSpace.configHA.nodePrefix) && !node_label.StartsWith(configNameSpace.configHA.sprinklerPrefix) && node_label != "SRC")
            {
                is_labeled = true;
            }
            model.Material = MaterialHelper.CreateMaterial(Brushes.Orange);
        }
        else if (nt == NodeType.SOURCE)
        {
            model.Material = MaterialHelper.CreateMaterial(Brushes.Blue);
            is_labeled = true;
        }
        else if (nt == NodeType.FLOWINGSPRINKLER)
        {
            model.Material = MaterialHelper.CreateMaterial(Brushes.Red);
            is_labeled = true;
        }
        else if (nt == NodeType.SPRINKLER)
        {
            model.Material = MaterialHelper.CreateMaterial(Brushes.Green);
            is_labeled = false;
        }
        updateModel();
    }
    public void addLabel()
    {
        is_labeled = true;
    }
    public void updateModel()
    {
        MeshBuilder mb = new MeshBuilder();
        // The sphere has radius 0.25 with 32 by 32 divisions and is built at the node's absolute
        // position.
        mb.AddSphere(new System.Numerics.Vector3((float)position.X, (float)position.Y, (float)position.Z), 0.25f, 32, 32);
        if (nt == NodeType.SPRINKLER || nt == NodeType.FLOWINGSPRINKLER)
        {
            // The point 0.5 below the node is passed as the cone's origin and the node position as
            // its apex, with a base radius of 0.5, a capped base and 30 divisions.
            mb.AddCone(
                new System.Numerics.Vector3((float)sprinkler_apex.X, (float)sprinkler_apex.Y, (float)sprinkler_apex.Z),
                new System.Numerics.Vector3((float)position.X, (float)position.Y, (float)position.Z),
                0.5f, 
                true, 
                30
            );
        }
        
        model.Geometry = mb.ToMesh().ToWndMeshGeometry3D();
    }
    public void updateLabel()
    {
    }

    public LabelCandidate GetLabelCandidate(int priority)
    {
        if (is_labeled && draw_options.LabelNodes)
        {
            // The offset is recomputed here, so a changed LabelOffset takes effect without moving
            // the node. The fixed prefix plus node_id gives each node its own key.
            offset_position.X = position.X + draw_options.LabelOffset;
            offset_position.Y = position.Y + draw_options.LabelOffset;
            offset_position.Z = position.Z + draw_options.LabelOffsetZ;
            return new LabelCandidate
            {
                Key = "pipe-generator-node:" + node_id,
                Text = node_label,
                Position = offset_position,
                Priority = priority,
                FontSize = draw_options.FontSize
            };
        }
        // Null means no label; LabelManager's Refresh drops null candidates.
        return null;
    }
    public void setPosition(Point3D position)
    {
        // This only updates the stored points; updateModel must be called afterwards to move the
        // drawn sphere and cone.
        this.position = position;
        offset_position.X = position.X + draw_options.LabelOffset;
        offset_position.Y = position.Y + draw_options.LabelOffset;
        offset_position.Z = position.Z + draw_options.LabelOffsetZ;
        sprinkler_apex.X = position.X;
        sprinkler_apex.Y = position.Y;
        sprinkler_apex.Z = position.Z - 0.5;
        updateLabel();
    }
 
}
