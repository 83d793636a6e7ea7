/*
 * Draws one pipe between two SimpleDrawNodes as a cylinder and supplies the values written out for
 * it: fittings text, fitting ids, schedule, size id and direction. The diameter comes from the
 * pipe type through PipeGeneratorOptions, or from the size option for a branch that has one. The
 * constructor sets the diameter before it builds the mesh, and then adds the pipe to the start
 * node's viewport. The schedule and size lookups read generator options reached through the start
 * node's draw options.
 */
using HelixToolkit.Geometry;
using HelixToolkit.Wpf;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using FenmeRia;
using static vCalc.Managers.SimpleDrawNode;

namespace vCalc.Managers;

public class SimpleDrawPipe : UIElement3D
{
    public long pipe_id;
    public PipeType pipe_type;
    public FittingType fitting_type;
    public enum FittingType
    {
        ELBOW, TEE, TEEELBOW, ELBOWELBOW, CROSS, NONE
    }
    public enum PipeType
    {
        UNDERGROUND, RISER, MAIN, RISERNIPPLE, BRANCH, SPRIGDROP
    }

    /// <summary>
    /// The endpoints are held by reference; start also supplies the draw options used for the
    /// viewport and the generator options.
    /// </summary>
    public SimpleDrawNode start, end;
    public SizeOption pso;

    private double diameter;
    public double length;
    
    public System.Data.DataRow r;
    private GeometryModel3D model;
    public SimpleDrawPipe(SimpleDrawNode start, SimpleDrawNode end, PipeType pt, FittingType ft = FittingType.NONE, int spk=0, SizeOption pso = null )
    {
        this.start = start;
        this.end = end;
        // Length is the straight distance between the node positions at construction and is not
        // recomputed here if a node moves later.
        this.length = start.position.DistanceTo(end.position);
        this.pipe_type = pt;
        this.fitting_type = ft;
        this.pso = pso;
        // The diameter must be set before updateModel reads it. The model does not exist yet at
        // this point, so update must stay false.
        setDiameter(false);
        this.model = new GeometryModel3D()
        {
            Material = MaterialHelper.CreateMaterial(Colors.Green),

        };
        updateModel();
        Model3DGroup group = new Model3DGroup();
        group.Children.Add(model);
        Visual3DModel = group;

        this.start.draw_options.pm.mainView.Children.Add(this);

    }

    public void updateModel()
    {
        MeshBuilder mb = new MeshBuilder();
        System.Numerics.Vector3 pstart = new System.Numerics.Vector3((float)start.position.X, (float)start.position.Y, (float)start.position.Z);
        System.Numerics.Vector3 pend = new System.Numerics.Vector3((float)end.position.X, (float)end.position.Y, (float)end.position.Z);
        // The inner diameter is 0 and the outer diameter is diameter/12, so 2 becomes about 0.167,
        // with 30 divisions around the pipe.
        mb.AddPipe(pstart, pend, 0.0f, (float)(diameter / 12), 30);

        model.Geometry = mb.ToMesh().ToWndMeshGeometry3D();
    }

    public void setDiameter(bool update=false)
    {
        switch (pipe_type)
        {
            case PipeType.UNDERGROUND:
                this.diameter = PipeGeneratorOptions.underground_diameter;
                break;
            case PipeType.RISER:
                this.diameter = PipeGeneratorOptions.riser_diameter;
                break;
            case PipeType.MAIN:
                this.diameter = PipeGeneratorOptions.main_diameter;
                break;
            case PipeType.RISERNIPPLE:
                this.diameter = PipeGeneratorOptions.risernipple_diameter;
                break;
            case PipeType.BRANCH:
                // A branch uses its size option's diameter when one was given, and the generator's
                // branch default otherwise.
                if (pso == null)
                {
                    this.diameter = PipeGeneratorOptions.branch_diameter;
                }                
                else
                {
                    this.diameter = pso.diameter;
                }
                
                break;
            case PipeType.SPRIGDROP:
                this.diameter = PipeGeneratorOptions.sprigdrop_diameter;
                break;
            default:
                this.diameter = 1.0;
                break;
        }
        // Pass true only once the model exists, to rebuild the mesh with the new diameter.
        if (update)
        {
            updateModel();

        }
    }

    public string getComponents()
    {
        // The checks run in order and the first match wins. An ELBOW fitting outranks the RISER
        // pipe type, and the riser text outranks tee, tee-elbow, double-elbow and cross fittings.
        // NONE on any other pipe type gives an empty string.
        if (fitting_type == FittingType.ELBOW)
        {
            return "1(E)";
        }
        else if (pipe_type == PipeType.RISER)
        {
            return "1(Butterfly Valve)\n1(J-1 Alarm Check Valve)\n1(E)";
        }
        else if (fitting_type == FittingType.TEE)
        {
            return "1(Tee)";
        }
        else if (fitting_type == FittingType.TEEELBOW)
        {
            return "1(Tee)\n1(E)";
        }
        else if (fitting_type == FittingType.ELBOWELBOW)
        {
            return "2(E)";
        }
        else if (fitting_type == FittingType.CROSS)
        {
            return "1(C)";
        } 

        return "";
    }
    public string getComponentIds()
    {
        // This follows the same order of checks as getComponents. Each line holds a count, a tab
        // and an id ending in a newline, and isEMEA chooses which set of ids is returned.
        if (fitting_type == FittingType.ELBOW)
        {
            return vCalcData.table.projectInformation.isEMEA ? "1\t9eb3a47c-2289-48f8-8d12-62d4144898ef\n":
                "1\tec57ddb3-f9b6-4232-b286-1715e51f4fc4\n";
        }
        else if (pipe_type == PipeType.RISER)
        {
            return vCalcData.table.projectInformation.isEMEA ? "1\t2067bb96-d117-4983-b5b9-eb6bbf276533\n1\t9eb3a47c-2289-48f8-8d12-62d4144898ef\n":
            "1\t5a51d19d-afb3-4d12-b390-0b5e5f1177b7\n1\t0278652b-e760-4326-a7a4-68aff95fc65c\n1\tec57ddb3-f9b6-4232-b286-1715e51f4fc4\n";
        }
        else if (fitting_type == FittingType.TEE)
        {
            return vCalcData.table.projectInformation.isEMEA ? "1\t1843580e-d0f7-48b3-848c-e6fb5b87cb4a\n":"1\tb00d973f-69a6-453d-9c39-0e2d53439e6c\n";
        }
        else if (fitting_type == FittingType.TEEELBOW)
        {
            return vCalcData.table.projectInformation.isEMEA ? "1\t1843580e-d0f7-48b3-848c-e6fb5b87cb4a\n1\t9eb3a47c-2289-48f8-8d12-62d4144898ef\n":
            "1\tb00d973f-69a6-453d-9c39-0e2d53439e6c\n1\tec57ddb3-f9b6-4232-b286-1715e51f4fc4\n";
        }
        else if (fitting_type == FittingType.ELBOWELBOW)
        {
            return vCalcData.table.projectInformation.isEMEA ? "2\t9eb3a47c-2289-48f8-8d12-62d4144898ef\n":
            "2\tec57ddb3-f9b6-4232-b286-1715e51f4fc4\n";
        }
        else if (fitting_type == FittingType.CROSS)
        {
            return vCalcData.table.projectInformation.isEMEA ? "1\t2b1110dd-6f66-4952-87b6-03cbfc8712a9\n":"1\tcab4c7c5-d0e7-40b0-82f8-a5b43314caa4\n";
        }

        return "";
    }

    public string getSchedule()
    {
        switch (pipe_type)
        {
            case PipeType.UNDERGROUND:
                // Each pipe type reads its own schedule id from the generator options; an unlisted
                // type gives an empty string.
                return start.draw_options.pm.pgo.UndergroundSchGID;
            case PipeType.RISER:
                return start.draw_options.pm.pgo.RiserSchGID;
            case PipeType.MAIN:
                return start.draw_options.pm.pgo.MainSchGID;
            case PipeType.RISERNIPPLE:
                return start.draw_options.pm.pgo.RiserNippleSchGID;
            case PipeType.BRANCH:
                return start.draw_options.pm.pgo.BranchSchGID;
            case PipeType.SPRIGDROP:
                return start.draw_options.pm.pgo.SprigDropSchGID;
        }

        return "";
    }

    public long getSizeId()
    {
        switch (pipe_type)
        {
            case PipeType.UNDERGROUND:
                return start.draw_options.pm.pgo.UndergroundSizeId;
            case PipeType.RISER:
                return start.draw_options.pm.pgo.RiserSizeId;
            case PipeType.MAIN:
                return start.draw_options.pm.pgo.MainSizeId;
            case PipeType.RISERNIPPLE:
                return start.draw_options.pm.pgo.RiserNippleSizeId;
            case PipeType.BRANCH:
                // A branch's size option overrides the generator's branch size, the same choice
                // setDiameter makes for the diameter.
                if (pso != null)
                {
                    return pso.SizeId;
                }
                return start.draw_options.pm.pgo.BranchSizeId;
            case PipeType.SPRIGDROP:
                return start.draw_options.pm.pgo.SprigDropSizeId;
        }
        // Any type not listed above falls through to a fixed id of 6.
        return 6;
    }

    public string getDirectionString()
    {

        // The axes are tested in the order X, Y, Z, each with a 0.01 tolerance, and only the first
        // axis that changes by more than that is reported. For example, a change of (0.005, -3, 2)
        // gives "-Y". A pipe within the tolerance on all three axes is reported as "+X".
        if (end.position.X - start.position.X < -0.01)
        {
            return "-X";
        }
        else if (end.position.X - start.position.X > 0.01)
        {
            return "+X";
        }
        else if (end.position.Y - start.position.Y < -0.01)
        {
            return "-Y";
        }
        else if (end.position.Y - start.position.Y > 0.01)
        {
            return "+Y";
        }
        else if (end.position.Z - start.position.Z < -0.01)
        {
            return "-Z";
        }
        else if (end.position.Z - start.position.Z > 0.01)
        {
            return "+Z";
        }
        else
        {
            return "+X";
        }
        
    }

    public Point3D getDirectionXYZ()
    {
        // This gives the unit vector for the same tolerance and axis order as getDirectionString:
        // "-Y" matches (0,-1,0), and the zero-length case gives (1,0,0).
        if (end.position.X - start.position.X < -0.01)
        {
            return new Point3D(-1, 0, 0);
        }
        else if (end.position.X - start.position.X > 0.01)
        {
            return new Point3D(1, 0, 0);
        }
        else if (end.position.Y - start.position.Y < -0.01)
        {
            return new Point3D(0, -1, 0);
        }
        else if (end.position.Y - start.position.Y > 0.01)
        {
            return new Point3D(0, 1, 0);
        }
        else if (end.position.Z - start.position.Z < -0.01)
        {
            return new Point3D(0, 0, -1);
        }
        else if (end.position.Z - start.position.Z > 0.01)
        {
            return new Point3D(0, 0, 1);
        }
        else
        {
            return new Point3D(1, 0, 0);
        }
    }
}
