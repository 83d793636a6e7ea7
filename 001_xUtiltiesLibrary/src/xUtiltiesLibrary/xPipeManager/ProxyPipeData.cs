/*
 * Keeps pipe types in static lists that are loaded from and saved to .vpipe JSON files, and
 * exposes them to WPF binding through ProxyPipeData. PipeData loads each list lazily on first
 * access, the user list from a folder named after the sanitized login and the other from a shared
 * Viking folder. It tracks one selected type and, after each change, raises Changed with a
 * property name. Every live ProxyPipeData forwards that name as PropertyChanged, so names passed
 * to Changed must match proxy property names. WriteFiles saves only the user list and removes the
 * files it did not rewrite.
 */
#nullable enable
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Linq;
using System.Collections.ObjectModel;
using System;
using System.Windows.Controls;
using BelsaVia;
using xUtiltiesLibrary.spc;
using System.IO;
using static xUtiltiesLibrary.xElevationView;
using xUtiltiesLibrary.xSettings;
using ZenbeRel;
using VikingControls;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using Newtonsoft.Json;

namespace xUtiltiesLibrary.xPipeManager {
    public class ProxyPipeData : INotifyPropertyChanged {
        /// <summary>
        /// Kept in a field so the finalizer removes the same delegate instance that the constructor
        /// added.
        /// </summary>
        private readonly PipeData.PipeDataChangedDelegate handler;
        public ProxyPipeData() {
            // Subscribes to a static event through a weak reference, so the static event does not
            // keep this object reachable and the finalizer that unsubscribes can run.
            var weak = new WeakReference<ProxyPipeData>(this);
            // The lambda captures only the weak reference, never this, and does nothing once the
            // proxy has been collected.
            handler = field => { if (weak.TryGetTarget(out var proxy)) proxy.PipeData_Changed(field); };
            PipeData.Changed += handler;
        }
        /// <summary>
        /// Runs only after the proxy is unreachable, so until then the handler stays subscribed.
        /// </summary>
        ~ProxyPipeData() {
            PipeData.Changed -= handler;
        }
        private void PipeData_Changed(string field) {
            OnPropertyChanged(field);
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// PipeData_Changed passes explicit names, while setters may omit the name and get their
        /// own member name.
        /// </summary>
        public void OnPropertyChanged([CallerMemberName] string? name = null) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        public Visibility CanDeletePipe => PipeData.PipeTypeData != null && !PipeData.PipeTypeData.Viking ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// The setter writes a shared static option, so it affects every proxy and row, but only
        /// this proxy raises notifications. Data is raised as well because each row's S properties
        /// read UseMetric, and rebuilding the rows shows the other labels.
        /// </summary>
        public bool IsMetric {
            get => StaticPipeOptions.UseMetric;
            set {
                StaticPipeOptions.UseMetric = value;
                OnPropertyChanged(nameof(IsMetric));
                OnPropertyChanged(nameof(Data));
            }
        }
        public Dictionary<bool, string> MetricOptions => StaticPipeOptions.MetricOptions;
        public string Name { get => PipeData.Name;
            set { PipeData.Name = value; } }
        /// <summary>
        /// Each read returns a freshly built collection of new row controls.
        /// </summary>
        public ObservableCollection<PipeConfiguration> Data => PipeData.Data;
        public ObservableCollection<UserPipeType> PipeTypes => PipeData.PipeTypes;
        public ObservableCollection<UserPipeType> VikingPipeTypes => PipeData.VikingPipeTypes;
        /// <summary>
        /// Setting the selection goes through PipeTypeData, which raises Changed for six names,
        /// including this one.
        /// </summary>
        public UserPipeType SelectedPipeType {
            get => PipeData.PipeTypeData;
            set { PipeData.PipeTypeData = value; }
        }
        /// <summary>
        /// Requires a selection that is not a Viking type, whereas CanCreatePipeType accepts any
        /// selection.
        /// </summary>
        public bool ValidPipeType => PipeData.PipeTypeData != null && !PipeData.PipeTypeData.Viking;
        public bool CanCreatePipeType => PipeData.PipeTypeData != null;

        public void Add() {
        }

    }

    public static class PipeData {
        public delegate void PipeDataChangedDelegate(string field);
        public static event PipeDataChangedDelegate? Changed;

        static ObservableCollection<UserPipeType> _pipeTypes = new ObservableCollection<UserPipeType>();

        /// <summary>
        /// Set before LoadFiles runs, so the PipeTypes.Add inside LoadFiles reads the list without
        /// starting a second load.
        /// </summary>
        static bool hasInit = false;

        public static ObservableCollection<UserPipeType> PipeTypes {
            get {
                if (!hasInit) {
                    hasInit = true;
                    LoadFiles(UserName);
                }
                return _pipeTypes;
            }
        }
        static ObservableCollection<UserPipeType> _vikingPipeTypes = new ObservableCollection<UserPipeType>();
        /// <summary>
        /// Plays the same role for the Viking list.
        /// </summary>
        static bool hasInitViking = false;
        public static ObservableCollection<UserPipeType> VikingPipeTypes {
            get {
                if(!hasInitViking) {
                    hasInitViking = true;
                    LoadFiles("Viking");
                }
                return _vikingPipeTypes;
            }
        }
        static UserPipeType pipeType = null;

        /// <summary>
        /// LoadFiles, AddType, Copy and DeletePipeType all change the selection through this
        /// setter, so each of them notifies every bound proxy.
        /// </summary>
        public static UserPipeType PipeTypeData {
            get => pipeType;
            set {
                pipeType = value;
                Changed("Data");
                Changed("Name");
                Changed("ValidPipeType");
                Changed("SelectedPipeType");
                Changed("CanDeletePipe");
                Changed("CanCreatePipeType");
            }
        }
        static ObservableCollection<PipeConfiguration> _data = new ObservableCollection<PipeConfiguration>();
        /// <summary>
        /// Returns an empty collection when nothing is selected. Otherwise the controls wrap the
        /// same PipeConfigurationData objects held in pipeType.Data, so grid edits write straight
        /// into the selected type.
        /// </summary>
        public static ObservableCollection<PipeConfiguration> Data {
            get {
                var d = new ObservableCollection<PipeConfiguration>();
                if(pipeType == null) return d;
                foreach(var td in pipeType.Data) {
                    d.Add(new PipeConfiguration(td));
                }
                return d;
            }
        }

        public static string Name { get {
                if(pipeType != null) return pipeType.Name;
                return "No Pipe Type Selected";
            } set {  pipeType.Name = value; } }
        /// <summary>
        /// The new type goes into the user list and becomes the selection.
        /// </summary>
        public static void AddType() {
            var td = new UserPipeType();
            td.Init();
            _pipeTypes.Add(td);
            PipeTypeData = td;
        }
        /// <summary>
        /// The copy is built from the current selection and is added to the user list.
        /// </summary>
        public static void Copy() {
            var td = new UserPipeType(PipeData.PipeTypeData);
            _pipeTypes.Add(td);
            PipeTypeData = td;
        }

        public static void Delete(Guid guid) {
            pipeType.Delete(guid);
            Changed("Data");
        }
        public static void Add() {
            pipeType.AddData(new PipeConfigurationData());
            Changed("Data");
        }

        /// <summary>
        /// The directory argument is resolved under a fixed base folder. If the base is missing,
        /// the error is logged and nothing loads. A missing subfolder is created.
        /// </summary>
        public static void LoadFiles(string directory) {

            var location = @"C:\ProgramData\Viking\config\pipes";
            if (!Directory.Exists(location)) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.xUtilities, $"Error - {location} does not exist", true);
                return;
            }
            location = Path.Combine(location, directory);

            if(!Directory.Exists(location)) {
                Directory.CreateDirectory(location);
            }

            // Indexes come from the list being loaded, so a file whose GUID matches an existing
            // entry replaces that entry.
            var pipetypedict = new Dictionary<Guid, int>();
            // Only an exact, case-sensitive "Viking" selects the Viking list. Any other name loads
            // into the user list.
            var targetList = directory == "Viking" ? _vikingPipeTypes : _pipeTypes;
            for(var i = 0; i < targetList.Count; i++) {
                pipetypedict[targetList[i].GUID] = i;
            }


            var files = Directory.GetFiles(location, "*.vpipe");

            var isViking = directory == "Viking";
            UserPipeType found = null;

            foreach (var f in files) {

                // The read sits outside the try, so an unreadable file throws out of LoadFiles. A
                // file that fails to deserialize, or deserializes to null, is skipped.
                var data = File.ReadAllText(f);

                try {
                    var newPipe = JsonConvert.DeserializeObject<UserPipeType>(data);

                    newPipe.Viking = isViking;
                    if (isViking) {
                        foreach (var d in newPipe.Data) {
                            d.Viking = true;
                        }
                    }

                    // With nothing selected, found is the first file that parses, and later files
                    // don't replace it. With a selection, found becomes the file whose GUID
                    // matches it.
                    if(PipeTypeData == null && found == null) {
                        found = newPipe;
                    } else if(PipeTypeData != null && PipeTypeData.GUID == newPipe.GUID) {
                        found = newPipe;
                    }

                    // A file whose GUID is already listed replaces that entry at the same index.
                    // Otherwise it is appended.
                    if(pipetypedict.ContainsKey(newPipe.GUID)) {
                        if(isViking) _vikingPipeTypes[pipetypedict[newPipe.GUID]] = newPipe;
                        else _pipeTypes[pipetypedict[newPipe.GUID]] = newPipe;
                    } else {
                        if(isViking) VikingPipeTypes.Add(newPipe);
                        else PipeTypes.Add(newPipe);
                    }

                } catch {

                }
            }

            // Reselecting points the selection at the freshly loaded object rather than the one it
            // replaced.
            if(found != null) PipeTypeData = found;
        }

        /// <summary>
        /// Login "Viking" in any case becomes "viking-u", so that user's files go to a folder other
        /// than the shared Viking one. Other names have invalid file name characters replaced with
        /// '-', so "ab:c" becomes "ab-c".
        /// </summary>
        internal static string UserName {
            get {
                if(Environment.UserName.ToLower() == "viking") return "viking-u";
                var name = Environment.UserName;
                var chars = Path.GetInvalidFileNameChars();
                foreach(var c in chars) {
                    name = name.Replace(c, '-');
                }
                return name;
            }
        }
        /// <summary>
        /// Writes each user type as "&lt;name&gt;-&lt;GUID&gt;.vpipe", with invalid characters in
        /// the name replaced by '-'. The folder must already exist, which LoadFiles ensures for the
        /// same user.
        /// </summary>
        public static void WriteFiles() {

            var location = @"C:\ProgramData\Viking\config\pipes\" + UserName + @"\";
            if(!Directory.Exists(location)) {
                BelsaVia.log.fatal(BelsaVia.log.eApp.xUtilities, $"Error - {location} does not exist", true);
                return;
            }

            // Existing files that were not rewritten are deleted after writing, so a type that was
            // removed or renamed leaves no stale file; a failed write leaves the old files in place.
            var files = Directory.GetFiles(location, "*.vpipe");
            // Names are compared ignoring case, so an existing file that differs from a written
            // name only by case is kept.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach(var pi in _pipeTypes) {
                var name = pi.Name;
                var chars = Path.GetInvalidFileNameChars();
                foreach(var c in chars) {
                    name = name.Replace(c, '-');
                }

                var data = JsonConvert.SerializeObject(pi);

                try {
                    File.WriteAllText(location + name + "-" + pi.GUID.ToString() + ".vpipe", data);
                    written.Add(name + "-" + pi.GUID.ToString() + ".vpipe");
                } catch(PathTooLongException) {
                    // diff is how far the full path exceeds 250 characters. For a 270-character
                    // path with a 30-character name, diff is 20, the name is cut to 10 characters
                    // and the path becomes 250.
                    var diff = (location + name + "-" + pi.GUID.ToString() + ".vpipe").Length - 250;
                    if(diff < name.Length) {
                        name = name.Substring(0, name.Length - diff);
                        File.WriteAllText(location + name + "-" + pi.GUID.ToString() + ".vpipe", data);
                        written.Add(name + "-" + pi.GUID.ToString() + ".vpipe");
                    } else {
                        // When trimming the name can't bring the path down, the file is named by
                        // GUID alone.
                        File.WriteAllText(location + pi.GUID.ToString() + ".vpipe", data);
                        written.Add(pi.GUID.ToString() + ".vpipe");
                    }
                    
                }

                
            }

            // Any file listed before writing and not written this time is removed.
            foreach(var f in files) {
                if(!written.Contains(Path.GetFileName(f))) File.Delete(f);
            }
        }

        /// <summary>
        /// Nothing happens unless a type is selected and the user answers Yes, so No and Cancel
        /// both leave the list unchanged.
        /// </summary>
        internal static void DeletePipeType() {
            if (PipeTypeData == null) {
                MsgBox.Show(res.Str("No pipe type selected!"), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
                return;
            }
            if (MsgBox.Show(string.Format(res.Str("Are you sure you want to delete {0}?"), PipeTypeData.Name), System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Asterisk)
                == System.Windows.Forms.DialogResult.Yes) {
                // The loop exits right after Remove, because continuing to enumerate a modified
                // ObservableCollection throws.
                foreach (var pt in PipeTypes) {
                    if (pt.GUID == PipeTypeData.GUID) {
                        _pipeTypes.Remove(pt);
                        // When the last type is removed the selection is cleared and the loop breaks.
                        if(_pipeTypes.Count <= 0) {
                            PipeTypeData = null;
                            break;
                        }
                        // The first remaining type becomes the selection.
                        PipeTypeData = _pipeTypes[0];
                        return;
                    }
                }
            }
            
        }

        /// <summary>
        /// Keyed by metric labels and read by MinSizeV and MaxSizeV in metric mode, so it needs
        /// every label the metric maps can produce.
        /// </summary>
        public static System.Collections.Generic.Dictionary<string, double> SizesMapM = new System.Collections.Generic.Dictionary<string, double>() {
            { "15mm", 0.049212598425196846 }, { "20mm", 0.06561679790026247 }, { "25mm", 0.08202099737532809 },
            { "32mm", 0.10498687664041995 }, { "40mm", 0.13123359580052493 }, { "50mm", 0.16404199475065617 },
            { "65mm", 0.21325459317585302 }, { "80mm", 0.26246719160104987 }, { "90mm", 0.2952755905511811 },
            { "100mm", 0.32808398950131235 }, { "125mm", 0.41010498687664043 }, { "150mm", 0.4921259842519685 },
            { "200mm", 0.656167979002625 }, { "250mm", 0.820209973753281 }, { "300mm", 0.984251968503937 }
        };

        /// <summary>
        /// Holds the same values as SizesMapM in the same order, keyed by nominal number, so "15mm"
        /// and 0.5 share a value.
        /// </summary>
        public static System.Collections.Generic.Dictionary<double, double> SizesMapMV = new System.Collections.Generic.Dictionary<double, double>() {
            { 0.5, 0.049212598425196846 }, { 0.75, 0.06561679790026247 }, { 1, 0.08202099737532809 },
            { 1.25, 0.10498687664041995 }, { 1.5, 0.13123359580052493 }, { 2, 0.16404199475065617 },
            { 2.5, 0.21325459317585302 }, { 3, 0.26246719160104987 }, { 3.5, 0.2952755905511811 },
            { 4, 0.32808398950131235 }, { 5, 0.41010498687664043 }, { 6, 0.4921259842519685 },
            { 8, 0.656167979002625 }, { 10, 0.820209973753281 }, { 12, 0.984251968503937 }
        };

        /// <summary>
        /// Holds the same entries as Schedule7Sizes.
        /// </summary>
        public static List<MEPSize> Schedule7SizesM = new List<MEPSize>() {
            new MEPSize(1.25, 1.528, 1.66, true, true), new MEPSize(1.5, 1.74, 1.9, true, true),
            new MEPSize(2, 2.215, 2.375, true, true), new MEPSize(2.5, 2.707, 2.875, true, true),
            new MEPSize(3, 3.316, 3.5, true, true), new MEPSize(4, 4.308, 4.5, true, true),
            new MEPSize(6, 6.395, 6.625, true, true)
        };

        /// <summary>
        /// Revit's MEPSize takes a nominal, inner and outer diameter. Both flags are true in every
        /// table here, so each size appears in size lists and is used in sizing.
        /// </summary>
        public static List<MEPSize> EN10217_1 = new List<MEPSize>() {
            new MEPSize(1, 1.12204724409449, 1.32677165354331, true, true),
            new MEPSize(1.25, 1.46456692913386, 1.66929133858268, true, true),
            new MEPSize(1.5, 1.69685039370079, 1.90551181102362, true, true),
            new MEPSize(2, 2.16929133858268, 2.3740157480315, true, true),
            new MEPSize(2.5, 2.76771653543307, 2.99606299212598, true, true),
            new MEPSize(3, 3.27165354330709, 3.5, true, true),
            new MEPSize(4, 4.24803149606299, 4.5, true, true),
            new MEPSize(5, 5.21653543307087, 5.5, true, true),
            new MEPSize(6, 6.31102362204725, 6.6259842519685, true, true),
            new MEPSize(8, 8.27165354330709, 8.6259842519685, true, true),
            new MEPSize(10, 10.3543307086614, 10.748031496063, true, true),
            new MEPSize(12, 12.3110236220472, 12.751968503937, true, true),
            new MEPSize(14, 13.5590551181102, 14.0, true, true),
            new MEPSize(16, 15.503937007874, 16.0, true, true)
        };

        public static List<MEPSize> EN10255_Medium = new List<MEPSize>() {
            new MEPSize(0.5, 0.633858267716536, 0.838582677165354, true, true),
            new MEPSize(0.75, 0.854330708661417, 1.05905511811024, true, true),
            new MEPSize(1, 1.0748031496063, 1.32677165354331, true, true),
            new MEPSize(1.25, 1.41732283464567, 1.66929133858268, true, true),
            new MEPSize(1.5, 1.6496062992126, 1.90157480314961, true, true),
            new MEPSize(2, 2.09055118110236, 2.3740157480315, true, true),
            new MEPSize(2.5, 2.71259842519685, 2.99606299212598, true, true),
            new MEPSize(3, 3.18503937007874, 3.5, true, true),
            new MEPSize(4, 4.14566929133858, 4.5, true, true),
            new MEPSize(5, 5.10629921259843, 5.5, true, true),
            new MEPSize(6, 6.10629921259843, 6.5, true, true)
        };
        public static List<MEPSize> Schedule7Sizes = new List<MEPSize>() {
            new MEPSize(1.25, 1.528, 1.66, true, true), new MEPSize(1.5, 1.74, 1.9, true, true),
            new MEPSize(2, 2.215, 2.375, true, true), new MEPSize(2.5, 2.707, 2.875, true, true),
            new MEPSize(3, 3.316, 3.5, true, true), new MEPSize(4, 4.308, 4.5, true, true),
            new MEPSize(6, 6.395, 6.625, true, true)
        };

        public static List<MEPSize> Schedule10Sizes = new List<MEPSize>() {
            new MEPSize(0.5, 0.674, 0.84, true, true), new MEPSize(0.75, 0.884, 1.05, true, true),
            new MEPSize(1, 1.097, 1.315, true, true), new MEPSize(1.25, 1.442, 1.66, true, true),
            new MEPSize(1.5, 1.682, 1.9, true, true), new MEPSize(2, 2.157, 2.375, true, true),
            new MEPSize(2.5, 2.635, 2.875, true, true), new MEPSize(3, 3.26, 3.5, true, true),
            new MEPSize(4, 4.26, 4.5, true, true), new MEPSize(6, 6.357, 6.625, true, true),
            new MEPSize(8, 8.249, 8.625, true, true), new MEPSize(10, 10.37, 10.75, true, true)
        };

        /// <summary>
        /// Ordered by nominal size, like the other tables.
        /// </summary>
        public static List<MEPSize> Schedule40Sizes = new List<MEPSize>() {
            new MEPSize(0.5, 0.622, 0.84, true, true),
            new MEPSize(0.75, 0.824, 1.05, true, true),
            new MEPSize(1, 1.049, 1.315, true, true),
            new MEPSize(1.25, 1.38, 1.66, true, true),
            new MEPSize(1.5, 1.61, 1.9, true, true),
            new MEPSize(2, 2.067, 2.375, true, true),
            new MEPSize(2.5, 2.469, 2.875, true, true),
            new MEPSize(3, 3.068, 3.5, true, true),
            new MEPSize(4, 4.026, 4.5, true, true),
            new MEPSize(6, 6.065, 6.625, true, true),
            new MEPSize(8, 7.981, 8.625, true, true),
            new MEPSize(10, 10.02, 10.75, true, true),
            new MEPSize(12, 11.938, 12.75, true, true),
            new MEPSize(14, 13.124, 14.0, true, true),
            new MEPSize(16, 15.0, 16.0, true, true),
            new MEPSize(18, 16.876, 18.0, true, true),
            new MEPSize(20, 18.812, 20.0, true, true),
            new MEPSize(24, 22.624, 24.0, true, true)
        };

        public static List<MEPSize> Schedule80Sizes = new List<MEPSize>() {
            new MEPSize(0.5, 0.546, 0.84, true, true), new MEPSize(0.75, 0.742, 1.05, true, true),
            new MEPSize(1, 0.957, 1.315, true, true), new MEPSize(1.25, 1.278, 1.66, true, true),
            new MEPSize(1.5, 1.5, 1.9, true, true), new MEPSize(2, 1.939, 2.375, true, true),
            new MEPSize(2.5, 2.323, 2.875, true, true), new MEPSize(3, 2.9, 3.5, true, true),
            new MEPSize(4, 3.826, 4.5, true, true), new MEPSize(6, 5.761, 6.625, true, true),
            new MEPSize(8, 7.625, 8.625, true, true), new MEPSize(10, 9.562, 10.75, true, true),
            new MEPSize(12, 11.374, 12.75, true, true), new MEPSize(14, 12.5, 14.0, true, true),
            new MEPSize(16, 14.312, 16.0, true, true), new MEPSize(18, 16.124, 18.0, true, true),
            new MEPSize(20, 17.938, 20.0, true, true), new MEPSize(24, 21.562, 24.0, true, true)
        };

    }
}
