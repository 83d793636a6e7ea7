/*
 * Holds node-label display settings for a PipeManager and calls pm.updateLabels whenever one of
 * them actually changes.
 */
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace vCalc.Managers
{
    public class SimpleDrawOptions
    {
        public PipeManager pm;
        /// <summary>
        /// Builds a new dictionary on every call that maps the labels "Yes" and "No" to true and
        /// false for two-way choices.
        /// </summary>
        public Dictionary<string,bool> getYesNo() => new Dictionary<string, bool> { { "Yes", true }, { "No", false } };

        private bool label_nodes = true;
        /// <summary>
        /// Setting the current value again returns early, so updateLabels runs only on a real
        /// change. Any change needs pm to be non-null.
        /// </summary>
        public bool LabelNodes { get => label_nodes; set { if (label_nodes == value) return; label_nodes = value; pm.updateLabels(); } }
        /// <summary>
        /// These are the offered font sizes in points; the default of 12 is among them.
        /// </summary>
        public List<int> dFontSize = new List<int> { 6, 8, 10, 12, 14, 16, 18, 20, 22, 24, 26, 32, 40, 48 };
        private int font_size = 12;
        public int FontSize { get => font_size; set { if (font_size == value) return; font_size = value; pm.updateLabels(); } }
        private double label_offset = 0.5;
        public double LabelOffset { get => label_offset; 
            set { 
                if (label_offset == value)return; 
                label_offset = value; 
                pm.updateLabels();
            } 
        }
        /// <summary>
        /// This is the default Z offset for labels, kept separate from LabelOffset.
        /// </summary>
        private double label_offset_z = 1;
        public double LabelOffsetZ { get => label_offset_z; 
            set { 
                if (label_offset_z == value) return; 
                label_offset_z = value;
                pm.updateLabels();
            } 
        }
        public SimpleDrawOptions(PipeManager pm)
        {
            this.pm = pm;
        }
    }
}
