/*
 * Keeps hanger placement settings in static fields so every options panel in the process shares
 * and keeps them, and exposes them for data binding through ProxyHangerOptions, whose properties
 * read and write those statics. Choosing a layout type switches which of the level, elevation and
 * rod-length inputs are visible, and turning spacing or dimensions off collapses their related
 * inputs. RefreshLevels rebuilds the list of levels that sit above the active view's level, using
 * the Revit document. A call to HangerOptions.Emit makes each live proxy raise change notices for
 * the last-hanger display properties.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

using Autodesk.Revit.DB;
using BelsaVia;
using FenmeRia;
using DalsaVia;
using System.Collections.Specialized;

namespace DorsaNor
{
    /// <summary>
    /// Elevation, project elevation and name of one level, stored in HangerOptions.LevelDatas under
    /// the level's element id.
    /// </summary>
    public class LevelData
    {
        public double Elevation;
        public double ProjectElevation;
        public string Name;
        public LevelData(double elevation, double projectElevation,string name)
        {
            Elevation = elevation;
            ProjectElevation = projectElevation;
            Name = name;
        }
    }
    /// <summary>
    /// Static state shared by all proxies, so a value edited through one proxy is what every other
    /// proxy reads.
    /// </summary>
    public static class HangerOptions
    {
        public delegate void HangerEventDelegate();
        public static event HangerEventDelegate HangerChangedEvent;
        /// <summary>
        /// Display label for each layout type, exposed unchanged through the proxy so a selector
        /// can bind to it.
        /// </summary>
        public static Dictionary<HangerLayoutTypeE, string> HangerLayoutTypes = new Dictionary<HangerLayoutTypeE, string>() { { HangerLayoutTypeE.LEVEL, "Hang to Level" }, { HangerLayoutTypeE.ELEVATION, "Hang to Elevation" }, { HangerLayoutTypeE.SET_LENGTH, "Specify Rod Length" } };
        public static XYZ LastPoint { get; internal set; }
        /// <summary>
        /// Maps a level's element id (long) to its name, and keeps insertion order, which
        /// RefreshLevels makes ascending by project elevation; it holds the single entry -1 when no
        /// level qualifies.
        /// </summary>
        public static OrderedDictionary KnownLevels = new OrderedDictionary();
        public static Dictionary<long, LevelData> LevelDatas = new Dictionary<long, LevelData>();
        /// <summary>
        /// -1 means no level is selected.
        /// </summary>
        public static long SelectedLevel = -1;

        public static bool IsPipeStand = false;
        public static double HangerElevation = 9.0;
        public static bool PlaceDimensions = true;
        public static bool RegularSpacing = true;
        public static double RodLength = 1.0;
        public static double SpacingMinDistance = .5;
        public static HangerLayoutTypeE HangerLayoutType = HangerLayoutTypeE.LEVEL;
        public static Autodesk.Revit.DB.Line LastLine = null;
        public static Autodesk.Revit.DB.FamilyInstance LastElement = null;
        public static double Spacing = 12.0;
        public static double DimensionOffset = 1.0;
        public static bool TightToPipe = false;

        /// <summary>
        /// These defaults match the default LEVEL layout and the true defaults of RegularSpacing
        /// and PlaceDimensions.
        /// </summary>
        public static Visibility RodLengthVisibility = Visibility.Collapsed;
        public static Visibility ElevationVisibility = Visibility.Collapsed;        
        public static Visibility LevelVisibility = Visibility.Visible;
        public static Visibility SpacingVisibility = Visibility.Visible;
        public static Visibility DimensionVisibility = Visibility.Visible;

        /// <summary>
        /// Does nothing when no proxy is subscribed.
        /// </summary>
        public static void Emit()
        {
            HangerChangedEvent?.Invoke();
        }
    }
    /// <summary>
    /// Instance wrapper over HangerOptions, because binding needs instance properties and change
    /// notification; apart from TextWidth it holds no state of its own.
    /// </summary>
    public class ProxyHangerOptions:INotifyPropertyChanged
    {
        public int TextWidth = 150;
        /// <summary>
        /// Each new proxy rebuilds the shared level lists and resets SelectedLevel, so any
        /// selection made earlier is lost.
        /// </summary>
        public ProxyHangerOptions()
        {
            RefreshLevels();
            // The static event holds only a weak reference to this proxy; the handler removes
            // itself once the proxy has been collected.
            var weakSelf = new System.WeakReference<ProxyHangerOptions>(this);
            // The handler is assigned null first so the lambda can refer to itself when it
            // unsubscribes.
            HangerOptions.HangerEventDelegate handler = null;
            handler = () =>
            {
                ProxyHangerOptions target;
                // A collected proxy's handler is removed only on the next Emit after collection,
                // not at the moment of collection.
                if (weakSelf.TryGetTarget(out target)) target.HangerOptions_HangerChangedEvent();
                else HangerOptions.HangerChangedEvent -= handler;
            };
            HangerOptions.HangerChangedEvent += handler;
        }

        /// <summary>
        /// Both properties are computed from LastLine and LastElement, so they are announced
        /// instead of being set.
        /// </summary>
        private void HangerOptions_HangerChangedEvent()
        {
            OnPropertyChanged("ValidLastHanger");
            OnPropertyChanged("LastHangerData");
        }

        public bool TightToPipe
        {
            get
            {
                return HangerOptions.TightToPipe;
            }
            set
            {
                HangerOptions.TightToPipe = value;
                OnPropertyChanged("TightToPipe");
            }
        }
        /// <summary>
        /// Turning spacing on or off also shows or collapses the spacing inputs, and the visibility
        /// setter raises its own notice.
        /// </summary>
        public bool RegularSpacing
        {
            get
            {
                return HangerOptions.RegularSpacing;
            }
            set
            {
                HangerOptions.RegularSpacing = value;
                Visibility newValue = value?Visibility.Visible:Visibility.Collapsed;
                SpacingVisibility = newValue;
                OnPropertyChanged("RegularSpacing");
            }
        }
        public bool PlaceDimensions
        {
            get
            {
                return HangerOptions.PlaceDimensions;
            }
            set
            {
                HangerOptions.PlaceDimensions = value;
                Visibility newValue = value ? Visibility.Visible : Visibility.Collapsed;
                DimensionVisibility = newValue;
                OnPropertyChanged("PlaceDimensions");
            }
        }       
        public Visibility SpacingVisibility
        {
            get
            {
                return HangerOptions.SpacingVisibility;
            }
            set
            {
                HangerOptions.SpacingVisibility = value;
                OnPropertyChanged("SpacingVisibility");
            }
        }
        public Visibility DimensionVisibility
        {
            get
            {
                return HangerOptions.DimensionVisibility;
            }
            set
            {
                HangerOptions.DimensionVisibility = value;
                OnPropertyChanged("DimensionVisibility");
            }
        }
        /// <summary>
        /// Setters without OnPropertyChanged depend on the binding that made the change; a change
        /// to the static made anywhere else is not announced.
        /// </summary>
        public double Spacing
        {
            get
            {
                return HangerOptions.Spacing;
            }
            set
            {
                HangerOptions.Spacing = value;
            }
        }
        public double SpacingMinDistance
        {
            get
            {
                return HangerOptions.SpacingMinDistance;
            }
            set
            {
                // Negative input is clamped, so -2 is stored as 0.0.
                if (value >= 0)
                {
                    HangerOptions.SpacingMinDistance = value;
                }
                else
                {
                    HangerOptions.SpacingMinDistance = 0.0;
                }
            }
        }
        public double DimensionOffset
        {
            get
            {
                return HangerOptions.DimensionOffset;
            }
            set
            {
                HangerOptions.DimensionOffset = value;
            }
        }
        public Dictionary<HangerLayoutTypeE,string> HangerLayoutTypes
        {
            get
            {
                return HangerOptions.HangerLayoutTypes;
            }
        }
        /// <summary>
        /// Refills KnownLevels and LevelDatas with the levels above the active view's level, lowest
        /// first, and selects the lowest of them.
        /// </summary>
        public void RefreshLevels()
        {           
            // With no valid document the existing lists and selection stay as they were.
            if (appInfo.rt.doc == null || !appInfo.rt.doc.IsValidObject)
            {
                return;
            }
            // GenLevel is null for a view with no associated level; in that case no level is
            // skipped below.
            Level currentLevel = appInfo.rt.doc.ActiveView.GenLevel;
            HangerOptions.KnownLevels.Clear();
            HangerOptions.LevelDatas.Clear();
            HangerOptions.SelectedLevel = -1;

            FilteredElementCollector _collector = new FilteredElementCollector(appInfo.rt.doc);
            // Ascending project elevation makes the first level kept the lowest one that
            // qualifies.
            foreach (Level level in _collector.OfClass(typeof(Level)).ToElements().Cast<Level>().OrderBy(x => x.ProjectElevation))
            { 
                if (level != null)
                {
                    
                    // Levels at or below the view's level are skipped: with the view at 10 and
                    // levels at 0, 10 and 20, only the level at 20 is kept.
                    if (currentLevel != null && currentLevel.ProjectElevation >= level.ProjectElevation) continue;
                    long levelId = GetElementId.getElementId(level.Id);                    
                    HangerOptions.KnownLevels.Add(levelId,level.Name);
                    HangerOptions.LevelDatas[levelId] = new LevelData(level.Elevation,level.ProjectElevation,level.Name);
                    // The reset to -1 above makes this pick the first level kept.
                    if (SelectedLevel < 0)
                    {
                        SelectedLevel = levelId;
                    }

                }
            }
            // The placeholder keeps the list from being empty; SelectedLevel stays -1 and
            // LevelDatas gets no entry for it.
            if(HangerOptions.KnownLevels.Count == 0)
            {
                HangerOptions.KnownLevels.Add(-1, "No Available Levels");
            }
        }
        public long SelectedLevel
        {
            get
            {
                return HangerOptions.SelectedLevel;
            }
            set
            {
                HangerOptions.SelectedLevel = value;
            }
        }
        public OrderedDictionary KnownLevels
        {
            get
            {
                return HangerOptions.KnownLevels;
            }
        }
        public double HangerElevation
        {
            get
            {
                return HangerOptions.HangerElevation;
            }
            set
            {
                HangerOptions.HangerElevation = value;
            }
        }
        public double RodLength
        {
            get
            {
                return HangerOptions.RodLength;
            }
            set
            {
                // Zero or negative input becomes 1, so 0 is stored as 1.
                if (value > 0)
                {
                    HangerOptions.RodLength = value;
                }
                else
                {
                    HangerOptions.RodLength = 1;
                }
            }
        }
        public Visibility RodLengthVisibility
        {
            get
            {
                return HangerOptions.RodLengthVisibility;
            }
            set
            {
                HangerOptions.RodLengthVisibility = value;
                OnPropertyChanged("RodLengthVisibility");
            }
        }
        public Visibility ElevationVisibility
        {
            get
            {
                return HangerOptions.ElevationVisibility;
            }
            set
            {
                HangerOptions.ElevationVisibility = value;
                OnPropertyChanged("ElevationVisibility");
            }
        }
        /// <summary>
        /// Checks only LastLine; LastHangerData also requires LastElement.
        /// </summary>
        public Visibility ValidLastHanger
        {
            get
            {
                if (HangerOptions.LastLine != null)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        public string LastHangerData
        {
            get
            {
                // Otherwise the text is "name - family name - id" of the last placed element.
                if (HangerOptions.LastLine == null || HangerOptions.LastElement == null) return "No Last Hanger";
                return HangerOptions.LastElement.Name + " - " + HangerOptions.LastElement.Symbol.FamilyName + " - " + HangerOptions.LastElement.Id;
            }
        }
        public Visibility LevelVisibility
        {
            get
            {
                return HangerOptions.LevelVisibility;
            }
            set
            {
                HangerOptions.LevelVisibility = value;
                OnPropertyChanged("LevelVisibility");
            }
        }        
        /// <summary>
        /// Setting the type shows the single input that type needs and collapses the other two.
        /// </summary>
        public HangerLayoutTypeE HangerLayoutType
        {
            get
            {                
                return HangerOptions.HangerLayoutType;
            }
            set
            {
                // A value outside the three cases leaves all three visibilities as they were and
                // is still stored.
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
                OnPropertyChanged("HangerLayoutType");
            }
        }

        //windows based stuff
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the caller's name when the argument is omitted; the setters
        /// here pass their names explicitly.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

}
