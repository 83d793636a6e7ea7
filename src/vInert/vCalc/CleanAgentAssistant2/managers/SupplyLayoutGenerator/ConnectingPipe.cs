/*
 * Builds and redraws the green tube mesh that joins one manifold group to the next, or that runs
 * from a single group to a pressure-reducer stub. Each pipe registers itself on its groups. The
 * groups' ConnectedFromPipe links then form a chain that UpdateConnectToOffset walks, handing each
 * pipe's TotalOffset to the next pipe as its start offset. updatePoints turns an offset into the
 * two endpoints and BankTransform.OffsetY, and draw rebuilds Geometry from those endpoints; every
 * constructor and update path calls them in that order.
 */
using System.Numerics;
using System.Windows.Media.Media3D;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Geometry;
using HelixToolkit.SharpDX;

namespace vCalc.CleanAgentAssistant2.managers.SupplyLayoutGenerator
{
    internal class ConnectingPipe : MeshGeometryModel3D
    {
        public bool RoutesToPressureReducer;

        /// <summary>
        /// Setting spacing recomputes this pipe from its current start offset and pushes the new
        /// end offset down the chain. Values not greater than the group's row count (doubled for
        /// double racking) are ignored; with 3 double-racked rows, 6 is dropped and 7 is applied.
        /// </summary>
        public float Spacing 
        { 
            get { return spacing; } 
            set 
            {
            // A bank "row" is a full bank
            long total_available_rows = 1L;
                if (ConnectFromMG != null)
                {
                    if (ConnectFromMG.RackingTypeE == ManifoldConstants.RackingType.DOUBLE)
                    {
                        total_available_rows = ConnectFromMG.Rows * 2;
                    }
                    else
                    {
                        total_available_rows = ConnectFromMG.Rows;
                    }
                }

                if (value > total_available_rows)
                {
                    // A spacing change could impact another connecting pipe
                    float existing_offset = (float)BankTransform.OffsetY - spacing;
                    // The start offset is read from OffsetY with the old spacing before it is
                    // overwritten: OffsetY 8 with old spacing 5 gives 3, so a new spacing of 7
                    // puts the far end at 10.
                    this.spacing = value;
                    UpdateConnectToOffset(existing_offset);
                }
            } 
        }

        private Vector3 connect_from;
        public ManifoldGroup ConnectFromMG;

        private Vector3 connect_to;
        public ManifoldGroup ConnectToMG;

        private float spacing = 5;

        /// <summary>
        /// Holds the far end's offset on Y; Update and the Spacing setter subtract spacing from it
        /// to recover the start offset.
        /// </summary>
        public TranslateTransform3D BankTransform = new TranslateTransform3D(0, 0, 0);

        public float PressureReducerPipeLength = 10;

        /// <summary>
        /// Start offset plus spacing, the offset at which this pipe meets ConnectToMG; it stays 0
        /// for a pressure-reducer-only pipe.
        /// </summary>
        public float TotalOffset = 0;
        public double TotalLength
        {
            get 
            {
                return Vector3.Distance(connect_to, connect_from);
            }
        }

        // Constructor used to connect 2 ManifoldGroups
        public ConnectingPipe(ManifoldGroup connect_from, ManifoldGroup connect_to, float existing_offset, bool pr_connector
            , float pressure_reducer_pipe_length, float spacing = 5)
        {
            this.spacing = spacing;

            RoutesToPressureReducer = pr_connector;
            PressureReducerPipeLength = pressure_reducer_pipe_length;

            ConnectFromMG = connect_from;
            ConnectToMG = connect_to;

            // These back-links let UpdateConnectToOffset find the next pipe in the chain through
            // ConnectToMG.
            connect_to.ConnectedToPipe = this;
            connect_from.ConnectedFromPipe = this;

            Material = DiffuseMaterials.Green;

            updatePoints(existing_offset);
            draw();
        }

        // Constructor used to connect a ManifoldGroup to a PressureReducer
        public ConnectingPipe(ManifoldGroup connect_from
            , float pressure_reducer_pipe_length, float spacing = 5)
        {
            this.spacing = spacing;

            RoutesToPressureReducer = true;
            PressureReducerPipeLength = pressure_reducer_pipe_length;

            ConnectFromMG = connect_from;

            connect_from.ConnectedFromPipe = this;

            Material = DiffuseMaterials.Green;

            // With no target group, spacing is not added and BankTransform keeps its zero offset;
            // the end point comes from the racking branch of updatePoints.
            updatePoints(0, false);
            draw();
        }

        /// <summary>
        /// With a target group, connect_from sits at existing_offset on ConnectFromMG and
        /// connect_to at existing_offset plus spacing on ConnectToMG; offset 3 with spacing 5 gives
        /// TotalOffset 8.
        /// </summary>
        private void updatePoints(float existing_offset, bool add_spacing = true)
        {
            TotalOffset = existing_offset;

            if (add_spacing)
            {
                TotalOffset = TotalOffset + spacing;
            }

            if (ConnectToMG != null)
            {
                connect_from = ConnectFromMG.GetOffsetConnectorOrigin(existing_offset);
                connect_to = ConnectToMG.GetOffsetConnectorOrigin(TotalOffset);

                BankTransform.OffsetY = TotalOffset;
            }
            else
            {
                connect_from = ConnectFromMG.GetOffsetConnectorOrigin(0);
                // Double racking spans the group itself: 2 rows put the end at offset 2 -
                // 0.9874548 ≈ 1.0125, while other counts scale, so 4 rows give about 3.95.
                if (ConnectFromMG.RackingTypeE == ManifoldConstants.RackingType.DOUBLE)
                {
                    // Hard coded the centerline distance of a manifold bank in a double pair.
                    if (ConnectFromMG.Rows == 2)
                    {
                        connect_to = ConnectFromMG.GetOffsetConnectorOrigin(ConnectFromMG.Rows - 0.9874548F);
                    }
                    else
                    {
                        connect_to = ConnectFromMG.GetOffsetConnectorOrigin(ConnectFromMG.Rows * 0.9874548F);
                    }
                }
                else
                {
                    // A zero-length pipe makes draw skip the main tube, so only a reducer stub can
                    // appear.
                    connect_to = connect_from;
                }
            }

        }

        /// <summary>
        /// Each downstream pipe starts where this one ends, and the recursion stops at a group with
        /// no outgoing pipe.
        /// </summary>
        public void UpdateConnectToOffset(float existing_offset)
        {
            updatePoints(existing_offset);

            draw();

            if (ConnectToMG != null)
            {
                if (ConnectToMG.ConnectedFromPipe != null)
                {
                    ConnectToMG.ConnectedFromPipe.UpdateConnectToOffset(TotalOffset);
                }
            }
        }

        /// <summary>
        /// Recomputes from the start offset implied by BankTransform, so endpoints follow moved
        /// groups while offsets stay the same; OffsetY 8 with spacing 5 restarts at 3.
        /// </summary>
        public void Update()
        {
            float existing_offset = (float)BankTransform.OffsetY - spacing;
            updatePoints(existing_offset);
            draw();
        }

        private bool IsValidVector(Vector3 v)
        {
            return !float.IsNaN(v.X) && !float.IsNaN(v.Y) && !float.IsNaN(v.Z) &&
                   !float.IsInfinity(v.X) && !float.IsInfinity(v.Y) && !float.IsInfinity(v.Z);
        }

        /// <summary>
        /// Every path assigns Geometry, using an empty mesh when the inputs are invalid, so an
        /// earlier drawing never lingers.
        /// </summary>
        private void draw()
        {
            var ppMeshBuilder = new MeshBuilder();

            // Guard against invalid connection conditions (negative length, zero length, or NaN/Inf vectors)
            if (!ConnectFromMG.Valid || (ConnectToMG != null && !ConnectToMG.Valid))
            {
                // Don't draw anything - keep geometry empty
                Geometry = Converter.ToMeshGeometry3D(ppMeshBuilder);
                return;
            }

            // Check for invalid vector values
            if (!IsValidVector(connect_from) || !IsValidVector(connect_to))
            {
                Geometry = Converter.ToMeshGeometry3D(ppMeshBuilder);
                return;
            }

            if (connect_from != connect_to)
            {
                ppMeshBuilder.AddPipe(connect_from, connect_to, 0F, 0.9166667F / 4, 32);
            }

            // The stub's Y depends on the layout. A single bank without double racking puts it at
            // the start point, and a single bank with double racking puts it halfway between the
            // endpoints' Y. Any other case puts it half of TotalLength above the start.
            if (RoutesToPressureReducer && ConnectFromMG?.SingleBank == true)
            {
                if (ConnectFromMG.RackingTypeE != ManifoldConstants.RackingType.DOUBLE)
                {
                    var pr_pipe_end = new Vector3(connect_from.X, connect_from.Y, connect_to.Z);
                    // The stub runs toward negative X by PressureReducerPipeLength at the far
                    // end's Z and ends in a sphere of radius 0.4; start X 20 with length 10 puts
                    // the sphere at X 10.
                    var pr_place = new Vector3(connect_from.X - PressureReducerPipeLength, connect_from.Y, connect_to.Z);
                    
                    // A zero stub length makes both points equal and skips the stub.
                    if (IsValidVector(pr_pipe_end) && IsValidVector(pr_place) && pr_pipe_end != pr_place)
                    {
                        ppMeshBuilder.AddPipe(pr_pipe_end, pr_place, 0F, 0.9166667F / 4, 32);
                        ppMeshBuilder.AddSphere(pr_place, 0.4F, 32, 32);
                    }
                }
                else
                {
                    float pr_position_along_pipe = connect_to.Y - connect_from.Y;
                    pr_position_along_pipe = pr_position_along_pipe / 2;

                    Vector3 pr_pipe_end = new Vector3(connect_from.X, connect_from.Y + pr_position_along_pipe, connect_to.Z);
                    Vector3 pr_place = new Vector3(connect_from.X - PressureReducerPipeLength, connect_from.Y  + pr_position_along_pipe, connect_to.Z);
                    
                    if (IsValidVector(pr_pipe_end) && IsValidVector(pr_place) && pr_pipe_end != pr_place)
                    {
                        ppMeshBuilder.AddPipe(pr_pipe_end, pr_place, 0F, 0.9166667F / 4, 32);
                        ppMeshBuilder.AddSphere(pr_place, 0.4F, 32, 32);
                    }
                }
            }
            else if (RoutesToPressureReducer)
            {
                // Half of TotalLength is the Y step; start Y 3 and end Y 8 on the same X and Z put
                // the stub at Y 5.5.
                var pr_pipe_end = new Vector3(connect_from.X, connect_from.Y + (float)TotalLength / 2, connect_to.Z);
                var pr_place = new Vector3(connect_from.X - PressureReducerPipeLength, connect_from.Y + (float)TotalLength / 2, connect_to.Z);
                
                if (IsValidVector(pr_pipe_end) && IsValidVector(pr_place) && pr_pipe_end != pr_place)
                {
                    ppMeshBuilder.AddPipe(pr_pipe_end, pr_place, 0F, 0.9166667F / 4, 32);
                    ppMeshBuilder.AddSphere(pr_place, 0.4F, 32, 32);
                }
            }

            Geometry = Converter.ToMeshGeometry3D(ppMeshBuilder);
        }
    }
}
