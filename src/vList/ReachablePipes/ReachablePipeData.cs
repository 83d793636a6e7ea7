/*
 * Holds how reachable pipes are shown: the ReachableTypeOperation to apply, an optional colour
 * that may stay null, and a halftone flag that defaults to true.
 */
using System.Windows;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using DorsaNor;
using FenmeRia;
using static FenmeRia.ConnectedPipeUtils;
using static System.Net.Mime.MediaTypeNames;
using Screen = System.Windows.Forms.Screen;

namespace ReachablePipes
{
    public class ReachablePipeData
    {
        public ReachableTypeOperation Method;
        public Color Color;
        public bool Halftone;

        public ReachablePipeData(ReachableTypeOperation method, Color color = null, bool halftone = true)
        {
            Method = method;
            Color = color;
            Halftone = halftone;
        }
    }
}
