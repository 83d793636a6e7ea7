/*
 * Keeps the current user's pipe types, the shared Viking types, the selected type and the pipe
 * size tables, all in static state shared by every view. The two type lists load lazily from
 * .vpipe JSON files on first access to PipeTypes or VikingPipeTypes, and WriteFiles saves only the
 * user's list back. Setting PipeTypeData raises Changed for each selection property that
 * ProxyPipeData exposes. Add and Delete raise Changed("Data") so bound views rebuild their rows
 * through Data, which wraps the selected type's configurations in new PipeConfiguration controls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Policy;
using System.Windows;
using BelsaVia;
using static BelsaVia.log;
using Newtonsoft.Json;
using System.Security.Cryptography;
using ZenbeRel;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.ApplicationServices;
using System.Windows.Forms;
using Autodesk.Revit.DB;


namespace xUtiltiesLibrary.xPipeManager
{
    public static class PipeData
    {
        #region Data

        /// <summary>
        /// The current user's types, filled by LoadFiles(UserName); this is the only list
        /// WriteFiles saves.
        /// </summary>
        static ObservableCollection<UserPipeType> _pipeTypes = new ObservableCollection<UserPipeType>();
        static bool hasInit = false;

        /// <summary>
        /// Types from the Viking folder. LoadFiles marks them and each of their configurations as
        /// Viking, which turns off editing and deleting in the views.
        /// </summary>
        static ObservableCollection<UserPipeType> _vikingPipeTypes = new ObservableCollection<UserPipeType>();
        static bool hasInitViking = false;

        /// <summary>
        /// The selected type, shared by all views. It stays null until a load or a user action
        /// picks one.
        /// </summary>
        static UserPipeType? pipeType = null;
        private static ObservableCollection<PipeConfiguration> _data = new ObservableCollection<PipeConfiguration>();
        /// <summary>
        /// Keys are the metric labels that MinSizeS and MaxSizeS return in metric mode. MinSizeV
        /// and MaxSizeV read the numeric size from here.
        /// </summary>
        public static Dictionary<string, double> SizesMapM = new Dictionary<string, double>()
        {
            {"15mm", 0.049212598425196846 },
            {"20mm", 0.06561679790026247 },
            {"25mm", 0.08202099737532809 },
            {"32mm", 0.10498687664041995 },
            {"40mm", 0.13123359580052493 },
            {"50mm", 0.16404199475065617 },
            {"65mm", 0.21325459317585302 },
            {"80mm", 0.26246719160104987 },
            {"90mm", 0.2952755905511811 },
            {"100mm", 0.32808398950131235 },
            {"125mm", 0.41010498687664043 },
            {"150mm", 0.4921259842519685 },
            {"200mm", 0.656167979002625 },
            {"250mm", 0.820209973753281 },
            {"300mm", 0.984251968503937 }
        };

        /// <summary>
        /// Keyed by nominal size. Each value equals the matching row of SizesMapM, e.g. key 0.5 and
        /// "15mm" give the same number.
        /// </summary>
        public static Dictionary<double, double> SizesMapMV = new Dictionary<double, double>()
        {
            { 1/2d, 0.049212598425196846 },
            { 3/4d, 0.06561679790026247 },
            { 1, 0.08202099737532809 },
            { 1.25, 0.10498687664041995 },
            { 1.5, 0.13123359580052493 },
            { 2, 0.16404199475065617 },
            { 2.5, 0.21325459317585302 },
            { 3, 0.26246719160104987 },
            { 3.5, 0.2952755905511811 },
            { 4, 0.32808398950131235 },
            { 5, 0.41010498687664043 },
            { 6, 0.4921259842519685 },
            { 8, 0.656167979002625 },
            { 10, 0.820209973753281 },
            { 12, 0.984251968503937 }

        };

        /// <summary>
        /// Entries are Revit MEPSize(nominal, inner and outer diameter, used in size lists, used in
        /// sizing). This list holds the same seven entries as Schedule7Sizes.
        /// </summary>
        public static List<MEPSize> Schedule7SizesM = new List<MEPSize>()
        {
            new MEPSize(1.25, 1.528, 1.66, true, true),
            new MEPSize(1.5, 1.74, 1.9, true, true),
            new MEPSize(2, 2.215, 2.375, true, true),
            new MEPSize(2.5, 2.707, 2.875, true, true),
            new MEPSize(3, 3.316, 3.5, true, true),
            new MEPSize(4, 4.308, 4.5, true, true),
            new MEPSize(6, 6.395, 6.625, true, true),
        };

        public static List<MEPSize> EN10217_1 = new List<MEPSize>
        {
            new MEPSize(1, 1.12204724409449, 1.32677165354331, true, true ),
            new MEPSize(1.25, 1.46456692913386, 1.66929133858268, true, true ),
            new MEPSize(1.5, 1.69685039370079, 1.90551181102362, true, true ),
            new MEPSize(2, 2.16929133858268, 2.3740157480315, true, true ),
            new MEPSize(2.5, 2.76771653543307, 2.99606299212598, true, true ),
            new MEPSize(3, 3.27165354330709, 3.5, true, true ),
            new MEPSize(4, 4.24803149606299, 4.5, true, true ),
            new MEPSize(5, 5.21653543307087, 5.5, true, true ),
            new MEPSize(6, 6.31102362204725, 6.6259842519685, true, true ),
            new MEPSize(8, 8.27165354330709, 8.6259842519685, true, true ),
            new MEPSize(10, 10.3543307086614, 10.748031496063, true, true ),
            new MEPSize(12, 12.3110236220472, 12.751968503937, true, true ),
            new MEPSize(14, 13.5590551181102, 14, true, true ),
            new MEPSize(16, 15.503937007874, 16, true, true ),
        };

        public static List<MEPSize> EN10255_Medium = new List<MEPSize>
        {
            new MEPSize(0.5, 0.633858267716536, 0.838582677165354, true, true ),
            new MEPSize(0.75, 0.854330708661417, 1.05905511811024, true, true ),
            new MEPSize(1, 1.0748031496063, 1.32677165354331, true, true ),
            new MEPSize(1.25, 1.41732283464567, 1.66929133858268, true, true ),
            new MEPSize(1.5, 1.6496062992126, 1.90157480314961, true, true ),
            new MEPSize(2, 2.09055118110236, 2.3740157480315, true, true ),
            new MEPSize(2.5, 2.71259842519685, 2.99606299212598, true, true ),
            new MEPSize(3, 3.18503937007874, 3.5, true, true ),
            new MEPSize(4, 4.14566929133858, 4.5, true, true ),
            new MEPSize(5, 5.10629921259843, 5.5, true, true ),
            new MEPSize(6, 6.10629921259843, 6.5, true, true ),
        };

        public static List<MEPSize> Schedule7Sizes = new List<MEPSize>()
        {
            new MEPSize(1.25, 1.528, 1.66, true, true),
            new MEPSize(1.5, 1.74, 1.9, true, true),
            new MEPSize(2, 2.215, 2.375, true, true),
            new MEPSize(2.5, 2.707, 2.875, true, true),
            new MEPSize(3, 3.316, 3.5, true, true),
            new MEPSize(4, 4.308, 4.5, true, true),
            new MEPSize(6, 6.395, 6.625, true, true),
        };

        public static List<MEPSize> Schedule10Sizes = new List<MEPSize>()
        {
            new MEPSize(0.5, 0.674, 0.84, true, true),
            new MEPSize(0.75, 0.884, 1.05, true, true),
            new MEPSize(1, 1.097, 1.315, true, true),
            new MEPSize(1.25, 1.442, 1.66, true, true),
            new MEPSize(1.5, 1.682, 1.9, true, true),
            new MEPSize(2, 2.157, 2.375, true, true),
            new MEPSize(2.5, 2.635, 2.875, true, true),
            new MEPSize(3, 3.26, 3.5, true, true),
            new MEPSize(4, 4.26, 4.5, true, true),
            new MEPSize(6, 6.357, 6.625, true, true),
            new MEPSize(8, 8.249, 8.625, true, true),
            new MEPSize(10, 10.37, 10.75, true, true),
        };

        /// <summary>
        /// Inner diameter shrinks as the schedule rises while the outer stays the same. For nominal
        /// 2 the inner is 2.157 in Schedule10Sizes, 2.067 here and 1.939 in Schedule80Sizes, all
        /// with outer 2.375.
        /// </summary>
        public static List<MEPSize> Schedule40Sizes = new List<MEPSize>()
        {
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
            new MEPSize(14, 13.124, 14, true, true),
            new MEPSize(16, 15.000, 16, true, true),
            new MEPSize(18, 16.876, 18, true, true),
            new MEPSize(20, 18.812, 20, true, true),
            new MEPSize(24, 22.624, 24, true, true),
        };

        public static List<MEPSize> Schedule80Sizes = new List<MEPSize>()
        {
            new MEPSize(0.5, 0.546, 0.84, true, true),
            new MEPSize(0.75, 0.742, 1.05, true, true),
            new MEPSize(1, 0.957, 1.315, true, true),
            new MEPSize(1.25, 1.278, 1.66, true, true),
            new MEPSize(1.5, 1.500, 1.9, true, true),
            new MEPSize(2, 1.939, 2.375, true, true),
            new MEPSize(2.5, 2.323, 2.875, true, true),
            new MEPSize(3, 2.900, 3.5, true, true),
            new MEPSize(4, 3.826, 4.5, true, true),
            new MEPSize(6, 5.761, 6.625, true, true),
            new MEPSize(8, 7.625, 8.625, true, true),
            new MEPSize(10, 9.562, 10.75, true, true),
            new MEPSize(12, 11.374, 12.75, true, true),
            new MEPSize(14, 12.500, 14, true, true),
            new MEPSize(16, 14.312, 16, true, true),
            new MEPSize(18, 16.124, 18, true, true),
            new MEPSize(20, 17.938, 20, true, true),
            new MEPSize(24, 21.562, 24, true, true),
        };
        #endregion

        #region Events
        public delegate void PipeDataChangedDelegate(string field);
        /// <summary>
        /// Raised with a property name that ProxyPipeData forwards. Proxies unsubscribe when they
        /// are collected, so a selection set with none left raises nothing.
        /// </summary>
        public static event PipeDataChangedDelegate Changed;
        #endregion

        #region Operations Pipe Types
        public static ObservableCollection<UserPipeType> PipeTypes
        {
            get
            {
                if (!hasInit)
                {
                    // The flag is set before loading because LoadFiles adds through this property.
                    // Setting it afterwards would start the load again from inside itself on the
                    // first add.
                    hasInit = true;
                    LoadFiles(UserName);
                }
                return _pipeTypes;
            }
        }

        public static ObservableCollection<UserPipeType> VikingPipeTypes
        {
            get
            {
                if (!hasInitViking)
                {
                    // The flag goes first for the same reason as in PipeTypes: LoadFiles("Viking")
                    // adds through VikingPipeTypes.
                    hasInitViking = true;
                    LoadFiles("Viking");
                }
                return _vikingPipeTypes;
            }
        }

        public static UserPipeType PipeTypeData
        {
            get { return pipeType; }
            set
            {
                // Every assignment raises the notifications, even when the same type is assigned
                // again. ProxyPipeData turns each name into PropertyChanged, so bindings re-read
                // Data, Name and the flags.
                pipeType = value;
                Changed?.Invoke("Data");
                Changed?.Invoke("Name");
                Changed?.Invoke("ValidPipeType");
                Changed?.Invoke("SelectedPipeType");
                Changed?.Invoke("CanDeletePipe");
                Changed?.Invoke("CanCreatePipeType");
            }
        }

        public static ObservableCollection<PipeConfiguration> Data
        {
            get
            {
                // Each read builds a new collection of new controls, each bound to the same
                // PipeConfigurationData objects the selected type holds, so edits in a row change
                // that type. With no selection the result is empty.
                ObservableCollection<PipeConfiguration> temp = new ObservableCollection<PipeConfiguration>();

                if (pipeType == null) return temp;

                foreach (var p in pipeType.Data)
                {
                    temp.Add(new PipeConfiguration(p));
                }

                return temp;
            }
        }

        public static string Name
        {
            get
            {
                if (pipeType != null) return pipeType.Name;
                else return "No Pipe Type Selected";
            }
            set
            {
                pipeType.Name = value;
            }
        }

        /// <summary>
        /// Creates a type, lets Init set it up, adds it to the user's list and selects it, which
        /// raises Changed for the views.
        /// </summary>
        public static void AddType()
        {
            UserPipeType pt = new UserPipeType();
            pt.Init();
            _pipeTypes.Add(pt);
            PipeTypeData = pt;
        }

        /// <summary>
        /// Adds a type built from the selected one by UserPipeType's copying constructor and
        /// selects it. The copy goes to the user's list even when the source is a Viking type.
        /// </summary>
        public static void Copy()
        {
            UserPipeType pt = new UserPipeType(PipeTypeData);
            _pipeTypes.Add(pt);
            PipeTypeData = pt;
        }
        #endregion

        #region operations Pipe Config

        /// <summary>
        /// Called from a row's delete button with that row's GUID. Raising "Data" makes the views
        /// rebuild every row from the changed list.
        /// </summary>
        public static void Delete(Guid guid)
        {
            pipeType.Delete(guid);
            Changed.Invoke("Data");
        }

        #endregion

        #region Input / Output
        /// <summary>
        /// Appends a configuration with PipeConfigurationData's default values to the selected type
        /// and raises "Data" so a new row appears.
        /// </summary>
        public static void Add()
        {
            pipeType.AddData(new PipeConfigurationData());
            Changed.Invoke("Data");
        }

        #region Load/Write

        /// <summary>
        /// Reads every .vpipe file in the named subfolder into the matching list, then picks a
        /// selection. A missing base folder logs a fatal message and loads nothing. A missing
        /// subfolder is created, so a first run finds an empty folder.
        /// </summary>
        public static void LoadFiles(string directory)
        {
            string folder = @"C:\ProgramData\Viking\config\pipes";

            if (!Directory.Exists(folder))
            {
                log.fatal(eApp.UtilitiesLibrary, "Error - " + folder + " does not exist", true);
                return;
            }

            //If it does not exist, create for now. Else may crash.
            folder += "\\" + directory;
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            // Positions are taken from the list being loaded, so a file whose GUID is already in it
            // replaces that item.
            var loaded = directory == "Viking" ? _vikingPipeTypes : _pipeTypes;
            Dictionary<Guid, int> foundGUID = new Dictionary<Guid, int>();
            for (int i = 0; i < loaded.Count; i++)
            {
                foundGUID[loaded[i].GUID] = i;
            }

            // Files are handled in the order Directory.GetFiles returns them, which decides the
            // default selection below.
            string[] files = Directory.GetFiles(folder, "*.vpipe");

            bool isViking = directory == "Viking";

            UserPipeType firstDefaultPT = null;

            foreach (string file in files)
            {
                try
                {
                    string data = File.ReadAllText(file);
                    //Deserialize
                    var pt = JsonConvert.DeserializeObject<UserPipeType>(data);
                    // The Viking flag comes from the folder, not the file, so a file copied into
                    // the Viking folder loads as Viking.
                    pt.Viking = isViking;

                    if (isViking)
                    {
                        foreach (var dat in pt.Data)
                        {
                            dat.Viking = true;
                        }
                    }

                    // With no selection, the first file read becomes the default. With a
                    // selection, a file whose GUID matches it takes its place, so the selection
                    // ends up pointing at the freshly loaded object that sits in the list.
                    if (PipeTypeData == null && firstDefaultPT == null)
                    {
                        firstDefaultPT = pt;
                    }
                    else if (PipeTypeData != null && PipeTypeData.GUID == pt.GUID)
                    {
                        firstDefaultPT = pt;
                    }

                    // foundGUID holds only the items present before this load, so two files
                    // sharing a GUID within one folder are both added.
                    if (foundGUID.ContainsKey(pt.GUID))
                    {
                        if (isViking)
                            _vikingPipeTypes[foundGUID[pt.GUID]] = pt;
                        else
                            _pipeTypes[foundGUID[pt.GUID]] = pt;
                    }
                    else
                    {
                        // Adds through the properties. Their flags are already set, so this does
                        // not start another load.
                        if (isViking)
                            VikingPipeTypes.Add(pt);
                        else
                            PipeTypes.Add(pt);
                    }

                }
                catch
                {
                    // A file that cannot be read or parsed is skipped without a log entry. So is
                    // one whose JSON gives null, since setting Viking on it throws.
                    continue;
                }
            }

            // Assigning the selection raises Changed. When no file was loaded, or none matched the
            // selection, the current selection is kept as it was.
            if (firstDefaultPT != null)
            {
                PipeTypeData = firstDefaultPT;
            }
        }

        internal static string UserName
        {
            get
            {
                // A Windows user named viking, in any letter case, gets the folder viking-u.
                // Folder names are case-insensitive, so a folder named viking would be the shared
                // Viking folder.
                if (Environment.UserName.ToLower() == "viking")
                {
                    return "viking-u";
                }

                string name = Environment.UserName;
                // Characters not allowed in file names become '-', e.g. a user name a:b gives the
                // folder a-b.
                char[] chars = Path.GetInvalidFileNameChars();
                foreach (char c in chars)
                {
                    name = name.Replace(c, '-');
                }
                return name;
            }
        }

        /// <summary>
        /// Rewrites the user's folder. Old files that were not rewritten are deleted afterwards so
        /// renamed or deleted types leave no stale files, and a failed write keeps the old files.
        /// </summary>
        public static void WriteFiles()
        {
            string folder = @"C:\ProgramData\Viking\config\pipes\" + UserName + "\\";

            if (!Directory.Exists(folder))
            {
                log.fatal(eApp.UtilitiesLibrary, "Error - " + folder + " does not exist", true);
                return;
            }

            // Existing files are listed before writing so the loop at the end can delete those not
            // written this time.
            string[] oldFiles = Directory.GetFiles(folder, "*.vpipe");
            // Names are compared without case because Windows file names are case-insensitive.
            // Deleting an old name that differs only in case would remove the file just written,
            // and this comparison keeps it.
            var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var PT in _pipeTypes)
            {
                // A file name is the type name with invalid characters turned to '-', then a dash
                // and the GUID, e.g. a type named A/B gives A-B-, the GUID and .vpipe. The GUID
                // keeps file names apart when types share a name.
                var npt = PT.Name;
                char[] invalidFileChars = Path.GetInvalidFileNameChars();
                foreach (var c in invalidFileChars)
                {
                    npt = npt.Replace(c, '-');
                }

                // The whole type is written as JSON, the form LoadFiles reads back.
                string jsonData = JsonConvert.SerializeObject(PT);
                try
                {
                    File.WriteAllText(folder + npt + "-" + PT.GUID.ToString() + ".vpipe", jsonData);
                    written.Add(npt + "-" + PT.GUID.ToString() + ".vpipe");
                }
                catch (PathTooLongException)
                {
                    // maxLength is how far the full path exceeds 250 characters. A 270-character
                    // path with a 40-character name gives 20, so the name is cut to 20 characters,
                    // leaving 250. When the excess reaches the name's length, the name is dropped
                    // and the file is named by its GUID alone.
                    var maxLength = (folder + npt + "-" + PT.GUID.ToString() + ".vpipe").Length - 250;
                    if (maxLength < npt.Length)
                    {
                        npt = npt.Substring(0, npt.Length - maxLength);
                        File.WriteAllText(folder + npt + "-" + PT.GUID.ToString() + ".vpipe", jsonData);
                        written.Add(npt + "-" + PT.GUID.ToString() + ".vpipe");
                    }
                    else
                    {
                        File.WriteAllText(folder + PT.GUID.ToString() + ".vpipe", jsonData);
                        written.Add(PT.GUID.ToString() + ".vpipe");
                    }
                }

            }

            foreach (var item in oldFiles)
            {
                if (!written.Contains(Path.GetFileName(item)))
                    File.Delete(item);
            }
        }

        /// <summary>
        /// Asks for confirmation; only Yes deletes, and No or Cancel change nothing. A selected
        /// Viking type is not in the list searched, so nothing is removed for it.
        /// </summary>
        internal static void DeletePipeType()
        {
            if (PipeTypeData == null)
            {
                MsgBox.Show(res.Str("No pipe type selected!"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (MsgBox.Show(string.Format(res.Str("Are you sure you want to delete {0}?"), PipeTypeData.Name), MessageBoxButtons.YesNoCancel, MessageBoxIcon.Information) == DialogResult.Yes)
            {
                // Reading PipeTypes first loads the user's files if they were not loaded yet.
                foreach (UserPipeType pt in PipeTypes)
                {
                    if (pt.GUID == PipeTypeData.GUID)
                    {
                        // Each branch leaves the loop right after Remove, because going on to
                        // enumerate a changed ObservableCollection throws
                        // InvalidOperationException. The type's file stays on disk until
                        // WriteFiles runs.
                        _pipeTypes.Remove(pt);
                        if (_pipeTypes.Count <= 0)
                        {
                            PipeTypeData = null;
                            break;
                        }
                        else
                        {
                            // Selects the first remaining type; with none left the selection is
                            // cleared.
                            PipeTypeData = _pipeTypes[0];
                            return;
                        }
                    }
                }
            }
        }

        #endregion

        #endregion
    }
}
