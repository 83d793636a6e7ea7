/*
 * Holds the slope-tag settings as static state shared by every reader. SelectedFamily picks a key,
 * PipeSlopeFamilies turns that key into the family name the slope command loads and compares tags
 * against, and IsManual switches that command to manual placement. ProxyPipeSlopeTagOptions
 * exposes the same selection as an instance property that raises change notifications, together
 * with display labels for each choice.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace ZaldeTia.UtilitiesLibrary.xTagSlope {
    public class PipeSlopeTagOptions {
        /// <summary>
        /// The default selection is the quarter-inch-accuracy family. Being static, a change here
        /// is seen by every later run of the slope command.
        /// </summary>
        public static SlopeTagType SelectedFamily { get; set; } = SlopeTagType.INCH_PER_TEN_QUARTER_ACC;

        /// <summary>
        /// Each value is used as the family name passed to the loader and, with any ".rfa" removed,
        /// compared with the names of existing tags.
        /// </summary>
        public static Dictionary<SlopeTagType, string> PipeSlopeFamilies = new() {
            {SlopeTagType.INCH_PER_TEN_EIGHTH_ACC, "VK Slope Tag - Inch Per 10ft .125 Inch Accuracy"},
            {SlopeTagType.INCH_PER_TEN_QUARTER_ACC, "VK Slope Tag - Inch Per 10ft .25 Inch Accuracy"},
            {SlopeTagType.INCH_PER_TEN_HALF_ACC, "VK Slope Tag - Inch Per 10ft .5 Inch Accuracy"},
            {SlopeTagType.MM_PER_METER, "mm per 1000 mm"}
        };

        // when set, the loaded tag type is handed to the user for manual placement
        public static bool IsManual { get; set; } = false;
    }

    /// <summary>
    /// Wrapper class in case we want to do some binding to an UI element
    /// instead of setting options on our class
    /// </summary>
    public class ProxyPipeSlopeTagOptions : INotifyPropertyChanged {
        public event PropertyChangedEventHandler PropertyChanged;

        public SlopeTagType SelectedFamily {
            get { return PipeSlopeTagOptions.SelectedFamily; }
            set {
                // Notification is raised only on an actual change and only by this proxy instance.
                // Other proxies over the same static value are not notified.
                if (PipeSlopeTagOptions.SelectedFamily != value) {
                    PipeSlopeTagOptions.SelectedFamily = value;
                    OnPropertyChanged(nameof(SelectedFamily));
                }
            }
        }

        protected virtual void OnPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Display labels use the same keys as PipeSlopeFamilies. This dictionary belongs to each
        /// proxy instance, unlike the static one.
        /// </summary>
        public Dictionary<SlopeTagType, string> SlopeTagTypes { get; set; } = new() {
            {SlopeTagType.INCH_PER_TEN_HALF_ACC, "Inches / 10ft - 1/2\" Accuracy"},
            {SlopeTagType.INCH_PER_TEN_QUARTER_ACC, "Inches / 10ft - 1/4\" Accuracy"},
            {SlopeTagType.INCH_PER_TEN_EIGHTH_ACC, "Inches / 10ft - 1/8\" Accuracy"},
            {SlopeTagType.MM_PER_METER, "mm per 1000 mm"}
        };
    }
}
