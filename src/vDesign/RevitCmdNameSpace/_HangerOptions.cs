/*
 * Keeps hanger placement settings in one static class, so every window and command reads and
 * writes the same values. ProxyHangerOptions wraps those statics as bindable properties for a WPF
 * view. Its setters write straight through to the static fields and raise PropertyChanged. The
 * layout-type and toggle setters also switch the matching Visibility values, so only the inputs
 * that apply are shown. RefreshLevels rebuilds the level list from the active Revit document. Emit
 * raises HangerChangedEvent, which each live proxy relays as change notices for the last-hanger
 * display.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Autodesk.Revit.DB;
using FenmeRia;

namespace RevitCmdNameSpace
{
    static public class HangerOptions
    {
        /// <summary>
        /// Each proxy subscribed in its constructor answers by re-announcing ValidLastHanger and
        /// LastHangerData. This is the call that makes a change to LastLine or LastElement reach
        /// bound views.
        /// </summary>
        static public void Emit()
        {
            HangerChangedEvent?.Invoke();
        }
        static public event HangerEventDelegate HangerChangedEvent;
        static public XYZ LastPoint { get; internal set; }
        /// <summary>
        /// Display labels for each layout type; ProxyHangerOptions exposes this same dictionary
        /// instance for binding.
        /// </summary>
        static public Dictionary<HangerLayoutTypeE, String> HangerLayoutTypes = new Dictionary<HangerLayoutTypeE, string> { { HangerLayoutTypeE.LEVEL, "Hang to Level" },
                                                                                { HangerLayoutTypeE.ELEVATION, "Hang to Elevation" },
                                                                                { HangerLayoutTypeE.SET_LENGTH, "Specify Rod Length" } };
        /// <summary>
        /// Maps a level id (long) to the level name, in ascending project elevation order as filled
        /// by RefreshLevels. It holds a single -1 placeholder entry when no level qualifies.
        /// </summary>
        static public OrderedDictionary KnownLevels = new OrderedDictionary();
        /// <summary>
        /// Keyed by the same ids as KnownLevels, so a SelectedLevel value can be used to look up
        /// that level's elevations.
        /// </summary>
        static public Dictionary<long, LevelData> LevelDatas = new Dictionary<long, LevelData>();
        /// <summary>
        /// -1 means no level is chosen. RefreshLevels resets it to -1 and then sets it to the first
        /// level it keeps.
        /// </summary>
        static public long SelectedLevel = -1;
        static public bool IsPipeStand = false;
        static public double HangerElevation = 9;
        static public bool PlaceDimensions = true;
        static public bool RegularSpacing = true;
        static public double Spacing = 12.0;
        static public double RodLength = 1.0;
        static public double DimensionOffset = 1;
        static public double SpacingMinDistance = 0.5;
        static public bool TightToPipe = false;
        /// <summary>
        /// The starting visibilities match the starting state: LEVEL layout, with regular spacing
        /// and dimensions turned on.
        /// </summary>
        static public Visibility RodLengthVisibility = Visibility.Collapsed;
        static public Visibility ElevationVisibility = Visibility.Collapsed;
        static public Visibility LevelVisibility = Visibility.Visible;
        static public Visibility SpacingVisibility = Visibility.Visible;
        static public Visibility DimensionVisibility = Visibility.Visible;
        
        static public HangerLayoutTypeE HangerLayoutType = HangerLayoutTypeE.LEVEL;
        /// <summary>
        /// ValidLastHanger tests only LastLine, while LastHangerData needs both LastLine and
        /// LastElement to be set.
        /// </summary>
        static public Line LastLine = null;
        static public Autodesk.Revit.DB.FamilyInstance LastElement = null;
        public delegate void HangerEventDelegate();

    }

   

    /// <summary>
    /// Holds a copy of one level's elevation, project elevation and name, taken when RefreshLevels
    /// runs.
    /// </summary>
    public class LevelData
    {
        public double Elevation;
        public double ProjectElevation;
        public String Name;
        public LevelData( double elevation, double projectElevation, String name)
        {
            Elevation = elevation;
            ProjectElevation = projectElevation;
            Name = name;
        }
    }

    /// <summary>
    /// Holds no settings of its own, so all instances share the values in HangerOptions. A setter
    /// on one instance notifies only that instance's listeners; other instances hear about
    /// last-hanger changes only through HangerChangedEvent.
    /// </summary>
    public class ProxyHangerOptions : INotifyPropertyChanged
    {
        public int TextWidth = 150;
        public ProxyHangerOptions()
        {
            // Runs first so the level lists match the current document; it does nothing when no UI
            // application is available.
            RefreshLevels();
            // The static event holds only a weak reference to this instance; the handler removes
            // itself once the instance has been collected.
            var weakSelf = new WeakReference<ProxyHangerOptions>(this);
            // The variable is declared as null first so the lambda can refer to itself when it
            // unsubscribes.
            HangerOptions.HangerEventDelegate handler = null;
            handler = () =>
            {
                ProxyHangerOptions target;
                if (weakSelf.TryGetTarget(out target)) target.HangerOptions_HangerChangedEvent();
                else HangerOptions.HangerChangedEvent -= handler;
            };
            HangerOptions.HangerChangedEvent += handler;
        }

        private void HangerOptions_HangerChangedEvent()
        {
            OnPropertyChanged(nameof(ValidLastHanger));
            OnPropertyChanged(nameof(LastHangerData));


        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the calling property's name, so setters can call this with no
        /// argument.
        /// </summary>
        public void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] String name = null) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name)); }

        public bool TightToPipe { get { return HangerOptions.TightToPipe; }  set { HangerOptions.TightToPipe = value; OnPropertyChanged(); } }

        public bool RegularSpacing {
            get { return HangerOptions.RegularSpacing; }
            set { HangerOptions.RegularSpacing = value;
                // The SpacingVisibility setter raises its own notice before RegularSpacing raises
                // one.
                SpacingVisibility = (value == true) ? Visibility.Visible : Visibility.Collapsed;
                OnPropertyChanged();
            }
        }

        public bool PlaceDimensions { 
            get { return HangerOptions.PlaceDimensions; }
            set { HangerOptions.PlaceDimensions = value; 
                DimensionVisibility = (value == true) ? Visibility.Visible : Visibility.Collapsed;
                OnPropertyChanged();
            }
        }
        
        public Visibility SpacingVisibility { get { return HangerOptions.SpacingVisibility; } 
            set {  HangerOptions.SpacingVisibility = value; OnPropertyChanged(); } }
        public Visibility DimensionVisibility {  get { return HangerOptions.DimensionVisibility; }
            set { HangerOptions.DimensionVisibility = value; OnPropertyChanged(); } }

        /// <summary>
        /// Raises no PropertyChanged, so a change made from code shows in the view only when the
        /// binding reads it again.
        /// </summary>
        public double Spacing { get { return HangerOptions.Spacing; } set { HangerOptions.Spacing = value; } }

        public double SpacingMinDistance
        {
            get { return HangerOptions.SpacingMinDistance; }
            set { 
                // Negative input is clamped, e.g. -2 is stored as 0.0.
                if  (value >= 0.0)
                    HangerOptions.SpacingMinDistance = value; 
                    else
                    HangerOptions.SpacingMinDistance = 0.0;
              }
        }
        public double DimensionOffset { get { return HangerOptions.DimensionOffset; } set { HangerOptions.DimensionOffset = value; } }

        public Dictionary<HangerLayoutTypeE, String> HangerLayoutTypes { get { return HangerOptions.HangerLayoutTypes; } }

        /// <summary>
        /// Rebuilds the shared level lists: it clears them, walks the document's levels from lowest
        /// to highest project elevation, and keeps only those above the active view's level. The
        /// first level kept becomes the selection. No PropertyChanged is raised, so bound views see
        /// the new list only when they read it again.
        /// </summary>
        public void RefreshLevels()
        {
            var uiapp = DalsaVia.appInfo.rt.uiapp;
            if (uiapp == null) return;

            // GenLevel is null for views with no associated level; every level is then kept.
            var genLevel = DalsaVia.appInfo.rt.doc.ActiveView.GenLevel;
            HangerOptions.KnownLevels.Clear();
            HangerOptions.LevelDatas.Clear();
            HangerOptions.SelectedLevel = -1;

            FilteredElementCollector collector = new FilteredElementCollector(DalsaVia.appInfo.rt.doc);
            // The ascending sort makes the first level kept the lowest one above the view.
            IEnumerable<Level> collection = collector.OfClass(typeof(Autodesk.Revit.DB.Level)).ToElements().Cast<Autodesk.Revit.DB.Level>().OrderBy(x => { return x.ProjectElevation; });
            foreach (Autodesk.Revit.DB.Level i in collection)
            {
                if (i == null) continue;
                if (genLevel != null)
                    if (genLevel.ProjectElevation >= i.ProjectElevation) continue;
                var elementId = FenmeRia.GetElementId.getElementId(i.Id);
                HangerOptions.KnownLevels.Add(elementId, i.Name);
                HangerOptions.LevelDatas[elementId] = new LevelData(i.Elevation, i.ProjectElevation, i.Name);
                if (HangerOptions.SelectedLevel < 0)
                    HangerOptions.SelectedLevel = elementId;
            }
            // The placeholder uses key -1, the same value SelectedLevel keeps when nothing was
            // chosen.
            if (HangerOptions.KnownLevels.Count == 0)
                HangerOptions.KnownLevels.Add(-1, "No Available Levels");
        }

        public long SelectedLevel { get { return HangerOptions.SelectedLevel; } set { HangerOptions.SelectedLevel = value; } }

        public OrderedDictionary KnownLevels { get { return HangerOptions.KnownLevels; } }

        public Double HangerElevation { get { return HangerOptions.HangerElevation; } set { HangerOptions.HangerElevation = value; } }

        /// <summary>
        /// Zero or negative input is replaced by 1, e.g. 0 is stored as 1.
        /// </summary>
        public double RodLength { get { return HangerOptions.RodLength; } set { if (value > 0) HangerOptions.RodLength = value;
                                                                                else HangerOptions.RodLength = 1; } }

        public Visibility RodLengthVisibility { get { return HangerOptions.RodLengthVisibility; } set { HangerOptions.RodLengthVisibility = value; OnPropertyChanged(); } }

        public Visibility ElevationVisibility { get { return HangerOptions.ElevationVisibility; } set { HangerOptions.ElevationVisibility = value; OnPropertyChanged(); } }

        public Visibility ValidLastHanger { get { return (HangerOptions.LastLine == null) ? Visibility.Collapsed : Visibility.Visible; } }
        public String LastHangerData
        {
            get
            {
                if (HangerOptions.LastLine == null || HangerOptions.LastElement == null)
                    return "No Last Hanger";
                // Produces "element name - family name - element id".
                return HangerOptions.LastElement.Name + " - " + HangerOptions.LastElement.Symbol.FamilyName + " - " + HangerOptions.LastElement.Id.ToString();
            }
        }

        public Visibility LevelVisibility { get { return HangerOptions.LevelVisibility; } set { HangerOptions.LevelVisibility = value; OnPropertyChanged(); } }

        /// <summary>
        /// Each visibility setter raises its own notice. A value not handled by the switch leaves
        /// the visibilities unchanged but is still stored.
        /// </summary>
        public HangerLayoutTypeE HangerLayoutType { get { return HangerOptions.HangerLayoutType; }
            set {

                switch (value)
                {
                    case HangerLayoutTypeE.LEVEL:
                        LevelVisibility = Visibility.Visible;
                        RodLengthVisibility = Visibility.Collapsed;
                        ElevationVisibility = Visibility.Collapsed;
                        break;
                    case HangerLayoutTypeE.ELEVATION:
                        LevelVisibility = Visibility.Collapsed;
                        RodLengthVisibility = Visibility.Collapsed;
                        ElevationVisibility = Visibility.Visible;
                        break;
                    case HangerLayoutTypeE.SET_LENGTH:
                        LevelVisibility = Visibility.Collapsed;
                        RodLengthVisibility = Visibility.Visible;
                        ElevationVisibility = Visibility.Collapsed;
                        break;
                }

                HangerOptions.HangerLayoutType = value;
                OnPropertyChanged();
            }
        }

    }
}
