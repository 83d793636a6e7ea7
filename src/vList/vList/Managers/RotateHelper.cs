using Autodesk.Revit.DB;
using System;
using System.Windows.Media.Media3D;



namespace vList.Managers
{
    public class RotateHelper
    {
        /// <summary>
        /// Rows are world axes and columns are the basis vectors, so the matrix is the rotation
        /// part of the transform with the origin dropped.
        /// </summary>
        public static double[][] GetTransformMatrix(Transform oldTransform)
        {
            return new double[][]
            {
                new double[] { oldTransform.BasisX.X, oldTransform.BasisY.X, oldTransform.BasisZ.X },
                new double[] { oldTransform.BasisX.Y, oldTransform.BasisY.Y, oldTransform.BasisZ.Y },
                new double[] { oldTransform.BasisX.Z, oldTransform.BasisY.Z, oldTransform.BasisZ.Z }

            };
        }
        // Converts a rotation matrix to an axis + angle representation.
        public static void GetAxisAngleFromMatrix(Transform t, out double angleOfRotation, out Vector3D axisOfRotation)
        {
            double[][] m =GetTransformMatrix(t );
            double angle, x, y, z; // variables for result
            double epsilon = 0.000001; // margin to allow for rounding errors
            double epsilon2 = 0.001; // margin to distinguish between 0 and 180 degrees
            // A symmetric matrix means the angle is 0 or 180 degrees, where the antisymmetric axis
            // formula below gives zero.
            if ((Math.Abs(m[0][1] - m[1][0]) < epsilon) && (Math.Abs(m[0][2] - m[2][0]) < epsilon) && (Math.Abs(m[1][2] - m[2][1]) < epsilon))
            {
                // singularity found
                // first check for identity matrix which must have +1 for all terms
                //  in leading diagonaland zero in other terms
                if ((Math.Abs(m[0][1] + m[1][0]) < epsilon2)
                    && (Math.Abs(m[0][2] + m[2][0]) < epsilon2)
                    && (Math.Abs(m[1][2] + m[2][1]) < epsilon2)
                    && (Math.Abs(m[0][0] + m[1][1] + m[2][2] - 3) < epsilon2))
                {
                    // this singularity is identity matrix so angle = 0
                    angleOfRotation = 0;
                    axisOfRotation = new Vector3D(1, 0, 0); // zero angle, arbitrary axis
                    return;
                }
                // otherwise this singularity is angle = 180
                angle = Math.PI;
                // For a 180 degree rotation the diagonal equals 2*axis squared minus 1, so (m+1)/2
                // gives the squared axis components. E.g. rotation about Z gives zz=1, xx=yy=0.
                double xx = (m[0][0] + 1) / 2;
                double yy = (m[1][1] + 1) / 2;
                double zz = (m[2][2] + 1) / 2;
                double xy = (m[0][1] + m[1][0]) / 4;
                double xz = (m[0][2] + m[2][0]) / 4;
                double yz = (m[1][2] + m[2][1]) / 4;
                // Taking the root of the largest diagonal keeps the divisions below away from
                // near-zero values.
                if ((xx > yy) && (xx > zz))
                { // m[0][0] is the largest diagonal term
                    if (xx < epsilon)
                    {
                        x = 0;
                        y = 0.7071;
                        z = 0.7071;
                    }
                    else
                    {
                        x = Math.Sqrt(xx);
                        y = xy / x;
                        z = xz / x;
                    }
                }
                else if (yy > zz)
                { // m[1][1] is the largest diagonal term
                    if (yy < epsilon)
                    {
                        x = 0.7071;
                        y = 0;
                        z = 0.7071;
                    }
                    else
                    {
                        y = Math.Sqrt(yy);
                        x = xy / y;
                        z = yz / y;
                    }
                }
                else
                { // m[2][2] is the largest diagonal term so base result on this
                    if (zz < epsilon)
                    {
                        x = 0.7071;
                        y = 0.7071;
                        z = 0;
                    }
                    else
                    {
                        z = Math.Sqrt(zz);
                        x = xz / z;
                        y = yz / z;
                    }
                }
                angleOfRotation = angle;
                axisOfRotation = new Vector3D(x, y, z);
                return;
            }
            // as we have reached here there are no singularities so we can handle normally
            double s = Math.Sqrt((m[2][1] - m[1][2]) * (m[2][1] - m[1][2])
                + (m[0][2] - m[2][0]) * (m[0][2] - m[2][0])
                + (m[1][0] - m[0][1]) * (m[1][0] - m[0][1])); // used to normalise
            // Near 0 or 180 degrees s tends to zero; then the axis is left unnormalized rather
            // than divided by zero.
            if (Math.Abs(s) < 0.001) s = 1;
            // prevent divide by zero, should not happen if matrix is orthogonal and should be
            // caught by singularity test above, but I've left it in just in case
            angle = Math.Acos((m[0][0] + m[1][1] + m[2][2] - 1) / 2);
            // Axis from the antisymmetric part, divided by s so that it has unit length.
            x = (m[2][1] - m[1][2]) / s;
            y = (m[0][2] - m[2][0]) / s;
            z = (m[1][0] - m[0][1]) / s;

            angleOfRotation = angle;
            axisOfRotation = new Vector3D(x, y, z);
            return;
        }
    }
}
