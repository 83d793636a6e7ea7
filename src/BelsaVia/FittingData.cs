/*
 * Plain data holders for a fitting: FittingXYZ keeps three coordinates, and FittingData groups an
 * inlet, an orientation, diameters keyed by DiameterData, a size label and an elbow angle. Size
 * starts as "" and Diameters as an empty dictionary; the other references start null.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BelsaVia
{
    public class FittingXYZ
    {
        public double X;
        public double Y;
        public double Z;
        public FittingXYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

    }
    public class FittingData
    {
        public DiameterData Inlet;
        public FittingXYZ Orientation;
        public DiameterData OrientationLocation;
        public Dictionary<DiameterData, double> Diameters = new Dictionary<DiameterData, double>();
        public string Size = "";
        /// <summary>
        /// for hose adaptor or POC control Elbow 45 angle
        /// </summary>
        public double ElbowAngle;
        public FittingData()
        {

        }
    }
}
