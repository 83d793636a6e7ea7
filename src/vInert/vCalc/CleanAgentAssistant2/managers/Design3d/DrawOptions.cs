using System.Collections.Generic;
using System.ComponentModel;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    /// <summary>
    /// Drawing settings of the 3D pipe view, shared by every pipe and node. Each change is
    /// announced, so that the open view rebuilds the nodes or the labels it touches.
    /// </summary>
    static class DrawOptions {
        public static event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Unit vectors of the pipe table's directions (Ausrichtung), numbered as on a keypad: 6 and 4
        /// along X, 8 and 2 along Y, 9 and 3 along Z.
        /// </summary>
        public static readonly Dictionary<int, Vector3> VDirections = new Dictionary<int, Vector3> {
            { 6, Vector3.UnitX }, { 4, -Vector3.UnitX }, { 8, Vector3.UnitY }, { 2, -Vector3.UnitY }, { 9, Vector3.UnitZ }, { 3, -Vector3.UnitZ }
        };

        static string nodeSize = "Normal";
        /// <summary>A key of ProxyOptions.NodeSizes.</summary>
        public static string NodeSize { get { return nodeSize; } set { set(ref nodeSize, value); } }

        static int textSize = 12;
        public static int TextSize { get { return textSize; } set { set(ref textSize, value); } }

        static float offsetXY = 0.25f;
        /// <summary>How far a label stands off its pipe or node along X and Y, in feet.</summary>
        public static float OffsetXY { get { return offsetXY; } set { set(ref offsetXY, value); } }

        static float offsetZ = 0.25f;
        public static float OffsetZ { get { return offsetZ; } set { set(ref offsetZ, value); } }

        static bool showDiameter = true;
        public static bool ShowDiameter { get { return showDiameter; } set { set(ref showDiameter, value); } }

        static bool showLength = true;
        public static bool ShowLength { get { return showLength; } set { set(ref showLength, value); } }

        static void set<T>(ref T field, T value, [CallerMemberName] string name = null) {
            if (EqualityComparer<T>.Default.Equals(field, value)) {
                return;
            }
            field = value;
            PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(name));
        }
    }
}
