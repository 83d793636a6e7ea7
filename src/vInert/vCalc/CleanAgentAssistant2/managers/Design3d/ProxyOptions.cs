/*
 * Exposes the static DrawOptions settings as instance properties for binding, each setter writing
 * straight through to DrawOptions. YesNoValues and NodeSizes return a new dictionary on every
 * read, pairing each choice with its label or size; the NodeSizes keys include the Extra Small and
 * Normal names that PipeNetwork.CheckNodeResize writes into NodeSize.
 */
using System.Collections.Generic;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    class ProxyOptions {
        public Dictionary<bool, string> YesNoValues {
            get { return new Dictionary<bool, string> { { true, "Yes" }, { false, "No" } }; }
        }
        public Dictionary<string, float> NodeSizes {
            get {
                return new Dictionary<string, float> { { "Extra Small", 0.1f }, { "Small", 0.15f }, { "Normal", 0.25f }, { "Big", .35f } };
            }
        }
        public int TextSize {
            get { return DrawOptions.TextSize; }
            set { DrawOptions.TextSize = value; }
        }
        public string NodeSize {
            get { return DrawOptions.NodeSize; }
            set { DrawOptions.NodeSize = value; }
        }
        public float OffsetXY {
            get { return DrawOptions.OffsetXY; }
            set { DrawOptions.OffsetXY = value; }
        }
        public float OffsetZ {
            get { return DrawOptions.OffsetZ; }
            set { DrawOptions.OffsetZ = value; }
        }
        public bool ShowDiameter {
            get { return DrawOptions.ShowDiameter; }
            set { DrawOptions.ShowDiameter = value; }
        }
        public bool ShowLength {
            get { return DrawOptions.ShowLength; }
            set { DrawOptions.ShowLength = value; }
        }

    }
}
