/*
 * Models one legend row: a sprinkler type with an orientation and connection type, the element ids
 * of that kind, and the paths of the annotation image and family files for it. The static
 * Sprinklers dictionary holds every row for the open project. read loads it from a per-project
 * JSON file and repoints image paths that no longer exist to the annotation library. save writes
 * the dictionary back, and reset empties every row's element list before a recount. loadSymbolMap
 * fills symbolMap from a CSV file, and the five-argument constructor looks names up there before
 * it falls back to built-in defaults.
 */
using RevitNameSpaceUT;
using utilsNameSpace;
using ZenbeRel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json;
using Autodesk.Revit.Creation;
using FenmeRia;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using log = BelsaVia.log;

namespace SymbolManager
{
    public class LegendItem
    {
        /// <summary>
        /// Joins the type name and the names of both enum values with no separator.
        /// </summary>
        public string key { get { return (TypeName + Orientation.ToString() + ConnectionType.ToString()); } }
        public string TypeName { get; set; }
        public LegendType.eOrientation Orientation { get; set; }
        /// <summary>
        /// Looks up a label by the enum's integer value. The empty setter lets a serializer or
        /// binding write the property without any effect.
        /// </summary>
        public string sOrientation {
            get { return LegendType.dOrientation[(int)Orientation]; }
            set { }
        }
        public LegendType.eConnectionType ConnectionType { get; set; }

        public string sConnectionType
        {
            get { return LegendType.dConnectionType[(int)ConnectionType]; }
            set { }
        }
        /// <summary>
        /// Qty is derived from ElementIds, and hideRow is true when it is zero, so after reset
        /// every row is hidden until ids are added again.
        /// </summary>
        public int Qty { get { return ElementIds.Count; } }

        public string defaultName { get; set; }

        public string ImageFilePath { get; set; }
        public string RfaFilePath { get; set; }
        public List<long> ElementIds { get; set; }

        public List<string> AngledSymbolIds { get; set; }

        public bool hideRow { get { return (Qty == 0); } set { } }

        /// <summary>
        /// Null until read runs; save and reset work on whatever read left here.
        /// </summary>
        public static Dictionary<string, LegendItem> Sprinklers;

        /// <summary>
        /// Maps an annotation name (CSV column 0) to an annotation file base name (column 1);
        /// filled by loadSymbolMap.
        /// </summary>
        public static Dictionary<string, string> symbolMap;

        /// <summary>
        /// Used by JSON deserialization, and gives empty lists when the JSON does not set them.
        /// </summary>
        public LegendItem()
        {
            ElementIds = new List<long>();
            AngledSymbolIds = new List<string>();
        }

        public LegendItem(string typeName, string annotationName, LegendType.eOrientation orientation, LegendType.eConnectionType connectionType, long elementId)
        {
            TypeName = typeName;
            Orientation = orientation;
            ConnectionType = connectionType;
            // The base name comes from symbolMap first, then from defaultAnnotations keyed by the
            // sum of the two enum integers (e.g. 2 and 10 give key 12), then from the fixed
            // fallback. When loadSymbolMap has not run, the map step is skipped.
            if (symbolMap == null || !symbolMap.TryGetValue(annotationName, out string baseName))
            {
                int index = (int)orientation + (int)connectionType;
                if (!LegendType.defaultAnnotations.TryGetValue(index, out baseName))
                {
                    baseName = "Viking NFPA 170 - Pendent"; // ultimate fallback
                }
            }
            // The paths are joined by plain concatenation, so the library folder value has to end
            // with a separator.
            ImageFilePath = config.annotationLibraryFolder + baseName + ".png";
            RfaFilePath = config.annotationLibraryFolder + baseName + ".rfa";
            ElementIds = new List<long>();
            AngledSymbolIds = new List<string>();
            ElementIds.Add(elementId);
        }

        public void setPaths()
        {
        }

        /// <summary>
        /// Returns 1 after telling the user to save when the project has no name; otherwise returns
        /// 0 with Sprinklers set to a non-null dictionary.
        /// </summary>
        public static int read()
        {
            string projectName = RevitUT.revitInfo.getProjectName();
                if (projectName == "")
                {
                    new msgBox(res.Str("Please save your Revit project before using Symbol Manager."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return 1;
                }             

            string file = config.annotationProjectFolder + projectName + ".json";
                if (File.Exists(file))
                {
                    try
                    {
                        // The ?? covers a file whose JSON is the literal null.
                        Sprinklers = JsonConvert.DeserializeObject<Dictionary<string, LegendItem>>(File.ReadAllText(file))
                                     ?? new Dictionary<string, LegendItem>();
                    }
                    catch (Exception ex)
                    {
                        log.warn(log.eApp.ARGUS, "LegendItem.read: failed to deserialize " + file + " | " + ex.GetType().Name + ": " + ex.Message);
                        // Keep a copy of the unreadable file so the next save does not lose its rows.
                        try
                        {
                            // Overwrites any earlier .bak. Sprinklers is then empty, so the next
                            // save writes an empty dictionary over the original file.
                            File.Copy(file, file + ".bak", true);
                        }
                        catch (Exception copyEx)
                        {
                            log.warn(log.eApp.ARGUS, "LegendItem.read: failed to copy " + file + " | " + copyEx.GetType().Name + ": " + copyEx.Message);
                        }
                        Sprinklers = new Dictionary<string, LegendItem>();
                    }
                }
                else
                {
                    Sprinklers = new Dictionary<string, LegendItem>();
                }
                            

            // Rows with an empty image path or an existing file are left alone. For the rest, a
            // file with the same name in the current library folder replaces the image path, and
            // the family path is derived from it. For example, a missing ".../old/X.png" becomes
            // "library/X.png" and "library/X.rfa". These changes live only in memory until save
            // runs.
            foreach (var legend in Sprinklers.Values)
            {
                if (string.IsNullOrEmpty(legend.ImageFilePath) || File.Exists(legend.ImageFilePath))
                    continue;
                string fileName = Path.GetFileName(legend.ImageFilePath);
                string healedPath = Path.Combine(config.annotationLibraryFolder, fileName);
                if (File.Exists(healedPath))
                {
                    log.info(log.eApp.ARGUS, "LegendItem.read: healed stale ImageFilePath for '" + legend.key + "' → " + healedPath);
                    legend.ImageFilePath = healedPath;
                    legend.RfaFilePath = Path.ChangeExtension(healedPath, ".rfa");
                }
                else
                {
                    log.warn(log.eApp.ARGUS, "LegendItem.read: cannot resolve ImageFilePath for '" + legend.key + "', file not found: " + legend.ImageFilePath);
                }
            }

            return 0;
        }
        /// <summary>
        /// With no project name it only logs, unlike read, which shows a message. Write errors are
        /// logged and never rethrown, so callers cannot tell whether the save succeeded.
        /// </summary>
        public static void save()
        {
            string file = "";
            try
            {
                string projectName = RevitUT.revitInfo.getProjectName();
                if (string.IsNullOrEmpty(projectName))
                {
                    log.warn(log.eApp.ARGUS, "LegendItem.save: skipped — project name is empty.");
                    return;
                }
                file = config.annotationProjectFolder + projectName + ".json";
                string jsonString = JsonConvert.SerializeObject(Sprinklers, Formatting.Indented);
                File.WriteAllText(file, jsonString);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.ARGUS, "LegendItem.save: failed | path=" + file + " | " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        
        /// <summary>
        /// New empty lists bring every Qty to 0; the rows themselves and their paths are kept.
        /// </summary>
        public static void reset()
        {
            foreach (LegendItem li in Sprinklers.Values)
            {
                li.ElementIds = new List<long>();
            }
        }

        /// <summary>
        /// The map is replaced before the file check, so a missing or unreadable CSV leaves an
        /// empty map rather than null, and the constructor uses its defaults. Only the first two
        /// comma-separated columns are used, and the first line for a key wins.
        /// </summary>
        public static void loadSymbolMap()
        {
            symbolMap = new Dictionary<string, string>();
            string csvPath = config.annotationLibraryFolder + "VikingSprinklerSymbols.csv";
            if (!System.IO.File.Exists(csvPath))
            {
                log.warn(log.eApp.ARGUS, "loadSymbolMap: CSV not found at " + csvPath);
                new utilsNameSpace.msgBox(res.Str("Symbol map file not found. Symbol Manager may not function correctly."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                using (var reader = new System.IO.StreamReader(csvPath))
                {
                    int lineNumber = 0;
                    while (!reader.EndOfStream)
                    {
                        // Counts blank lines too, so logged numbers match the file's line numbers.
                        lineNumber++;
                        string line = reader.ReadLine();
                        if (string.IsNullOrWhiteSpace(line) == false)
                        {
                            var parts = line.Split(',');
                            if (parts.Length < 2)
                            {
                                log.warn(log.eApp.ARGUS, "loadSymbolMap: skipping malformed line " + lineNumber.ToString() + ": " + line);
                                continue;
                            }
                            if (symbolMap.ContainsKey(parts[0]))
                            {
                                log.info(log.eApp.ARGUS, "loadSymbolMap: duplicate key at line " + lineNumber.ToString() + ": " + line);
                            }
                            else
                            {
                                symbolMap[parts[0]] = parts[1];
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Entries read before the failure stay in symbolMap.
                log.fatal(log.eApp.ARGUS, "loadSymbolMap: failed reading " + csvPath + " | " + ex.GetType().Name + ": " + ex.Message + System.Environment.NewLine + ex.StackTrace, true);
                new utilsNameSpace.msgBox(res.Str("Could not load symbol map. Symbol Manager may not function correctly."), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
