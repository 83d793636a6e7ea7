/*
 * Creates a new Revit flex pipe type from settings the user picks. FlexConfiguration and
 * FlexOptions are binding models that raise change notifications for WPF views.
 * FlexCommand.Process takes a FlexConfiguration and copies a flex pipe type from the active
 * document under the configured name. It then sets either the tap fitting or the tee and cross
 * fittings, and always sets the reducer and union fittings. All the work runs in one transaction
 * that commits on success and, on any exception, logs the message and rolls back. FlexOptions also
 * supplies family names that switch between imperial and metric variants.
 */
namespace ZaldeTia.UtilitiesLibrary.xFlexManager
{

    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Plumbing;
    using RevitNameSpaceUT;
    using System.ComponentModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System;
    using BelsaVia;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Runtime.CompilerServices;
    using Autodesk.Revit.UI;
    using System.Resources;

    public static class FlexCommand
    {
        /// <summary>
        /// Uses the document in RevitUT.revitInfo.doc. It fails when the name is already taken or
        /// when the project has no flex pipe type to copy. With an empty list the duplicate-name
        /// check passes, and the empty check after it throws.
        /// </summary>
        public static void Process(FlexConfiguration flexConfiguration)
        {
            Transaction trans = new Transaction(RevitUT.revitInfo.doc, "FlexCreation");
            trans.Start();

            try
            {
                List<FlexPipeType> flexTypes = new FilteredElementCollector(RevitUT.revitInfo.doc).
                                                    WhereElementIsElementType().
                                                    OfClass(typeof(FlexPipeType)).Cast<FlexPipeType>().ToList();

                

                // The comparison uses string ==, so it is exact and case-sensitive: "New Flex" and
                // "new flex" count as different names.
                if (flexTypes.Where(x => x.Name == flexConfiguration.Name).ToList().Count > 0)
                {
                    throw new Exception(string.Format(ZenbeRel.res.Str("Flex Pipe Type {0} already exists in project"), flexConfiguration.Name));

                }

                if (!flexTypes.Any())
                {
                    throw new Exception(ZenbeRel.res.Str("No Flex Pipe Types found in project"));
                }


                // The copy's template is whichever flex type the collector returns first. Settings
                // not assigned below keep that template's values.
                FlexPipeType newType = flexTypes.First().Duplicate(flexConfiguration.Name) as FlexPipeType;

                // In tap mode only Tap is assigned, so Tee and Cross stay as copied from the
                // template. In tee mode Tap likewise stays as copied.
                if(flexConfiguration.UseTap)
                {
                    newType.Tap = flexConfiguration.TapSymbol;
                    newType.PreferredJunctionType = JunctionType.Tap;

                }
                else
                {
                    newType.PreferredJunctionType = JunctionType.Tee;
                    newType.Tee = flexConfiguration.TeeSymbol;
                    newType.Cross = flexConfiguration.CrossSymbol;
                }

                newType.Transition = flexConfiguration.ReducerSymbol;
                newType.Union = flexConfiguration.UnionSymbol;

                
                // The success dialog appears only after the commit, so a failure in any assignment
                // above never reaches it.
                trans.Commit();


                System.Windows.Forms.MessageBox.Show(string.Format(ZenbeRel.res.Str("Flex Pipe Type {0} created successfully"), flexConfiguration.Name), ZenbeRel.res.Str("Flex Pipe Type Creation"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);

            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed rather than rethrown, so callers see a
                // normal return whether or not the type was created.
                log.fatal(log.eApp.autoMEP, ex.Message, true);
                trans.RollBack();
            }
            finally
            {
                // Runs on both paths, after either the commit or the rollback.
                trans.Dispose();
            }
        }
    }

    /// <summary>
    /// Holds the user's choices for one flex type: its name, whether it joins by tap or by tee and
    /// cross, and the fitting symbols for each case. Only Name and UseTap raise PropertyChanged.
    /// </summary>
    public class FlexConfiguration : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private bool _useTap;
        private string _name = "New Flex";
        private string _coreName = "New Flex";

        public FlexConfiguration()
        {
            
        }

        /// <summary>
        /// Setting CoreName also overwrites the backing field of Name but raises no event. For
        /// example, setting CoreName to "A" makes Name "A", but bound views keep showing the old
        /// name until something else notifies them.
        /// </summary>
        public string CoreName
        {
            get
            {
                return _coreName;
            }
            set
            {
                _coreName = value;
                _name = value;

            }
        }

        /// <summary>
        /// PropertyChanged fires only when the value really changes. Setting the same string again
        /// raises nothing.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
        }

        public FamilySymbol TeeSymbol { get; set; }
        public FamilySymbol CrossSymbol { get; set; }
        public FamilySymbol ReducerSymbol { get; set; }
        public FamilySymbol UnionSymbol { get; set; }

        /// <summary>
        /// TapVisibility and NonTapVisibility are computed from UseTap, so all three names are
        /// raised whenever the flag flips.
        /// </summary>
        public bool UseTap
        {
            get
            {
                return _useTap;
            }
            set
            {
                if (_useTap != value)
                {
                    _useTap = value;
                    OnPropertyChanged("UseTap");
                    OnPropertyChanged("TapVisibility");
                    OnPropertyChanged("NonTapVisibility");
                }
            }
        }

        /// <summary>
        /// Exactly one of TapVisibility and NonTapVisibility is Visible at any time, so a view can
        /// show either the tap selector or the tee and cross selectors.
        /// </summary>
        public Visibility TapVisibility
        {
            get
            {
                if (UseTap)
                {
                    return System.Windows.Visibility.Visible;
                }
                return System.Windows.Visibility.Collapsed;
            }

        }

        public Visibility NonTapVisibility
        {
            get
            {
                if (!UseTap)
                {
                    return System.Windows.Visibility.Visible;

                }
                return System.Windows.Visibility.Collapsed;
            }
        }

        public FamilySymbol TapSymbol { get; set; }

        public bool CanEdit { get; set; }
    }

    /// <summary>
    /// Supplies the candidate fitting lists, the list of configurations and the name being typed
    /// for a new flex type.
    /// </summary>
    public class FlexOptions : INotifyPropertyChanged
    {

        /// <summary>
        /// The collections are plain auto-properties. They stay null until a caller assigns them,
        /// and replacing one raises no notification.
        /// </summary>
        public ObservableCollection<FamilySymbol> Tees { get; set; }  
        public ObservableCollection<FamilySymbol> Crosses { get; set; }
        public ObservableCollection<FamilySymbol> Taps { get; set; }
        public ObservableCollection<FamilySymbol> Reducers { get; set; }
        public ObservableCollection<FamilySymbol> Unions { get; set; }

        private FlexConfiguration _flexConfiguration;

        private string _newFlexName = "New Flex";

        public FlexOptions()
        {
            
        }

        /// <summary>
        /// Selecting a configuration copies its Name into NewFlexName. Setting null notifies the
        /// change but leaves NewFlexName as it was.
        /// </summary>
        public FlexConfiguration FlexConfiguration
        {
            get
            {
                return _flexConfiguration;
            }
            set
            {
                if(_flexConfiguration != value)
                {
                    _flexConfiguration = value;
                    OnPropertyChanged("FlexConfiguration");
                    if(_flexConfiguration != null)
                    {
                        NewFlexName = _flexConfiguration.Name;
                    }
                }
            }
        }

        public ObservableCollection<FlexConfiguration> FlexConfigurations { get; set; }

        public string NewFlexName
        {
            get
            {
                return _newFlexName;
            }
            set
            {
                if(_newFlexName != value)
                {
                    _newFlexName = value;
                    OnPropertyChanged("NewFlexName");
                }
            }
        }


        /// <summary>
        /// Each static name is computed on every read from
        /// utilsNameSpace.convertMetricImperial.isMetric. False gives the imperial name, and any
        /// other state gives the " M " variant, so the result follows the current unit setting.
        /// </summary>
        public static string POLFamily
        {
            get
            {
                if (utilsNameSpace.convertMetricImperial.isMetric == false)
                {
                    return "VPF POL";
                }
                return "VPF M POL";
            }
        }

        public static string POLCrossFamily
        {
            get
            {
                if (utilsNameSpace.convertMetricImperial.isMetric == false)
                {
                    return "VPF 2 Welded Outlet";
                }
                return "VPF M 2 Welded Outlet";
            }
        }

        public static string ThreadedTeeFamily
        {
            get
            {
                if (utilsNameSpace.convertMetricImperial.isMetric == false)
                {
                    return "VPF Threaded Tee";
                }
                return "VPF M Threaded Tee";
            }
        }
        public static string ThreadedCrossFamily
        {
            get
            {
                if (utilsNameSpace.convertMetricImperial.isMetric == false)
                {
                    return "VPF Threaded Cross";
                }
                return "VPF M Threaded Cross";
            }
        }
        public static string WeldOletFamily
        {
            get
            {
                if (utilsNameSpace.convertMetricImperial.isMetric == false)
                {
                    return "VPF Weld Olet";
                }
                return "VPF M Weld Olet";
            }
        }
        public static string ThreadedUnionFamily
        {
            get
            {
                if (utilsNameSpace.convertMetricImperial.isMetric == false)
                {
                    return "VPF Threaded Coupling";
                }
                return "VPF M Threaded Coupling";
            }
        }
        public static string ThreadedReducerFammily
        {
            get
            {
                if (utilsNameSpace.convertMetricImperial.isMetric == false)
                {
                    return "VPF Threaded Reducer";
                }
                return "VPF M Threaded Reducer";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
