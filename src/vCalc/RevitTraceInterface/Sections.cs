/*
 * Holds one traced pipe section between a start node and an end node, with its labels, length,
 * pipe type, diameter, elevations, attached fittings, a coordinate, an error message and the id of
 * its element. The constructor only copies its arguments into the public fields. The three string
 * properties are set after construction by other code and start as empty strings.
 */
using RevitTraceUtils;
using System.Collections.Generic;

namespace RevitTraceInterface {
    class sections {
        public long start;
        public long end;
        public double length;
        public string pipeType;
        public double diameter;
        public double start_elevation;
        public double end_elevation;
        public double elevation;
        public string startLabel;
        public string endLabel;
        public List<fitting> fittings;
        public double X;
        public double Y;
        public double Z;
        public string ErrMsg;
        /// <summary>
        /// The constructor does not set these three properties, so they read as empty strings,
        /// never null, until a caller assigns them.
        /// </summary>
        public string pipe_component_gid { get; set; } = "";
        public string pipe_fittings_gids { get; set; } = "";
        public string flex { get; set; } = "";
        public long elementId;

        /// <summary>
        /// The parameters come in a different order from the fields: each label follows its node
        /// id. elementId is 0 when it is left out.
        /// </summary>
        public sections(
            long start,
            string startLabel,
            long end,
            string endLabel,
            double length,
            string pipeType,
            double diameter,
            double start_elevation,
            double end_elevation,
            double elevation,
            List<fitting> fittings,
            double x,
            double y,
            double z,
            string errMsg,
            long elementId = 0L
        ) {
            this.start = start;
            this.end = end;
            this.length = length;
            this.pipeType = pipeType;
            this.diameter = diameter;
            this.start_elevation = start_elevation;
            this.end_elevation = end_elevation;
            this.elevation = elevation;
            this.startLabel = startLabel;
            this.endLabel = endLabel;
            // The list reference is stored, not copied, so later changes to the caller's list show
            // up in this section too.
            this.fittings = fittings;
            this.X = x;
            this.Y = y;
            this.Z = z;
            this.ErrMsg = errMsg;
            this.elementId = elementId;
        }
    }
}
