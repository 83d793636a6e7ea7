/*
 * Builds the pipes, fittings and flex hose that join sprinklers to a straight main pipe in a Revit
 * model. PipeAttributes reads the main's geometry once. getTeeOrigin and mapTees find where on
 * that main each sprinkler's branch should leave. createDrop, createTeeover, createArmover,
 * createSidewall and createFlexArmover each build one branch shape chosen through ArmoverOptions.
 * Each builder lays pipes outward from that point and joins the first one to the main with a tee,
 * tap or elbow. It then turns and moves the sprinkler so its connector meets the open end of the
 * route. All lengths are Revit internal feet, so 1/12 is one inch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using RevitUtilsNameSpace;
using ConnectorUtilities = FenmeRia.ConnectorUtilities;

namespace ZaldeTia.UtilitiesLibrary.armovers
{
    /// <summary>
    /// Holds only static builders and two nested data classes. No static fields exist, so the only
    /// state shared between calls is what the caller keeps in the PipeAttributes and ArmoverOptions
    /// objects it passes in.
    /// </summary>
    public class ArmoverUtilities
    {

        /// <summary>
        /// Settings for one branch layout. strategy picks the route shape, and the Is and Uses
        /// predicates below sort it into groups. Several predicates also read sprinklerType,
        /// layoutType or flags, so adding or renaming a strategy means checking every list that
        /// names one.
        /// </summary>
        public class ArmoverOptions
        {
            /// <summary>
            /// Length of the first leg in createArmover when use_elevation is off, and the default
            /// bend length in getFixedSidewallBend. For the legacy armover strategies it is also
            /// the extra height getTeeOrigin adds to the tee before its height checks.
            /// </summary>
            public double armover_offset = 0;
            /// <summary>
            /// Diameter written to every hard pipe the builders create, except the last leg in
            /// elbow mode, which takes the sprinkler connector's diameter instead.
            /// </summary>
            public double arm_diam = 0;
            /// <summary>
            /// When true, getTeeOrigin skips its height filter and returns the projected point for
            /// any sprinkler.
            /// </summary>
            public bool ignore_height = false;
            public bool elbow_back = false;
            public double tee_margin = 0.5;
            public double tee_adjust = 0.5;
            /// <summary>
            /// Read by UsesFlatProjection and NormalizeLegacyLayout; the builders themselves never
            /// look at it.
            /// </summary>
            public ArmoverLayoutType layoutType;
            /// <summary>
            /// Target height above the sprinkler's level for the first leg of createArmover and the
            /// sidewall bend when elevation is in use. If the level can't be read, the value is
            /// taken as an absolute Z.
            /// </summary>
            public double armover_elevation = 9;
            /// <summary>
            /// Switches createArmover and getFixedSidewallBend from a fixed armover_offset to a
            /// length that reaches armover_elevation.
            /// </summary>
            public bool use_elevation = false;
            /// <summary>
            /// Picks how getFixedSidewallBend sizes the vertical leg of a sidewall route: MATCH_TEE
            /// matches the sprinkler height, D_DIMENSION uses the elevation, and any other value
            /// keeps armover_offset.
            /// </summary>
            public ArmoverSidewallElevationMode sidewall_elevation_mode;
            /// <summary>
            /// When use_fixed_drop is set, length of the last leg toward the sprinkler, or of the
            /// horizontal run for sidewalls, instead of the measured distance. It also turns off
            /// the height filter in getTeeOrigin.
            /// </summary>
            public double fixed_drop = 1;
            public bool use_fixed_drop = false;
            /// <summary>
            /// When true, the last arm pipe exists only long enough to size and place an elbow. It
            /// is then deleted, so the sprinkler connects directly onto that elbow.
            /// </summary>
            public bool connect_sprinkler_to_elbow = false;
            /// <summary>
            /// When true, legs follow the main's normal direction and the sprinkler is tilted by
            /// the main's slope. When false, legs to the sprinkler are plumb vertical and no tilt
            /// is applied.
            /// </summary>
            public bool angle_spk = true;
            public ArmoverSprinklerType sprinklerType;

            /// <summary>
            /// AUTO counts as a drop in UsesLegacyDrop until NormalizeLegacyLayout replaces it with
            /// a concrete strategy.
            /// </summary>
            public ArmoverStrategy strategy = ArmoverStrategy.AUTO;
            public bool auto_select_pipe = false;
            public double max_auto_pipe_distance = 5.0;

            /// <summary>
            /// Makes UsesFlexArmover true even when strategy is not one of the flex strategies.
            /// </summary>
            public bool use_flex_armover = false;
            public ArmoverFlexHandoffType flex_handoff_type;
            /// <summary>
            /// While this stays InvalidElementId, createFlexArmover and createFlexToSprinkler build
            /// nothing and return null.
            /// </summary>
            public ElementId flex_pipe_type_id = ElementId.InvalidElementId;
            /// <summary>
            /// Hose diameter used unless the sprinkler connection type is DIRECT; the default is
            /// one inch.
            /// </summary>
            public double flex_diameter = 1.0 / 12.0;
            /// <summary>
            /// DIRECT sizes the hose to the sprinkler connector. RUN_OUT adds a union or transition
            /// fitting at the sprinkler. Any other value connects the hose end straight to the
            /// sprinkler.
            /// </summary>
            public ArmoverFlexSprinklerConnectionType flex_sprinkler_connection_type;
            /// <summary>
            /// Lengths of the first, second and third hard segments createFlexArmover lays before
            /// the hose. flex_segment_3 is also the temporary pipe length for an elbow handoff,
            /// raised to at least one inch there.
            /// </summary>
            public double flex_segment_1 = 1.0;
            public double flex_segment_2 = 1.0;
            public double flex_segment_3 = 1.0;

            /// <summary>
            /// True when either the sprinkler type or the strategy says sidewall, so a SIDEWALL
            /// sprinkler type makes this true under any strategy, AUTO included.
            /// </summary>
            public bool IsSidewall()
            {
                return sprinklerType == ArmoverSprinklerType.SIDEWALL ||
                    strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE ||
                    strategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
            }

            /// <summary>
            /// Same either-or rule as IsSidewall. createArmover uses it to choose whether a fixed
            /// drop goes up or down.
            /// </summary>
            public bool IsUpright()
            {
                return sprinklerType == ArmoverSprinklerType.UPRIGHT ||
                    strategy == ArmoverStrategy.UPRIGHT_DROP ||
                    strategy == ArmoverStrategy.UPRIGHT_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP;
            }

            /// <summary>
            /// This predicate and the next two test only strategy, unlike IsSidewall and IsUpright,
            /// so sprinklerType alone never marks a layout as flex.
            /// </summary>
            public bool IsPendentFlex()
            {
                return strategy == ArmoverStrategy.PENDENT_FLEX_DROP ||
                    strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                    strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN;
            }

            public bool IsUprightFlex()
            {
                return strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP;
            }

            public bool IsSidewallFlex()
            {
                return strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
            }

            public bool UsesFlexArmover()
            {
                return use_flex_armover || IsPendentFlex() || IsUprightFlex() || IsSidewallFlex();
            }

            public bool UsesSprinklerToTee()
            {
                return strategy == ArmoverStrategy.PENDENT_SPRINKLER_TO_TEE ||
                    strategy == ArmoverStrategy.UPRIGHT_SPRINKLER_TO_TEE ||
                    strategy == ArmoverStrategy.SIDEWALL_SPRINKLER_TO_TEE;
            }

            /// <summary>
            /// Chooses how getTeeOrigin places the tee. Sidewalls, and tee-overs whose sprinkler is
            /// not tilted, project the sprinkler in plan onto the main; every other layout projects
            /// perpendicular to the main in 3D.
            /// </summary>
            public bool UsesFlatProjection()
            {
                return IsSidewall() || (layoutType == ArmoverLayoutType.TEEOVER && !angle_spk);
            }

            /// <summary>
            /// Strategies whose first leg leaves the main along or against its normal before the
            /// route turns over toward the sprinkler.
            /// </summary>
            public bool UsesInitialVertical()
            {
                return strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN ||
                    strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP ||
                    strategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER ||
                    strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
            }

            /// <summary>
            /// Strategies that include a horizontal over leg; drops and the sprinkler-to-tee
            /// strategies are not in this list.
            /// </summary>
            public bool UsesOverRoute()
            {
                return strategy == ArmoverStrategy.PENDENT_OVER_DOWN ||
                    strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN ||
                    strategy == ArmoverStrategy.UPRIGHT_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP ||
                    strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE ||
                    strategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER ||
                    strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                    strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
            }

            public bool UsesLegacyDrop()
            {
                return strategy == ArmoverStrategy.AUTO ||
                    strategy == ArmoverStrategy.UPRIGHT_DROP;
            }

            public bool UsesLegacyTeeOver()
            {
                return strategy == ArmoverStrategy.PENDENT_OVER_DOWN ||
                    strategy == ArmoverStrategy.UPRIGHT_OVER_UP;
            }

            /// <summary>
            /// Only these three strategies make getTeeOrigin raise the tee height by armover_offset
            /// before its height checks.
            /// </summary>
            public bool UsesLegacyArmover()
            {
                return strategy == ArmoverStrategy.PENDENT_UP_OVER_DOWN ||
                    strategy == ArmoverStrategy.UPRIGHT_UP_OVER_UP ||
                    strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP;
            }

            /// <summary>
            /// Only the rigid sidewall up and down strategies; for these createSidewall builds a
            /// vertical leg from the main before the horizontal run.
            /// </summary>
            public bool SidewallHasVerticalOffset()
            {
                return strategy == ArmoverStrategy.SIDEWALL_UP_OVER ||
                    strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER;
            }

            /// <summary>
            /// Replaces AUTO with a concrete strategy and leaves any other strategy untouched.
            /// Upright sprinklers map DROP to UPRIGHT_DROP, TEEOVER to UPRIGHT_OVER_UP and any
            /// other layout to UPRIGHT_UP_OVER_UP. For other sprinklers, TEEOVER becomes
            /// PENDENT_OVER_DOWN and ARMOVER becomes PENDENT_UP_OVER_DOWN. Any other layout, DROP
            /// included, stays AUTO.
            /// </summary>
            public void NormalizeLegacyLayout()
            {
                if (strategy != ArmoverStrategy.AUTO)
                    return;
                if (sprinklerType == ArmoverSprinklerType.UPRIGHT)
                {
                    if (layoutType == ArmoverLayoutType.DROP)
                        strategy = ArmoverStrategy.UPRIGHT_DROP;
                    else if (layoutType == ArmoverLayoutType.TEEOVER)
                        strategy = ArmoverStrategy.UPRIGHT_OVER_UP;
                    else
                        strategy = ArmoverStrategy.UPRIGHT_UP_OVER_UP;
                    return;
                }

                if (layoutType == ArmoverLayoutType.TEEOVER)
                    strategy = ArmoverStrategy.PENDENT_OVER_DOWN;
                else if (layoutType == ArmoverLayoutType.ARMOVER)
                    strategy = ArmoverStrategy.PENDENT_UP_OVER_DOWN;
            }
            
        }

        /// <summary>
        /// Geometry of one straight main pipe, captured when it is constructed, plus the tee range
        /// that mapTees fills in. After mapTees, pipe_end may lie beyond the model pipe's real end.
        /// </summary>
        public class PipeAttributes
        {

            public XYZ pipe_direction;
            public XYZ pipe_origin;
            public XYZ pipe_end;
            public XYZ normal_direction;
            public double old_length;
            /// <summary>
            /// Point one inch behind pipe_origin, against pipe_direction. mapTees uses it to tell
            /// whether a tee lies behind the start of the pipe.
            /// </summary>
            public XYZ test_negative;
            /// <summary>
            /// Largest and smallest signed tee distances from pipe_origin found by mapTees. Both
            /// start at 0, so max_length never drops below 0 and min_length never rises above 0.
            /// </summary>
            public double max_length = 0;
            public double min_length = 0;

            /// <summary>
            /// Pipe direction turned a quarter turn counter-clockwise in plan, (x, y) becoming (−y,
            /// x). The flat one has Z 0 and gives the sideways direction for over legs, sidewall
            /// runs and tilt axes. It has unit length only when the main is level, so code that
            /// measures with it normalizes it first.
            /// </summary>
            public XYZ inter_flip;
            public XYZ flat_inter_flip;

            /// <summary>
            /// Slope of the main in radians, left at 0 when its ends differ in Z by 0.01 ft or
            /// less. The builders tilt the sprinkler by this angle about a horizontal axis across
            /// the main.
            /// </summary>
            public double angle = 0;

            public bool use_taps = false;


            public PipeAttributes(Pipe pipe) {
                // The casts require a pipe placed by a straight line; any other location or curve
                // type throws InvalidCastException here.
                Line curve = (Line) ((LocationCurve) pipe.Location).Curve;
                pipe_direction = curve.Direction;
                // The normalized parameters 0 and 1 give the start and end points whatever the
                // curve's raw parameter range.
                pipe_origin = curve.Evaluate(0, true);
                pipe_end = curve.Evaluate(1, true);
                normal_direction = ConnectorUtilities.getConnectorNormalDirection(pipe);
                old_length = pipe_origin.DistanceTo(pipe_end);
                test_negative = pipe_origin.Add(pipe_direction.Multiply(-1.0 / 12.0));
                flat_inter_flip = new XYZ(pipe_direction.Y * -1, pipe_direction.X, 0);
                inter_flip = new XYZ(pipe_direction.Y * -1, pipe_direction.X, pipe_direction.Z);

                // Example: a 10 ft main whose end is 1 ft higher than its start gives asin(0.1) ≈
                // 0.1002 rad. That is negated to −0.1002 because the pipe rises toward its end; a
                // main falling 1 ft keeps +0.1002.
                if (Math.Abs(pipe_end.Z - pipe_origin.Z) > 0.01)
                {
                    double length = pipe_origin.DistanceTo(pipe_end);
                    double opp = pipe_end.Z - pipe_origin.Z;
                    angle = Math.Asin(Math.Abs(opp) / length);
                    if (opp > 0)
                        angle *= -1;
                }

                // Taps are used only when the main's pipe type prefers tap junctions. Otherwise
                // the builders join branches to the main with tees.
                if (pipe.PipeType.RoutingPreferenceManager.PreferredJunctionType == PreferredJunctionType.Tap)
                    use_taps = true;
            }

        }

        /// <summary>
        /// Builds one straight leg from main_origin and hangs the sprinkler on its end. The leg
        /// goes along the main's normal for an upright sprinkler and against it otherwise. Its
        /// length is fixed_drop, or the vertical gap between the sprinkler connector and
        /// main_origin. Example: main_origin at Z 10, a pendent sprinkler connector at Z 8.5 and
        /// normal (0,0,1) give a 1.5 ft leg ending at Z 8.5.
        /// </summary>
        public static void createDrop(Document doc, Pipe last_pipe, Pipe new_pipe, FamilyInstance sprinkler, XYZ main_origin, PipeAttributes pipe_attr, ArmoverOptions arm_opt)
        {
            XYZ spk_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
            XYZ arm_origin;
            if (arm_opt.use_fixed_drop) {
                if (ConnectorUtilities.isUpright(sprinkler))
                {
                    arm_origin = main_origin.Add(pipe_attr.normal_direction.Multiply(arm_opt.fixed_drop));
                } else
                {
                    arm_origin = main_origin.Add(pipe_attr.normal_direction.Negate().Multiply(arm_opt.fixed_drop));
                }
            } else
            {
                // Only the Z gap is measured, so with a tilted normal the leg has that length but
                // its end does not reach the sprinkler's height.
                double arm_length = Math.Abs(spk_origin.Z - main_origin.Z);
                if (ConnectorUtilities.isUpright(sprinkler))
                {
                    arm_origin = main_origin.Add(pipe_attr.normal_direction.Multiply(arm_length));
                } else
                {
                    arm_origin = main_origin.Add(pipe_attr.normal_direction.Negate().Multiply(arm_length));
                }
            }
            

            Pipe arm_run = FittingUtilities.createPipe(doc, last_pipe.Id, main_origin, arm_origin);
            // Every pipe created here is first made with last_pipe.Id passed to createPipe, then
            // has its diameter set explicitly.
            arm_run.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);

            // With a second main piece, the leg is tapped onto new_pipe when use_taps is set, or
            // joined by a tee spanning last_pipe and new_pipe. Without one, an elbow joins
            // last_pipe to the leg.
            if (new_pipe != null)
            {
                if (pipe_attr.use_taps)
                {
                    Connector main_closest = ConnectorUtilities.getClosestPipeConnector(arm_run, main_origin);
                    FittingUtilities.createTap(doc, new_pipe, main_closest);
                }
                else
                {
                    FittingUtilities.createTee(doc, last_pipe, new_pipe, arm_run);
                }
            }
            else
            {
                FittingUtilities.createElbow(doc, last_pipe, arm_run);
            }

            // Tilting happens before the move because rotation shifts the connector. The origin is
            // re-read after Regenerate so the move below lands the tilted connector on the leg
            // end. The axis runs across the main in plan, through main_origin.
            if (Math.Abs(pipe_attr.angle) > 0 && arm_opt.angle_spk)
            {
                Line axis = Line.CreateBound(main_origin, main_origin.Add(pipe_attr.flat_inter_flip.Multiply(10)));
                ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis, pipe_attr.angle);
                doc.Regenerate();
                spk_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
            }

            // Moves the sprinkler by the gap between its connector and the leg's nearest end
            // connector, so the two coincide when connectSpk joins them.
            XYZ spk_diff = ConnectorUtilities.getClosestPipeConnectorXYZ(arm_run, spk_origin, false).Subtract(spk_origin);
            ElementTransformUtils.MoveElement(doc, sprinkler.Id, spk_diff);
            

            FittingUtilities.connectSpk(doc, arm_run, sprinkler);
        }

        /// <summary>
        /// Builds an over-then-drop route. The first leg runs from main_origin to over_origin, the
        /// point at the main's height on the sprinkler's line, and elbow_back splits it into an L.
        /// A last arm then reaches the sprinkler, with elbows at each turn. Returns the first leg,
        /// the one joined to the main. Returns null, with its pipes deleted, when elbow mode finds
        /// no free sprinkler connector. With connect_branch false, the first leg is left unjoined
        /// to the main.
        /// </summary>
        public static Pipe createTeeover(Document doc, Pipe last_pipe, Pipe new_pipe, FamilyInstance sprinkler, XYZ main_origin, PipeAttributes pipe_attr, ArmoverOptions arm_opt, bool elbow_back = false, bool connect_branch = true)
        {
            

            XYZ spk_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);

            XYZ over_origin;
            if (arm_opt.angle_spk) {
                // Dividing the height gap by the normal's Z places over_origin at main_origin's
                // height along the sprinkler's normal line. Example: main at Z 10, sprinkler at Z
                // 8 and normal (0,0,1) give length 2, so over_origin sits directly above the
                // sprinkler at Z 10.
                double length = (main_origin.Z - spk_origin.Z) / pipe_attr.normal_direction.Z;
                if (ConnectorUtilities.isUpright(sprinkler))
                {
                    over_origin = spk_origin.Add(pipe_attr.normal_direction.Multiply(length));
                } else
                {
                    over_origin = spk_origin.Add(pipe_attr.normal_direction.Multiply(length));
                }
                
            }
            else
            {
                // Without tilting, over_origin is plumb above or below the sprinkler connector, at
                // the main's height.
                over_origin = new XYZ(spk_origin.X, spk_origin.Y, main_origin.Z);
            }

            Pipe over_elbow = null;
            Pipe elbow_run = null;
            // With elbow_back, the over leg becomes an L. It first runs straight out sideways from
            // the main by the sprinkler's sideways offset, then turns to over_origin. Example:
            // main along X at (3,0,10) with sprinkler at (3.5,2,8) gives distance 2 and a corner
            // at (3,2,10), then a leg to (3.5,2,10).
            if (elbow_back)
            {
                XYZ flat_flip = pipe_attr.flat_inter_flip.Normalize();
                double distance = spk_origin.Subtract(main_origin).DotProduct(flat_flip);
                XYZ pseudo_origin = main_origin.Add(flat_flip.Multiply(distance));

                over_elbow = FittingUtilities.createPipe(doc, last_pipe.Id, main_origin, pseudo_origin);
                elbow_run = FittingUtilities.createPipe(doc, last_pipe.Id, pseudo_origin, over_origin);
            } else
            {
                over_elbow = FittingUtilities.createPipe(doc, last_pipe.Id, main_origin, over_origin);
            }


            // arm_origin defaults to the sprinkler connector, so without a fixed drop the arm ends
            // exactly at the sprinkler. With a fixed drop it ends fixed_drop past over_origin: up
            // for an upright sprinkler, down otherwise. That offset is along the normal when
            // angle_spk is set, or plumb vertical when not.
            XYZ arm_origin = spk_origin;
            if (arm_opt.use_fixed_drop)
            {
                if (arm_opt.angle_spk)
                {
                    if (ConnectorUtilities.isUpright(sprinkler)) {
                        arm_origin = over_origin.Add(pipe_attr.normal_direction.Multiply(arm_opt.fixed_drop));
                    } else
                    {
                        arm_origin = over_origin.Add(pipe_attr.normal_direction.Negate().Multiply(arm_opt.fixed_drop));
                    }
                } else if (ConnectorUtilities.isUpright(sprinkler))
                {
                    arm_origin = over_origin.Add(new XYZ(0, 0, 1).Multiply(arm_opt.fixed_drop));
                } else
                {
                    arm_origin = over_origin.Add(new XYZ(0, 0, -1).Multiply(arm_opt.fixed_drop));
                }
                    
            }
            Pipe arm_pipe = FittingUtilities.createPipe(doc, last_pipe.Id, over_origin, arm_origin);

            over_elbow.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);

            // The free connector is looked up before any fitting exists, so a missing connector
            // can still undo the pipes just made. In elbow mode the arm takes the connector's
            // diameter so the elbow built on it matches the sprinkler.
            Connector use_base_con = ConnectorUtilities.getUnconnectedSprinklerConnector(sprinkler);
            if (arm_opt.connect_sprinkler_to_elbow)
            {
                if (use_base_con == null)
                {
                    doc.Delete(over_elbow.Id);
                    doc.Delete(arm_pipe.Id);
                    if (elbow_run != null)
                        doc.Delete(elbow_run.Id);
                    return null;
                }
                
                arm_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(use_base_con.Radius * 2);
            } else
            {
                arm_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);
            }
            
            if (elbow_run != null)
                elbow_run.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);

            // Same tap, tee or elbow choice as createDrop, applied to the first leg. It is skipped
            // entirely when connect_branch is false.
            if (connect_branch)
            {
                if (new_pipe != null)
                {
                    if (pipe_attr.use_taps)
                    {
                        Connector main_closest = ConnectorUtilities.getClosestPipeConnector(over_elbow, main_origin);
                        FittingUtilities.createTap(doc, new_pipe, main_closest);
                    }
                    else
                    {
                        FittingUtilities.createTee(doc, last_pipe, new_pipe, over_elbow);
                    }
                }
                else
                {
                    FittingUtilities.createElbow(doc, last_pipe, over_elbow);
                }
            }

            // debug ends as the elbow that feeds the arm pipe; in elbow mode the sprinkler is
            // attached to this fitting.
            FamilyInstance debug = null;
            if (elbow_run != null) {
                FittingUtilities.createElbow(doc, over_elbow, elbow_run);
                debug = FittingUtilities.createElbow(doc, elbow_run, arm_pipe);
            } else
            {
                debug = FittingUtilities.createElbow(doc, over_elbow, arm_pipe);
            }

            // Deleting the arm after its elbow exists leaves that elbow with an open connector
            // where the arm was.
            if (arm_opt.connect_sprinkler_to_elbow)
            {
                doc.Delete(arm_pipe.Id);
            }

            // Same slope tilt as createDrop, done after the elbows so the route itself is not
            // rotated.
            if (Math.Abs(pipe_attr.angle) > 0 && arm_opt.angle_spk)
            {
                Line axis = Line.CreateBound(main_origin, main_origin.Add(pipe_attr.flat_inter_flip.Multiply(10)));
                ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis, pipe_attr.angle);
                doc.Regenerate();
                spk_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
            }

            // Takes the elbow connector nearest the sprinkler and turns the sprinkler until its
            // connector faces the opposite way. The turn is base_angle − π about an axis through
            // the sprinkler connector, perpendicular to both Z axes, or the elbow's Y axis when
            // they already point the same way. Example: both Z axes pointing down gives base_angle
            // 0 and a half turn.
            if (arm_opt.connect_sprinkler_to_elbow)
            {
                Connector tap_con = ConnectorUtilities.getClosestConnector(debug, spk_origin, true);
                if (!tap_con.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(use_base_con.CoordinateSystem.BasisZ))
                {
                    double base_angle = use_base_con.CoordinateSystem.BasisZ.AngleTo(tap_con.CoordinateSystem.BasisZ);
                    XYZ axis_of_rotate;
                    if (base_angle == 0)
                    {
                        axis_of_rotate = tap_con.CoordinateSystem.BasisY;
                    } else
                    {
                        axis_of_rotate = use_base_con.CoordinateSystem.BasisZ.CrossProduct(tap_con.CoordinateSystem.BasisZ);
                    }
                    Line axis = Line.CreateBound(use_base_con.Origin, use_base_con.Origin.Add(axis_of_rotate));
                    

                    ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis, base_angle - Math.PI);
                }
                
                ConnectorUtilities.moveAndConnectConnector(doc, tap_con, use_base_con, true);
            } else
            { // regular sprinkler fitting to armover pipe
                XYZ spk_diff = ConnectorUtilities.getClosestPipeConnectorXYZ(arm_pipe, spk_origin, false).Subtract(spk_origin);
                ElementTransformUtils.MoveElement(doc, sprinkler.Id, spk_diff);
                FittingUtilities.connectSpk(doc, arm_pipe, sprinkler);
            }
            
            // Returns the leg at the main rather than the arm, since in elbow mode the arm has
            // already been deleted.
            return over_elbow;
        }

        /// <summary>
        /// Builds the longer up-over-drop route. The first leg leaves main_origin along the normal,
        /// or against it for UPRIGHT_DOWN_OVER_UP. An over leg, split into an L by elbow_back,
        /// reaches the point at that height on the sprinkler's line. A last arm reaches the
        /// sprinkler, with elbows at each turn. Nothing is returned, and nothing is built when the
        /// elevation target lies behind the first leg's direction.
        /// </summary>
        public static void createArmover(Document doc, Pipe last_pipe, Pipe new_pipe, FamilyInstance sprinkler, XYZ main_origin, PipeAttributes pipe_attr, ArmoverOptions arm_opt, bool elbow_back = false)
        {
            
            
            
            XYZ armover_direction = pipe_attr.normal_direction;
            if (arm_opt.strategy == ArmoverStrategy.UPRIGHT_DOWN_OVER_UP)
            {
                armover_direction = pipe_attr.normal_direction.Negate();
            }

            double armover_length = arm_opt.armover_offset;
            // Example: level elevation 100, armover_elevation 9, main_origin at Z 107 and
            // direction Z 1 give max_height 109 and a 2 ft first leg. With main_origin at Z 110
            // the length is −1 and the method returns before creating anything.
            if (arm_opt.use_elevation) {
                double max_height = arm_opt.armover_elevation;
                // If the sprinkler's level can't be fetched or cast, the catch keeps
                // armover_elevation as an absolute height.
                try {
                    max_height = ((Level)doc.GetElement(sprinkler.LevelId)).Elevation + arm_opt.armover_elevation;
                } catch
                {
                    
                }
                double new_armover_length = (max_height - main_origin.Z) / armover_direction.Z;
                if (new_armover_length < 0)
                {
                    return;
                }
                armover_length = new_armover_length;
            }


            // create armover pipe

            XYZ arm_origin = main_origin.Add(armover_direction.Multiply(armover_length));
            Pipe over_pipe = FittingUtilities.createPipe(doc, last_pipe.Id, main_origin, arm_origin);



            // create drop pipe
            XYZ spk_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);

            XYZ drop_z;
            if (arm_opt.angle_spk)
            {
                // Same height matching as in createTeeover, but to the top of the first leg
                // instead of to main_origin.
                double length = (arm_origin.Z - spk_origin.Z) / pipe_attr.normal_direction.Z;
                drop_z = spk_origin.Add(pipe_attr.normal_direction.Multiply(length));

            }
            else
            {
                drop_z = new XYZ(spk_origin.X, spk_origin.Y, arm_origin.Z);
            }
            
            

            Pipe back_elbow = null;
            Pipe elbow_run = null;
            if (elbow_back)
            {
                // Same sideways L as in createTeeover, measured from the top of the first leg.
                XYZ flat_flip = pipe_attr.flat_inter_flip.Normalize();
                double distance = spk_origin.Subtract(arm_origin).DotProduct(flat_flip);
                XYZ pseudo_origin = arm_origin.Add(flat_flip.Multiply(distance));

                back_elbow = FittingUtilities.createPipe(doc, last_pipe.Id, arm_origin, pseudo_origin);
                elbow_run = FittingUtilities.createPipe(doc, last_pipe.Id, pseudo_origin, drop_z);
            }
            else
            {
                back_elbow = FittingUtilities.createPipe(doc, last_pipe.Id, arm_origin, drop_z);
            }

            XYZ arm_origin_2 = spk_origin;
            if (arm_opt.use_fixed_drop)
            {
                // Up or down comes from the options, through sprinklerType or an upright strategy,
                // rather than from the sprinkler family as in createDrop and createTeeover.
                bool up = arm_opt.IsUpright();
                if (arm_opt.angle_spk)
                {
                    XYZ direction = up ? pipe_attr.normal_direction : pipe_attr.normal_direction.Negate();
                    arm_origin_2 = drop_z.Add(direction.Multiply(arm_opt.fixed_drop));
                }
                else
                {
                    XYZ direction = up ? new XYZ(0, 0, 1) : new XYZ(0, 0, -1);
                    arm_origin_2 = drop_z.Add(direction.Multiply(arm_opt.fixed_drop));
                }
                
            }
            

            Pipe arm_pipe = FittingUtilities.createPipe(doc, last_pipe.Id, drop_z, arm_origin_2);

            over_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);
            back_elbow.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);
            Connector use_base_con = ConnectorUtilities.getUnconnectedSprinklerConnector(sprinkler);
            // Elbow mode without a free sprinkler connector removes every pipe made so far,
            // elbow_run included, and builds nothing.
            if (arm_opt.connect_sprinkler_to_elbow)
            {
                if (use_base_con == null)
                {
                    doc.Delete(over_pipe.Id);
                    doc.Delete(back_elbow.Id);
                    doc.Delete(arm_pipe.Id);
                    if (elbow_run != null)
                        doc.Delete(elbow_run.Id);
                    return;
                }
                arm_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(use_base_con.Radius * 2);
            } else
            {
                arm_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);
            }
            
            if (elbow_run != null)
                elbow_run.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);

            // Only the first leg is joined to the main, by the same tap, tee or elbow choice as
            // the other builders.
            if (new_pipe != null)
            {
                if (pipe_attr.use_taps)
                {
                    Connector main_closest = ConnectorUtilities.getClosestPipeConnector(over_pipe, main_origin);
                    FittingUtilities.createTap(doc, new_pipe, main_closest);
                } else
                {
                    FittingUtilities.createTee(doc, last_pipe, new_pipe, over_pipe);
                }
            } else
            {
                FittingUtilities.createElbow(doc, last_pipe, over_pipe);
            }


            // Elbows go in run order from the main outward: first leg to over leg, over leg to
            // elbow_run when there is one, then on to the arm. The last one is kept for the elbow
            // connection.
            FittingUtilities.createElbow(doc, over_pipe, back_elbow);
            FamilyInstance debug = null;
            if (elbow_run != null)
            {
                FittingUtilities.createElbow(doc, back_elbow, elbow_run);
                debug = FittingUtilities.createElbow(doc, elbow_run, arm_pipe);
            } else { 
                debug = FittingUtilities.createElbow(doc, back_elbow, arm_pipe);
            }

            if (arm_opt.connect_sprinkler_to_elbow)
            {
                doc.Delete(arm_pipe.Id);
            }

            // Same slope tilt, then either the elbow-facing turn or the move-and-connect step as
            // in createTeeover, applied to this route's last elbow or arm.
            if (Math.Abs(pipe_attr.angle) > 0 && arm_opt.angle_spk)
            {
                Line axis = Line.CreateBound(main_origin, main_origin.Add(pipe_attr.flat_inter_flip.Multiply(10)));
                ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis, pipe_attr.angle);
                doc.Regenerate();
                spk_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
            }

            if (arm_opt.connect_sprinkler_to_elbow)
            {
                
                Connector tap_con = ConnectorUtilities.getClosestConnector(debug, spk_origin, true);


                if (!tap_con.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(use_base_con.CoordinateSystem.BasisZ))
                {
                    double base_angle = use_base_con.CoordinateSystem.BasisZ.AngleTo(tap_con.CoordinateSystem.BasisZ);
                    XYZ axis_of_rotate;
                    if (base_angle == 0)
                    {
                        axis_of_rotate = tap_con.CoordinateSystem.BasisY;
                    }
                    else
                    {
                        axis_of_rotate = use_base_con.CoordinateSystem.BasisZ.CrossProduct(tap_con.CoordinateSystem.BasisZ);
                    }
                    Line axis = Line.CreateBound(use_base_con.Origin, use_base_con.Origin.Add(axis_of_rotate));
                    ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis, base_angle - Math.PI);
                }
                

                ConnectorUtilities.moveAndConnectConnector(doc, tap_con, use_base_con, true);
            } else
            { // regular sprinkler fitting to armover pipe
                XYZ spk_diff = ConnectorUtilities.getClosestPipeConnectorXYZ(arm_pipe, spk_origin, false).Subtract(spk_origin);
                ElementTransformUtils.MoveElement(doc, sprinkler.Id, spk_diff);
                FittingUtilities.connectSpk(doc, arm_pipe, sprinkler);
            }
            

        }

        /// <summary>
        /// Unit plan direction of a vector, or null when the vector is within 0.0001 of vertical;
        /// callers must handle the null.
        /// </summary>
        private static XYZ flattenAndNormalize(XYZ direction)
        {
            XYZ flattened = new XYZ(direction.X, direction.Y, 0);
            if (flattened.GetLength() < 0.0001)
                return null;
            return flattened.Normalize();
        }

        /// <summary>
        /// Picks which side of the main a sidewall run leaves on: the sign of flat_inter_flip that
        /// points toward the sprinkler in plan. Example: main along +X with sprinkler 2 ft to −Y
        /// gives dot −2, so (0,−1,0). When the sprinkler is straight above or below main_origin, it
        /// falls back to the plan direction into the sprinkler's connector, then to
        /// flat_inter_flip.
        /// </summary>
        private static XYZ getSidewallBranchDirection(PipeAttributes pipe_attr, XYZ main_origin, XYZ spk_origin, FamilyInstance sprinkler)
        {
            XYZ toward_spk = new XYZ(spk_origin.X - main_origin.X, spk_origin.Y - main_origin.Y, 0);
            if (toward_spk.GetLength() > 0.0001)
            {
                if (toward_spk.DotProduct(pipe_attr.flat_inter_flip) >= 0)
                    return pipe_attr.flat_inter_flip.Normalize();

                return pipe_attr.flat_inter_flip.Negate().Normalize();
            }

            Connector sprinkler_con = ConnectorUtilities.getSprinklerConnector(sprinkler);
            if (sprinkler_con != null)
            {
                XYZ sprinkler_direction = flattenAndNormalize(sprinkler_con.CoordinateSystem.BasisZ.Negate());
                if (sprinkler_direction != null)
                    return sprinkler_direction;
            }

            return pipe_attr.flat_inter_flip.Normalize();
        }

        /// <summary>
        /// Turns the sprinkler about its connector origin until the connector's Z axis matches
        /// target_basisZ. atan2(|cross|, dot) gives an angle from 0 to π that stays accurate near
        /// both ends. Rotating by it about the normalized cross product carries the current axis
        /// onto the target. For opposite axes the cross product vanishes, so the connector's Y axis
        /// is used for a half turn. Null, zero or matching targets change nothing.
        /// </summary>
        private static void rotateSprinklerConnectorTo(Document doc, FamilyInstance sprinkler, XYZ target_basisZ)
        {
            if (target_basisZ == null || target_basisZ.GetLength() < 0.0001)
                return;

            Connector spk_con = ConnectorUtilities.getSprinklerConnector(sprinkler);
            if (spk_con == null)
                return;

            target_basisZ = target_basisZ.Normalize();
            XYZ current_basisZ = spk_con.CoordinateSystem.BasisZ;
            if (current_basisZ.IsAlmostEqualTo(target_basisZ, 0.001))
                return;

            XYZ cross = current_basisZ.CrossProduct(target_basisZ);
            double cross_length = cross.GetLength();
            double dot = current_basisZ.DotProduct(target_basisZ);
            double angle = Math.Atan2(cross_length, dot);

            XYZ axis_of_rotate = cross_length > 0.0001 ? cross.Normalize() : spk_con.CoordinateSystem.BasisY;
            rotateSprinklerAboutConnector(doc, sprinkler, spk_con, axis_of_rotate, angle);
        }

        /// <summary>
        /// Translates the whole sprinkler so its connector origin lands on target_origin, without
        /// changing its orientation.
        /// </summary>
        private static void moveSprinklerConnectorTo(Document doc, FamilyInstance sprinkler, XYZ target_origin)
        {
            XYZ current_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
            XYZ diff = target_origin.Subtract(current_origin);
            ElementTransformUtils.MoveElement(doc, sprinkler.Id, diff);
        }

        /// <summary>
        /// Same face-the-fitting rule as the inline code in createTeeover and createArmover. Here
        /// the turn goes through rotateSprinklerAboutConnector, which puts the connector back where
        /// it was after turning.
        /// </summary>
        private static void rotateSprinklerConnectorToFitting(Document doc, FamilyInstance sprinkler, Connector spk_con, Connector fittingc)
        {
            if (spk_con == null || fittingc == null)
                return;

            if (!fittingc.CoordinateSystem.BasisZ.Negate().IsAlmostEqualTo(spk_con.CoordinateSystem.BasisZ))
            {
                    double base_angle = spk_con.CoordinateSystem.BasisZ.AngleTo(fittingc.CoordinateSystem.BasisZ);
                    XYZ axis_of_rotate;
                    if (base_angle == 0)
                    {
                        axis_of_rotate = fittingc.CoordinateSystem.BasisY;
                    }
                    else
                    {
                        axis_of_rotate = spk_con.CoordinateSystem.BasisZ.CrossProduct(fittingc.CoordinateSystem.BasisZ);
                    }

                    rotateSprinklerAboutConnector(doc, sprinkler, spk_con, axis_of_rotate, base_angle - Math.PI);
            }
        }

        /// <summary>
        /// Rotates about an axis through the connector origin, then regenerates and moves the
        /// sprinkler back by any shift of that origin. Afterward the connector sits where it
        /// started, only turned. Axes and angles of 0.0001 or less are ignored.
        /// </summary>
        private static void rotateSprinklerAboutConnector(Document doc, FamilyInstance sprinkler, Connector spk_con, XYZ axis_dir, double rot_angle)
        {
            if (spk_con == null || axis_dir == null || axis_dir.GetLength() <= 0.0001 || Math.Abs(rot_angle) <= 0.0001)
                return;

            XYZ rotate_origin = spk_con.Origin;
            XYZ axis_of_rotate = axis_dir.Normalize();
            Line axis = Line.CreateBound(rotate_origin, rotate_origin.Add(axis_of_rotate.Multiply(10)));
            ElementTransformUtils.RotateElement(doc, sprinkler.Id, axis, rot_angle);
            doc.Regenerate();

            XYZ actual_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
            if (actual_origin == null)
                return;

            XYZ correction = rotate_origin.Subtract(actual_origin);
            if (correction.GetLength() <= 0.0001)
                return;

            ElementTransformUtils.MoveElement(doc, sprinkler.Id, correction);
            doc.Regenerate();
        }

        /// <summary>
        /// Joins a route's first pipe to the main using the same three-way choice the older
        /// builders write inline. The choice is a tap onto new_pipe, a tee spanning last_pipe and
        /// new_pipe, or an elbow off last_pipe when there is no new_pipe.
        /// </summary>
        private static void connectRoutePipeToBranch(Document doc, Pipe last_pipe, Pipe new_pipe, Pipe route_pipe, XYZ main_origin, PipeAttributes pipe_attr)
        {
            if (new_pipe != null)
            {
                if (pipe_attr.use_taps)
                {
                    Connector main_closest = ConnectorUtilities.getClosestPipeConnector(route_pipe, main_origin);
                    FittingUtilities.createTap(doc, new_pipe, main_closest);
                }
                else
                {
                    FittingUtilities.createTee(doc, last_pipe, new_pipe, route_pipe);
                }
            }
            else
            {
                FittingUtilities.createElbow(doc, last_pipe, route_pipe);
            }
        }

        /// <summary>
        /// Point where a sidewall's vertical leg from main_origin turns horizontal, or null when it
        /// can't be reached. The leg is armover_offset by default and the height gap to the
        /// sprinkler in MATCH_TEE. In D_DIMENSION mode or with use_elevation, it runs to level
        /// elevation plus armover_elevation, and MATCH_TEE wins over use_elevation. Example
        /// MATCH_TEE: sprinkler at Z 12, main at Z 10, direction (0,0,1) gives a bend at Z 12;
        /// direction (0,0,−1) gives −2 and null.
        /// </summary>
        private static XYZ getFixedSidewallBend(Document doc, FamilyInstance sprinkler, XYZ sprinkler_origin, XYZ main_origin, XYZ vertical_direction, ArmoverOptions arm_opt)
        {
            double bend_length = arm_opt.armover_offset;
            // A horizontal direction is refused for every mode, because the elevation lengths
            // below divide by its Z.
            if (Math.Abs(vertical_direction.Z) < 0.0001)
                return null;

            if (arm_opt.sidewall_elevation_mode == ArmoverSidewallElevationMode.MATCH_TEE)
            {
                bend_length = (sprinkler_origin.Z - main_origin.Z) / vertical_direction.Z;
                if (bend_length < 0)
                    return null;
            }
            else if (arm_opt.sidewall_elevation_mode == ArmoverSidewallElevationMode.D_DIMENSION || arm_opt.use_elevation)
            {
                double max_height = arm_opt.armover_elevation;
                try
                {
                    max_height = ((Level)doc.GetElement(sprinkler.LevelId)).Elevation + arm_opt.armover_elevation;
                }
                catch
                {
                }

                bend_length = (max_height - main_origin.Z) / vertical_direction.Z;
                if (bend_length < 0)
                    return null;
            }

            return main_origin.Add(vertical_direction.Multiply(bend_length));
        }

        /// <summary>
        /// Builds a sidewall branch: an optional vertical leg for the up and down strategies, then
        /// a horizontal run at the bend height toward the sprinkler. The sprinkler is turned to
        /// face back along the run before it is attached. Returns the pipe joined to the main, the
        /// vertical leg if one was made, else the run. Returns null without a free sprinkler
        /// connector, an unreachable bend or a zero-length run.
        /// </summary>
        public static Pipe createSidewall(Document doc, Pipe last_pipe, Pipe new_pipe, FamilyInstance sprinkler, XYZ main_origin, PipeAttributes pipe_attr, ArmoverOptions arm_opt, bool connect_branch = true)
        {
            Connector unconnected = ConnectorUtilities.getUnconnectedSprinklerConnector(sprinkler);
            if (unconnected == null)
                return null;

            XYZ sprinkler_origin = unconnected.Origin;
            XYZ branch_direction = getSidewallBranchDirection(pipe_attr, main_origin, sprinkler_origin, sprinkler);
            XYZ route_start = main_origin;
            Pipe vertical_pipe = null;

            if (arm_opt.SidewallHasVerticalOffset())
            {
                XYZ vertical_direction = arm_opt.strategy == ArmoverStrategy.SIDEWALL_DOWN_OVER ? pipe_attr.normal_direction.Negate() : pipe_attr.normal_direction;
                XYZ over_origin = getFixedSidewallBend(doc, sprinkler, sprinkler_origin, main_origin, vertical_direction, arm_opt);
                if (over_origin == null)
                    return null;

                // A bend within 0.001 of main_origin makes no vertical pipe, so the route starts
                // at the main as for a direct sidewall.
                if (main_origin.DistanceTo(over_origin) > 0.001)
                {
                    vertical_pipe = FittingUtilities.createPipe(doc, last_pipe.Id, main_origin, over_origin);
                    vertical_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);
                    route_start = over_origin;
                }
            }

            XYZ route_end = sprinkler_origin;
            // For sidewall options the run keeps route_start's height. Its length is the
            // sprinkler's plan offset measured along branch_direction, or fixed_drop. Example:
            // route_start (0,0,10), sprinkler (3,1,9) and branch (1,0,0) give on_run 3 and
            // route_end (3,0,10), so the sprinkler is later moved 1 up and 1 across. An offset
            // lying wholly across branch_direction uses its full plan length instead.
            if (arm_opt.IsSidewall())
            {
                XYZ horizontal_offset = new XYZ(sprinkler_origin.X - route_start.X, sprinkler_origin.Y - route_start.Y, 0);
                double on_run = Math.Abs(horizontal_offset.DotProduct(branch_direction));
                if (on_run < 0.0001 && horizontal_offset.GetLength() > 0.0001)
                    on_run = horizontal_offset.GetLength();

                if (arm_opt.use_fixed_drop)
                    route_end = route_start.Add(branch_direction.Multiply(arm_opt.fixed_drop));
                else
                    route_end = route_start.Add(branch_direction.Multiply(on_run));
            }

            XYZ route_offset = route_end.Subtract(route_start);
            // Nothing usable remains, so the vertical leg made above is removed and null is
            // returned.
            if (route_offset.GetLength() < 0.0001)
            {
                if (vertical_pipe != null)
                    doc.Delete(vertical_pipe.Id);
                return null;
            }

            Pipe route_pipe = FittingUtilities.createPipe(doc, last_pipe.Id, route_start, route_end);
            // The sprinkler-sized run only shapes an elbow, and that needs a vertical leg to turn
            // from, so direct sidewalls always attach to the run itself.
            bool use_sprinkler_diameter_for_elbow = arm_opt.connect_sprinkler_to_elbow && arm_opt.SidewallHasVerticalOffset() && vertical_pipe != null;
            if (use_sprinkler_diameter_for_elbow)
                route_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(unconnected.Radius * 2);
            else
                route_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(arm_opt.arm_diam);

            FamilyInstance bend = null;
            // The branch is joined at the first pipe from the main, and the bend elbow is kept for
            // the elbow connection below.
            if (vertical_pipe != null)
            {
                if (connect_branch)
                    connectRoutePipeToBranch(doc, last_pipe, new_pipe, vertical_pipe, main_origin, pipe_attr);
                bend = FittingUtilities.createElbow(doc, vertical_pipe, route_pipe);
            }
            else if (connect_branch)
            {
                connectRoutePipeToBranch(doc, last_pipe, new_pipe, route_pipe, main_origin, pipe_attr);
            }

            // The run direction reversed in plan points from the sprinkler back toward the main,
            // so the connector is turned to face the run's end. A vertical run gives null, and
            // then no turn is made.
            XYZ final_branch_direction = flattenAndNormalize(route_offset.Negate());
            if (arm_opt.angle_spk)
                rotateSprinklerConnectorTo(doc, sprinkler, final_branch_direction);

            // Deleting the run leaves the bend's open end at route_end. The free connector is
            // re-read after the turn, then faced to that elbow end and joined. If either connector
            // is missing, the sprinkler stays unconnected and the vertical leg is still returned.
            if (use_sprinkler_diameter_for_elbow && bend != null)
            {
                doc.Delete(route_pipe.Id);

                unconnected = ConnectorUtilities.getUnconnectedSprinklerConnector(sprinkler);
                Connector bend_closest = ConnectorUtilities.getClosestConnector(bend, route_end, true);
                if (unconnected == null || bend_closest == null)
                    return vertical_pipe ?? route_pipe;

                rotateSprinklerConnectorToFitting(doc, sprinkler, unconnected, bend_closest);
                ConnectorUtilities.moveAndConnectConnector(doc, bend_closest, unconnected, true);
            }
            else
            {
                // Otherwise the connector is moved onto route_end and connectSpk joins it to the
                // run.
                moveSprinklerConnectorTo(doc, sprinkler, route_end);
                FittingUtilities.connectSpk(doc, route_pipe, sprinkler);
            }

            return vertical_pipe ?? route_pipe;
        }

        /// <summary>
        /// Plan side a non-sidewall flex over leg heads to. Unlike getSidewallBranchDirection, it
        /// ignores the sprinkler's connector and uses +flat_inter_flip when the sprinkler is
        /// straight above or below.
        /// </summary>
        private static XYZ getOverDirection(PipeAttributes pipe_attr, XYZ from_origin, XYZ spk_origin)
        {
            XYZ toward_spk = new XYZ(spk_origin.X - from_origin.X, spk_origin.Y - from_origin.Y, 0);
            if (toward_spk.GetLength() > 0.0001 && toward_spk.DotProduct(pipe_attr.flat_inter_flip) < 0)
                return pipe_attr.flat_inter_flip.Negate().Normalize();
            return pipe_attr.flat_inter_flip.Normalize();
        }

        /// <summary>
        /// Missing endpoints or a length under 0.001 give null instead of a pipe; createFlexArmover
        /// relies on this to skip zero-length segments.
        /// </summary>
        private static Pipe createFlexHardPipe(Document doc, Pipe template_pipe, XYZ start, XYZ end, double diameter)
        {
            if (start == null || end == null || start.DistanceTo(end) < 0.001)
                return null;

            Pipe pipe = FittingUtilities.createPipe(doc, template_pipe.Id, start, end);
            pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
            return pipe;
        }

        /// <summary>
        /// An elbow is made only when both pipes exist, so the first segment of a route gets none.
        /// </summary>
        private static void connectPipeSequence(Document doc, Pipe first_pipe, Pipe second_pipe)
        {
            if (first_pipe != null && second_pipe != null)
                FittingUtilities.createElbow(doc, first_pipe, second_pipe);
        }

        /// <summary>
        /// Joins the hose end that lies within 0.001 of the sprinkler connector. RUN_OUT places a
        /// transition fitting when the radii differ by more than 0.001, or a union otherwise; other
        /// types connect the two directly. Reference connectors are skipped and only the first
        /// match is used, so with no match nothing is joined.
        /// </summary>
        private static void connectFlexToSprinkler(Document doc, FlexPipe flex_pipe, FamilyInstance sprinkler, ArmoverOptions arm_opt)
        {
            if (arm_opt.flex_sprinkler_connection_type == ArmoverFlexSprinklerConnectionType.RUN_OUT)
            {
                ConnectorSetIterator iter = flex_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                Connector spk_con = ConnectorUtilities.getSprinklerConnector(sprinkler);
                while (iter.MoveNext())
                {
                    Connector flex_con = (Connector)iter.Current;
                    if (flex_con.ConnectorType == ConnectorType.Reference)
                        continue;

                    if (flex_con.Origin.DistanceTo(spk_con.Origin) < 0.001)
                    {
                        if (Math.Abs(spk_con.Radius - flex_con.Radius) > 0.001)
                            doc.Create.NewTransitionFitting(flex_con, spk_con);
                        else
                            doc.Create.NewUnionFitting(flex_con, spk_con);
                        break;
                    }
                }
            }
            else
            {
                Connector spk_con = ConnectorUtilities.getSprinklerConnector(sprinkler);
                ConnectorSetIterator iter = flex_pipe.ConnectorManager.UnusedConnectors.ForwardIterator();
                while (iter.MoveNext())
                {
                    Connector flex_con = (Connector)iter.Current;
                    if (flex_con.ConnectorType == ConnectorType.Reference)
                        continue;

                    if (flex_con.Origin.DistanceTo(spk_con.Origin) < 0.001)
                    {
                        flex_con.ConnectTo(spk_con);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Joins the last hard pipe to the hose start at handoff_origin. For ELBOW, a temporary
        /// pipe at least one inch long is drawn along flex_direction so an elbow can be built off
        /// hard_pipe. That pipe is then deleted, and the elbow's open connector nearest the handoff
        /// is joined to the hose. Other types put a union between pipe and hose. Nothing happens
        /// when either end connector is missing.
        /// </summary>
        private static void connectFlexHandoff(Document doc, Pipe hard_pipe, Pipe template_pipe, FlexPipe flex_pipe, XYZ handoff_origin, XYZ flex_direction, ArmoverOptions arm_opt)
        {
            Connector hard_con = ConnectorUtilities.getClosestPipeConnector(hard_pipe, handoff_origin);
            Connector flex_con = ConnectorUtilities.getClosestConnector(flex_pipe, handoff_origin, true);
            if (hard_con == null || flex_con == null)
                return;

            if (arm_opt.flex_handoff_type == ArmoverFlexHandoffType.ELBOW)
            {
                XYZ elbow_end = handoff_origin.Add(flex_direction.Normalize().Multiply(Math.Max(arm_opt.flex_segment_3, 1.0 / 12.0)));
                Pipe elbow_pipe = createFlexHardPipe(doc, template_pipe, handoff_origin, elbow_end, arm_opt.arm_diam);
                if (elbow_pipe == null)
                    return;

                FamilyInstance elbow = FittingUtilities.createElbow(doc, hard_pipe, elbow_pipe);
                doc.Delete(elbow_pipe.Id);
                if (elbow == null)
                    return;

                Connector elbow_con = ConnectorUtilities.getClosestConnector(elbow, handoff_origin, true);
                if (elbow_con != null)
                    elbow_con.ConnectTo(flex_con);
                return;
            }

            doc.Create.NewUnionFitting(hard_con, flex_con);
        }

        /// <summary>
        /// With an ELBOW handoff, strategies whose route ends in a turn skip the last hard pipe,
        /// and the handoff elbow makes that turn. Drops and SIDEWALL_FLEX_DIRECT_PIPE end straight,
        /// so they are not listed.
        /// </summary>
        private static bool shouldSkipFinalHardPipeForFlexElbow(ArmoverOptions arm_opt)
        {
            if (arm_opt.flex_handoff_type != ArmoverFlexHandoffType.ELBOW)
                return false;

            return arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN ||
                arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER;
        }

        /// <summary>
        /// Creates the hose from the sprinkler connector to handoff_origin through four points.
        /// They are the connector, a point 4 inches out along its Z axis, a point 4 inches from
        /// handoff_origin along handoff_direction, and handoff_origin. The end tangents come from
        /// the same two directions. Returns null without a sprinkler connector or flex type. The
        /// level comes from the main pipe, or from the sprinkler when the main has none.
        /// </summary>
        private static FlexPipe createFlexToSprinkler(Document doc, Pipe branch_pipe, FamilyInstance sprinkler, XYZ handoff_origin, XYZ handoff_direction, ArmoverOptions arm_opt)
        {
            Connector sprinkler_con = ConnectorUtilities.getSprinklerConnector(sprinkler);
            if (sprinkler_con == null || arm_opt.flex_pipe_type_id == ElementId.InvalidElementId)
                return null;

            ElementId level_id = ((Element)branch_pipe).LevelId;
            if (level_id == ElementId.InvalidElementId)
                level_id = sprinkler.LevelId;

            XYZ start = sprinkler_con.Origin;
            XYZ second_point = start.Add(sprinkler_con.CoordinateSystem.BasisZ.Multiply(1.0 / 3.0));
            XYZ fourth_point = handoff_origin.Add(handoff_direction.Normalize().Multiply(1.0 / 3.0));

            FlexPipe flex_pipe = FlexPipe.Create(
                doc,
                branch_pipe.get_Parameter(BuiltInParameter.RBS_PIPING_SYSTEM_TYPE_PARAM).AsElementId(),
                arm_opt.flex_pipe_type_id,
                level_id,
                sprinkler_con.CoordinateSystem.BasisZ,
                handoff_direction.Normalize(),
                new System.Collections.Generic.List<XYZ>() { start, second_point, fourth_point, handoff_origin });

            // DIRECT sizes the hose to the sprinkler connector's diameter; any other connection
            // type uses flex_diameter.
            double flex_pipe_diameter = arm_opt.flex_sprinkler_connection_type == ArmoverFlexSprinklerConnectionType.DIRECT ? sprinkler_con.Radius * 2 : arm_opt.flex_diameter;
            flex_pipe.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(flex_pipe_diameter);
            flex_pipe.get_Parameter(BuiltInParameter.RBS_FABRICATION_PART_BEND_DEGREE).Set(3);
            return flex_pipe;
        }

        /// <summary>
        /// Lays up to three hard segments from main_origin by flex strategy, joins the first to the
        /// main, then runs a hose from the last segment's end to the sprinkler. Example:
        /// PENDENT_FLEX_UP_OVER_DOWN with a union handoff lays up, over, then down. With an ELBOW
        /// handoff the down segment is dropped and the handoff elbow turns down instead. Returns
        /// the first hard segment, or null when nothing could be started.
        /// </summary>
        public static Pipe createFlexArmover(Document doc, Pipe last_pipe, Pipe new_pipe, FamilyInstance sprinkler, XYZ main_origin, PipeAttributes pipe_attr, ArmoverOptions arm_opt, bool connect_branch = true)
        {
            if (arm_opt.flex_pipe_type_id == ElementId.InvalidElementId)
                return null;

            Connector unconnected = ConnectorUtilities.getUnconnectedSprinklerConnector(sprinkler);
            if (unconnected == null)
                return null;

            XYZ spk_origin = unconnected.Origin;
            XYZ current = main_origin;
            Pipe first_pipe = null;
            Pipe previous_pipe = null;
            Pipe current_pipe = null;
            XYZ handoff_direction = null;
            int segment_index = 0;

            // Appends one segment from current along direction, with its length taken from
            // flex_segment_1, 2 or 3 by how many segments exist so far. It elbows the segment to
            // the previous one and advances current. A zero-length segment is skipped without
            // raising the count, so the next segment reuses that length setting.
            Action<XYZ> addHardSegment = (XYZ direction) =>
            {
                double length = segment_index == 0 ? arm_opt.flex_segment_1 : (segment_index == 1 ? arm_opt.flex_segment_2 : arm_opt.flex_segment_3);
                XYZ end = current.Add(direction.Normalize().Multiply(length));
                current_pipe = createFlexHardPipe(doc, last_pipe, current, end, arm_opt.arm_diam);
                if (current_pipe == null)
                    return;

                if (first_pipe == null)
                    first_pipe = current_pipe;

                connectPipeSequence(doc, previous_pipe, current_pipe);
                previous_pipe = current_pipe;
                current = end;
                segment_index++;
            };

            // Initial vertical leg: down for PENDENT_FLEX_DROP and the down strategies, up for
            // UPRIGHT_FLEX_DROP and the up strategies. PENDENT_FLEX_OVER_DOWN,
            // UPRIGHT_FLEX_OVER_UP and SIDEWALL_FLEX_DIRECT_PIPE start with the over leg.
            if (arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_DROP)
                addHardSegment(pipe_attr.normal_direction.Negate());
            else if (arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_DROP)
                addHardSegment(pipe_attr.normal_direction);
            else if (arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN ||
                arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER)
                addHardSegment(pipe_attr.normal_direction);
            else if (arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER)
                addHardSegment(pipe_attr.normal_direction.Negate());

            bool skip_final_over_pipe = shouldSkipFinalHardPipeForFlexElbow(arm_opt);

            if (arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN ||
                arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP ||
                arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE ||
                arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_UP_OVER ||
                arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_DOWN_OVER)
            {
                // The side is judged from the current segment end, not from main_origin. For
                // sidewall up and down with an ELBOW handoff, the over leg is not built. Its
                // direction becomes the handoff direction, so the elbow turns toward the sprinkler
                // side.
                XYZ over_direction = arm_opt.IsSidewall() ? getSidewallBranchDirection(pipe_attr, current, spk_origin, sprinkler) : getOverDirection(pipe_attr, current, spk_origin);
                if (skip_final_over_pipe && arm_opt.IsSidewall())
                    handoff_direction = over_direction;
                else
                    addHardSegment(over_direction);
            }

            // The final vertical leg exists only for pendent and upright over strategies, and only
            // when no elbow handoff replaces it.
            if (!skip_final_over_pipe)
            {
                if (arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN ||
                    arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN)
                    addHardSegment(pipe_attr.normal_direction.Negate());
                else if (arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP ||
                    arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP ||
                    arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP)
                    addHardSegment(pipe_attr.normal_direction);
            }

            // A strategy outside the flex list, for example use_flex_armover with a rigid
            // strategy, adds no segment and gets null here.
            if (first_pipe == null || previous_pipe == null)
                return null;

            if (connect_branch)
                connectRoutePipeToBranch(doc, last_pipe, new_pipe, first_pipe, main_origin, pipe_attr);

            // By default the hose leaves along the last segment, from its start to current. With a
            // skipped final pipe it leaves in the direction that pipe would have taken. A zero
            // direction falls back to pointing at the sprinkler, then to flat_inter_flip.
            XYZ movementDirection = current.Subtract(((LocationCurve)previous_pipe.Location).Curve.Evaluate(0, true));
            if (skip_final_over_pipe)
            {
                if (handoff_direction != null)
                    movementDirection = handoff_direction;
                else if (arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN || arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_UP_OVER_DOWN)
                    movementDirection = pipe_attr.normal_direction.Negate();
                else if (arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP || arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_UP_OVER_UP || arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_DOWN_OVER_UP)
                    movementDirection = pipe_attr.normal_direction;
            }
            if (movementDirection.GetLength() < 0.0001)
                movementDirection = spk_origin.Subtract(current);
            if (movementDirection.GetLength() < 0.0001)
                movementDirection = pipe_attr.flat_inter_flip;

            // If the hose can't be made, the hard segments stay in the model and the first one is
            // still returned.
            FlexPipe flex_pipe = createFlexToSprinkler(doc, last_pipe, sprinkler, current, movementDirection, arm_opt);
            if (flex_pipe == null)
                return first_pipe;

            connectFlexHandoff(doc, previous_pipe, last_pipe, flex_pipe, current, movementDirection, arm_opt);
            connectFlexToSprinkler(doc, flex_pipe, sprinkler, arm_opt);
            return first_pipe;
        }

        /// <summary>
        /// Point on the main's line where a sprinkler's branch should leave, or null when the
        /// layout can't serve that sprinkler. The point is not clamped to the pipe's ends, so it
        /// can lie beyond pipe_end or before pipe_origin; mapTees records that through a signed
        /// distance.
        /// </summary>
        public static XYZ getTeeOrigin(PipeAttributes pipe_attr, FamilyInstance sprinkler, ArmoverOptions arm_opt)
        {
            XYZ tee_origin = null;
            XYZ spk_origin = ConnectorUtilities.getSprinklerConnectorOrigin(sprinkler);
            double height_offset = arm_opt.UsesLegacyArmover() ? arm_opt.armover_offset : 0;

            XYZ spk_rel = spk_origin.Subtract(pipe_attr.pipe_origin);
            // Plan projection first crosses the main's plan line with a line through the
            // sprinkler's plan spot running across the main. A vertical line through that crossing
            // then meets the real, possibly sloped, main. A vertical main has no plan direction
            // and gives null.
            if (arm_opt.UsesFlatProjection())
            {
                XYZ flat_dir = pipe_attr.pipe_direction.Subtract(new XYZ(0, 0, pipe_attr.pipe_direction.Z));
                if (flat_dir.GetLength() < 0.0001)
                    return null;

                XYZ vertical_spot = new XYZ(spk_origin.X, spk_origin.Y, pipe_attr.pipe_origin.Z);
                XYZ intersect_for_tee_origin = LineUtilities.getIntersect(pipe_attr.pipe_origin, flat_dir, vertical_spot, pipe_attr.flat_inter_flip);
                if (intersect_for_tee_origin == null)
                    return null;

                tee_origin = LineUtilities.getIntersect(pipe_attr.pipe_origin, pipe_attr.pipe_direction, intersect_for_tee_origin, new XYZ(0, 0, 1));
            }
            else
            {
                // Perpendicular 3D projection; pipe_direction has unit length, so the dot product
                // is the distance along the pipe. Example: origin (0,0,10), direction (1,0,0) and
                // sprinkler (4,2,8) give dot 4 and a tee at (4,0,10).
                double dot_product = spk_rel.DotProduct(pipe_attr.pipe_direction);
                tee_origin = pipe_attr.pipe_origin.Add(pipe_attr.pipe_direction.Multiply(dot_product));
            }
            if (tee_origin == null)
                return null;

            // The filter is skipped for ignore_height, fixed drops and sidewalls. It rejects a
            // sprinkler within one inch of the tee height plus height_offset, and a pendent above
            // that height. It also rejects an upright below the tee itself, unless the strategy is
            // UPRIGHT_DOWN_OVER_UP. Example: a tee at Z 10 with offset 0 and a pendent at 9.95
            // gives a gap of 0.05 and is rejected; at 9 it passes.
            double height_diff = Math.Abs(spk_origin.Z - (tee_origin.Z + height_offset));
            if (!arm_opt.ignore_height && !arm_opt.use_fixed_drop && !arm_opt.IsSidewall())
            { // sidewall layouts are not filtered by height
                if (height_diff <= 1 / 12d && height_diff >= -1 / 12d)
                {
                    // <= 1 inch height is a ERROR
                    return null;
                }
                if (ConnectorUtilities.isPendent(sprinkler) && spk_origin.Z > tee_origin.Z + height_offset)
                {
                    // invalid armover strategy
                    return null;
                }
                // keep in mind armover height offset doesnt affect the height requirement
                if (ConnectorUtilities.isUpright(sprinkler) && arm_opt.strategy != ArmoverStrategy.UPRIGHT_DOWN_OVER_UP && spk_origin.Z < tee_origin.Z)
                {
                    // invalid armover strategy
                    return null;
                }
            }
            if (tee_origin != null)
                return tee_origin;
            return null;
        }

        /// <summary>
        /// For each sprinkler with a tee point, stores the point and a signed distance from
        /// pipe_origin, replacing any entry for the same id. It also widens max_length and
        /// min_length. The distance is negative when the point is nearer test_negative than
        /// pipe_origin, which holds for points more than half an inch behind the start. Sprinklers
        /// with no tee point get no entry. The foreach casts every element to FamilyInstance, so
        /// any other element type throws.
        /// </summary>
        public static void mapTees(ref PipeAttributes pipe_attr, ref IList<Element> sprinklers, ref ArmoverOptions arm_opt, ref Dictionary<ElementId, XYZ> associated_origins, ref Dictionary<ElementId, double> associated_distances)
        {
            // maps tee origins for sprinklers and updates max_length
            foreach (FamilyInstance e in sprinklers)
            {
                XYZ tee_origin = getTeeOrigin(pipe_attr, e, arm_opt);
                if (tee_origin != null)
                {
                    associated_origins[e.Id] = tee_origin;
                    double distance_to = tee_origin.DistanceTo(pipe_attr.pipe_origin);
                    if (tee_origin.DistanceTo(pipe_attr.test_negative) < distance_to)
                        distance_to *= -1;
                    associated_distances[e.Id] = distance_to;
                    if (distance_to > pipe_attr.max_length)
                        pipe_attr.max_length = distance_to;
                    if (distance_to < pipe_attr.min_length)
                        pipe_attr.min_length = distance_to;
                }
            }
            
            // When the farthest tee lies past the current length, only the stored pipe_end moves,
            // to one foot beyond that tee. Example: old_length 20 and max_length 23.5 put pipe_end
            // 24.5 along pipe_direction.
            if (pipe_attr.max_length > pipe_attr.old_length)
            { // extend pipe if needed
                pipe_attr.pipe_end = pipe_attr.pipe_origin.Add(pipe_attr.pipe_direction.Multiply(pipe_attr.max_length + 1));
            }
        }

        /// <summary>
        /// Plan direction of the first leg from main_origin, for strategies whose first leg is
        /// horizontal. Rigid over strategies aim straight at the sprinkler in plan. Sidewalls use
        /// the sidewall side rule and flex over strategies use getOverDirection. Any other strategy
        /// gives null, as does a missing free connector or a rigid over sprinkler straight above or
        /// below main_origin.
        /// </summary>
        public static XYZ getBackToBackFirstRouteDirection(PipeAttributes pipe_attr, FamilyInstance sprinkler, XYZ main_origin, ArmoverOptions arm_opt)
        {
            Connector unconnected = ConnectorUtilities.getUnconnectedSprinklerConnector(sprinkler);
            if (unconnected == null)
                return null;

            XYZ spk_origin = unconnected.Origin;
            if (arm_opt.strategy == ArmoverStrategy.PENDENT_OVER_DOWN || arm_opt.strategy == ArmoverStrategy.UPRIGHT_OVER_UP)
            {
                XYZ toward_spk = new XYZ(spk_origin.X - main_origin.X, spk_origin.Y - main_origin.Y, 0);
                if (toward_spk.GetLength() > 0.0001)
                    return toward_spk.Normalize();
            }
            else if (arm_opt.strategy == ArmoverStrategy.SIDEWALL_DIRECT_PIPE)
            {
                return getSidewallBranchDirection(pipe_attr, main_origin, spk_origin, sprinkler);
            }
            else if (arm_opt.strategy == ArmoverStrategy.PENDENT_FLEX_OVER_DOWN || arm_opt.strategy == ArmoverStrategy.UPRIGHT_FLEX_OVER_UP)
            {
                return getOverDirection(pipe_attr, main_origin, spk_origin);
            }
            else if (arm_opt.strategy == ArmoverStrategy.SIDEWALL_FLEX_DIRECT_PIPE)
            {
                return getSidewallBranchDirection(pipe_attr, main_origin, spk_origin, sprinkler);
            }

            return null;
        }

        /// <summary>
        /// Each non-null direction above is built with zero Z, so this comes down to whether such a
        /// first leg was found.
        /// </summary>
        public static bool hasBackToBackOverFirstRoute(PipeAttributes pipe_attr, FamilyInstance sprinkler, XYZ main_origin, ArmoverOptions arm_opt)
        {
            XYZ direction = getBackToBackFirstRouteDirection(pipe_attr, sprinkler, main_origin, arm_opt);
            return direction != null && Math.Abs(direction.Z) < 0.001;
        }
    }
    
}
