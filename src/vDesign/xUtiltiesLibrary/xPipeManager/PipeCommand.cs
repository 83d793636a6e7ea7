/*
 * Sets up pipe types in a Revit document: it limits fitting angles, can set length rounding,
 * duplicates an existing pipe type under a new name, loads fitting families, and fills the new
 * type's routing preferences with segment and fitting rules. There are two entry points.
 * CreatePipe builds a user-defined type from configuration rows, and the Document overload of
 * CreateEMEAPipe builds a predefined EMEA type. Each entry point stores the document and progress
 * callbacks in static fields, runs all work in one transaction, and reports the outcome through
 * the completion callback. Because the helpers share this static state, an entry point must run
 * before any helper, and calls must not overlap.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using configNameSpace;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using FenmeRia;
using static FenmeRia.LoadFamily;

namespace xUtiltiesLibrary.xPipeManager
{
    public static class PipeCommand
    {

        

        /// <summary>
        /// Every helper reads the document from here. Only the two entry methods that take a
        /// Document assign it, so until one of them runs it is null.
        /// </summary>
        private static Document doc = null;
        /// <summary>
        /// The progress callback is cleared after the work finishes, and also after a failure, so
        /// later direct helper calls report nothing.
        /// </summary>
        private static Action<int, string> _onProgress = null;
        private static Action<string> _onComplete = null;
        /// <summary>
        /// This counter goes up once for each family a loader visits. The percentage reported is
        /// this value divided by _progressTotal, times 100.
        /// </summary>
        private static int _progressCurrent = 0;
        /// <summary>
        /// The expected number of families is computed before loading starts. While it stays zero,
        /// no progress is reported.
        /// </summary>
        private static int _progressTotal = 0;

        
        /// <summary>
        /// Maps a schedule name to its segment, so configuration rows that share a schedule reuse
        /// one segment. GetOrCreatePipe clears it for each new type, and only the CreatePipe path
        /// reads it.
        /// </summary>
        private static readonly Dictionary<string, PipeSegment> segmentCache = new();

        /// <summary>
        /// Maps family name, "family - type", and type name alone to a symbol id. It is cleared
        /// before each load and then rebuilt from the document, so lookups match whatever fitting
        /// symbols the document holds.
        /// </summary>
        private static readonly Dictionary<string, ElementId> loadedFamilies = new();

        /// <summary>
        /// Switches the document's pipe settings to specific angles, then enables each listed angle
        /// that is in validSet and disables every other one. Angles in validSet that the settings
        /// do not already list are not added. This changes the document, so both callers have
        /// already started a transaction.
        /// </summary>
        public static void SetAngles()
        {
            HashSet<double> validSet = new HashSet<double>() { 
                11.25,
                22.5,
                45, 
                90 };


            PipeSettings pipeSettings = PipeSettings.GetPipeSettings(doc);
            pipeSettings.FittingAngleUsage = FittingAngleUsage.UseSpecificAngles;

            IList<double> specificAngles = pipeSettings.GetSpecificFittingAngles();
            // Status is written only when it differs from the wanted state. For example, 30 turns
            // off if it is on, and 45 turns on if it is off.
            foreach (double angle in specificAngles)
            {
                bool current = pipeSettings.GetSpecificFittingAngleStatus(angle);
                if (!validSet.Contains(angle))
                {
                    if (current)
                    {
                        pipeSettings.SetSpecificFittingAngleStatus(angle, false);
                    }
                }
                else if (!current)
                {
                    pipeSettings.SetSpecificFittingAngleStatus(angle, true);
                }
            }                               
        }


        /// <summary>
        /// Sets the length format accuracy to roundTo, sets fractional display and the length
        /// format through GetFormatOptions, writes the units back, and fixes pipe size rounding at
        /// .25 whatever the argument. CreatePipe passes 1.0 / 48.0, and only when
        /// StaticPipeOptions.UseMetric is false.
        /// </summary>
        public static void SetRoundingAndUnits(double roundTo)
        {
            Units units = doc.GetUnits();
            FormatOptions lengthFormatOptions = GetFormatOptions.getLengthFormatOptions(doc, units);
            lengthFormatOptions.Accuracy = roundTo;
            GetFormatOptions.setFractionalDisplayUnit(doc, lengthFormatOptions);
            GetFormatOptions.setLengthFormatOptions(doc, units, lengthFormatOptions);
            // Edits to the Units object take effect only after it is written back to the document
            // here. Without this call, the accuracy change is lost.
            doc.SetUnits(units);
            GetFormatOptions.SetPipeSizeRounding(doc, .25);
        }


        #region EMEA
        /// <summary>
        /// Entry point for EMEA types. It stores the document and callbacks, computes the progress
        /// total, and runs angle setup and creation in one "Pipe Configuration" transaction. If
        /// creation throws, it logs, rolls back, and reports the message as an error. Otherwise it
        /// commits and reports either success or "not created". Creation returns false, for
        /// example, when the name is not a known EMEA key or the type name already exists.
        /// </summary>
        public static void CreateEMEAPipe(Document doc, string name, Action<int, string> onProgress = null, Action<string> onComplete = null)
        {
            PipeCommand.doc = doc;
            _onProgress = onProgress;
            _onComplete = onComplete;

            _progressCurrent = 0;
            // An unknown name gives a total of zero, which turns off progress reports during
            // loading.
            _progressTotal = getEMEAFamilyTotal(name);

            Transaction passTransaction = new Transaction(doc, "Pipe Configuration");
            passTransaction.Start();
            // Angle changes happen inside the same transaction, so a rollback undoes them along
            // with the pipe type.
            SetAngles();
            bool created = false;
            try
            {
                created = PipeCommand.CreateEMEAPipe(name);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.Revit, ex.Message);
                passTransaction.RollBack();
                _onProgress = null;
                _onComplete?.Invoke(string.Format(res.Str("Error: {0}"), ex.Message));
                _onComplete = null;
                return;
            }
            passTransaction.Commit();
            _onProgress = null;
            if (created)
            {
                // This lookup is reached only when creation returned true, and that requires name
                // to be a key of EMEAPipes.
                string baseName = StaticPipeOptions.EMEAPipes[name];
                _onComplete?.Invoke(string.Format(res.Str("Pipe type {0} has been created!"), baseName));
            }
            else
            {
                _onComplete?.Invoke(res.Str("Pipe type was not created."));                
            }
            _onComplete = null;
        }


        /// <summary>
        /// Counts the families the EMEA loaders visit: general, plus threaded, plus either the EU
        /// or the UK group chosen by the base type name. For example, with 10 general, 8 threaded
        /// and 5 EU entries, "MV Pipe - Standard" gives 23. Other base names count only the first
        /// two groups.
        /// </summary>
        private static int getEMEAFamilyTotal(string name)
        {
            if (!StaticPipeOptions.EMEAPipes.ContainsKey(name))
            {
                return 0;
            }
            string baseName = StaticPipeOptions.EMEAPipes[name];
            int famTot = StaticPipeOptions.EMEAGeneral.Count + StaticPipeOptions.ThreadedFittings.Count;
            if (baseName == "MV Pipe - Standard" || baseName == "MV Pipe - Galvanized")
            {
                famTot += StaticPipeOptions.EMEAPipesEU.Count;
            }
            else if (baseName == "MV Pipe - Standard - UK" || baseName == "MV Pipe - Galvanized - UK")
            {
                famTot += StaticPipeOptions.EMEAPipesUK.Count;
            }
            return famTot;
        }
        #endregion


        /// <summary>
        /// Entry point for user-defined types. It follows the same transaction, error and reporting
        /// pattern as the EMEA entry point, but it also applies imperial rounding, and it builds
        /// one configuration for each entry in pt.Data.
        /// </summary>
        public static void CreatePipe(Document doc, UserPipeType pt, Action<int, string> onProgress = null, Action<string> onComplete = null)
        {
            PipeCommand.doc = doc;
            _onProgress = onProgress;
            _onComplete = onComplete;

            _progressCurrent = 0;
            _progressTotal = 0;
            foreach (PipeConfigurationData pipeConfigurationData in pt.Data)
            {
                // Each row reloads its fitting families plus all outlets, so every row adds both
                // counts. For example, two Threaded rows with 12 threaded fittings and 7 outlets
                // each give 38.
                _progressTotal += getRequiredFamilies(pipeConfigurationData.FittingType).Count + StaticPipeOptions.AllOutlets.Count;
            }

            Transaction passTransaction = new Transaction(doc, "Pipe Configuration");
            passTransaction.Start();
            SetAngles();
            if (!StaticPipeOptions.UseMetric)
            {
                SetRoundingAndUnits(1.0 / 48.0);
            }
            bool created;
            try
            {                
                created = PipeCommand.CreatePipeType(pt);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.Revit, ex.Message);
                passTransaction.RollBack();
                _onProgress = null;
                _onComplete?.Invoke(string.Format(res.Str("Error: {0}"), ex.Message));
                _onComplete = null;
                return;
            }
            passTransaction.Commit();            
            _onProgress = null;

            if (created)
            {
                // An empty name falls back to the same default CreatePipeType uses, so the message
                // names the type that was actually created.
                string name = pt.Name == "" ? "New Pipe Type" : pt.Name;
                _onComplete?.Invoke(string.Format(res.Str("Pipe type {0} has been created!"), name));
            }
            else
            {
                _onComplete?.Invoke(res.Str("Pipe type was not created."));                
            }
            _onComplete = null;
        }


        #region EMEA
        /// <summary>
        /// Validates that name is a key in both EMEAPipes and EMEAScheduleData. It then duplicates
        /// a pipe type named by EMEAPipes[name], loads the families, sets Tap junctions, adds one
        /// segment rule for each schedule option, and adds fitting rules from the assignment table
        /// for that base type. It uses the static document, so the Document overload must have set
        /// it first.
        /// </summary>
        public static bool CreateEMEAPipe(string name)
        {
            #region Validate EMEA pipe selection
            if (!StaticPipeOptions.EMEAPipes.ContainsKey(name) || !StaticPipeOptions.EMEAScheduleData.ContainsKey(name))
            {
                MsgBox.Show(string.Format(res.Str("{0} is not a valid EMEA pipe type!"), name), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            #endregion
            #region New EMEA Base Pipe Type
            string type = StaticPipeOptions.EMEAPipes[name];
            PipeType pType = GetOrCreatePipe(type);
            // Null means a pipe type with this name already exists. The user has already been
            // told, so nothing further is added.
            if (pType == null)
            {
                return false;
            }
            #endregion
            #region Load EMEA families                        
            loadRequiredEMEAFamilies(type);
            #endregion
            #region Modified Routing Preferences            
            RoutingPreferenceManager rpm = pType.RoutingPreferenceManager;
            // EMEA types prefer Tap junctions. User-defined types set Tee in addPipeConfiguration
            // instead.
            rpm.PreferredJunctionType = PreferredJunctionType.Tap;
            foreach (var option in StaticPipeOptions.EMEAScheduleData[name])
            {
                // One segment per schedule option; an existing segment with the same name is
                // reused instead of created.
                PipeSegment pipeSegment = GetOrCreateEMEAPipeSegment(name, option.Name);
                RoutingPreferenceRule pipeRule = new RoutingPreferenceRule(pipeSegment.Id, name + " " + option.Name);
                // If SizesMapM has no entry for the minimum or maximum size, the lookup throws
                // before AddRule runs. That one segment rule is then logged and skipped, and the
                // loop continues.
                try
                {
                    PrimarySizeCriterion primarySizeCriterion = new PrimarySizeCriterion(StaticPipeOptions.SizesMapM[option.MinSize], StaticPipeOptions.SizesMapM[option.MaxSize]);
                    pipeRule.AddCriterion(primarySizeCriterion);
                    rpm.AddRule(RoutingPreferenceRuleGroupType.Segments, pipeRule);
                }                
                catch
                {
                    log.warn(log.eApp.Revit, "Failed to add size criterion for " + name + " " + option.Name);
                }
            }
            foreach (var assignment in getEMEAAssignments(type))
            {
                foreach (var option in assignment.Value)
                {
                    ElementId symbol = null;
                    // The family map key is "Name - SubName". Options whose key the loaded
                    // families lack are logged and skipped.
                    if (!loadedFamilies.ContainsKey(option.Name + " - " + option.SubName))
                    {
                        log.warn(log.eApp.Revit, "Failed to find family for " + option.Name + " - " + option.SubName);
                        continue;
                    }
                    // An option named "None" must still have its key resolve, but its rule is
                    // built with symbol left null.
                    if (option.Name != "None") symbol = loadedFamilies[option.Name + " - " + option.SubName];                    
                    RoutingPreferenceRule rule = new RoutingPreferenceRule(symbol, "Fitting");
                    // Unlike the segment rules, these size lookups are not caught here. A missing
                    // size throws up to the entry method, which rolls back the whole transaction.
                    PrimarySizeCriterion sizeCriterion = new PrimarySizeCriterion(StaticPipeOptions.SizesMapM[option.MinSize], StaticPipeOptions.SizesMapM[option.MaxSize]);
                    rule.AddCriterion(sizeCriterion);
                    rpm.AddRule(assignment.Key, rule);
                }
            }
            #endregion
            return true;
        }
        #endregion


        #region EMEA Assignments
        /// <summary>
        /// Returns the fitting assignment table for an EMEA base type name. Any other name gets an
        /// empty dictionary, so no fitting rules are added.
        /// </summary>
        public static Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>> getEMEAAssignments(string type)
        {
            switch (type)
            {
                case "MV Pipe - Standard":
                    return StaticPipeOptions.EMEAPipe;
                case "MV Pipe - Galvanized":
                    return StaticPipeOptions.EMEAPipeGalvanized;
                case "MV Pipe - Standard - UK":
                    return StaticPipeOptions.EMEAPipeUK;
                case "MV Pipe - Galvanized - UK":
                    return StaticPipeOptions.EMEAPipeUKGalvanized;
                default:
                    return new Dictionary<RoutingPreferenceRuleGroupType, List<EMEAPipeOptions>>();
            }
        }
        #endregion


        /// <summary>
        /// Returns null after a message when any pipe type already has this name; it never hands
        /// back the existing type. Otherwise it duplicates the first pipe type the collector
        /// yields, removes all of the copy's routing rules, and empties the segment cache.
        /// </summary>
        public static PipeType GetOrCreatePipe(string name)
        {
            FilteredElementCollector typeCollector = new FilteredElementCollector(doc).WhereElementIsElementType().OfClass(typeof(PipeType));
            foreach (Element e in typeCollector)
            {
                if (e.Name == name)
                {
                    MsgBox.Show(string.Format(res.Str("Pipe type {0} already exists in the model. If this is a non-Viking pipe type, consider using a unique name."), name), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return null;
                }
            }
            if (typeCollector.GetElementCount() == 0)
            {
                // This exception reaches the entry method's catch, which rolls back and reports
                // the message.
                throw new InvalidOperationException(res.Str("No existing pipe types found to duplicate!"));                
            }
            // The duplicate keeps the source type's settings, but its routing rules are cleared on
            // the next line so only rules added here remain.
            PipeType newPipe = (PipeType)((PipeType)typeCollector.FirstElement()).Duplicate(name);
            RPMUtils.ClearAllRules(((MEPCurveType)newPipe).RoutingPreferenceManager);
            segmentCache.Clear();
            return newPipe;
        }


        /// <summary>
        /// Creates the type under pt.Name, or under "New Pipe Type" when the name is empty, then
        /// appends each configuration row's rules in order to that one routing preference manager.
        /// </summary>
        public static bool CreatePipeType(UserPipeType pt)
        {
            PipeType newPipe = GetOrCreatePipe(pt.Name == "" ? "New Pipe Type" : pt.Name);
            if (newPipe == null)
            {
                return false;
            }
            foreach (PipeConfigurationData pcd in pt.Data)
            {
                addPipeConfiguration(((MEPCurveType)newPipe).RoutingPreferenceManager, pcd);
            }
            return true;
        }


        /// <summary>
        /// Loads the families for the row's fitting type, gets the schedule's segment through the
        /// cache, and adds a segment rule limited to the row's size range. It then adds one fitting
        /// rule for each assignment group. Groups whose symbol cannot be resolved are skipped
        /// without a warning.
        /// </summary>
        private static void addPipeConfiguration(RoutingPreferenceManager rpm, PipeConfigurationData pc)
        {
            // This clears and rebuilds loadedFamilies. The map is built from every fitting symbol
            // in the document, so families loaded for earlier rows still resolve.
            loadRequiredFamilies(pc.FittingType);
            Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> assignments = getAssignments(pc.FittingType);

            PipeSegment pipeSegment;

            if (segmentCache.ContainsKey(pc.PipeSchedule))
            {
                pipeSegment = segmentCache[pc.PipeSchedule];
            }
            else
            {
                pipeSegment = GetOrCreatePipeSegment(pc.PipeSchedule);
                segmentCache[pc.PipeSchedule] = pipeSegment;
            }
            
            // Set again on every row, so the junction preference always ends as Tee.
            rpm.PreferredJunctionType = PreferredJunctionType.Tee;
            RoutingPreferenceRule pipeRule = new RoutingPreferenceRule(pipeSegment.Id, pc.PipeSchedule);

          
            // One criterion object limits both the segment rule and every fitting rule of this row
            // to the same size range.
            PrimarySizeCriterion primarySizeCriterion = new PrimarySizeCriterion(pc.MinSizeV, pc.MaxSizeV);

            pipeRule.AddCriterion(primarySizeCriterion);
            
            rpm.AddRule(RoutingPreferenceRuleGroupType.Segments, pipeRule);


            foreach (var assignment in assignments)
            {
                ElementId symbol = determineSymbol(assignment.Key, assignment.Value, pc);
                if (symbol == null) continue;
                RoutingPreferenceRule rule = new RoutingPreferenceRule(symbol, "Fitting");
                rule.AddCriterion(primarySizeCriterion);
                rpm.AddRule(assignment.Key, rule);
            }            
        }


        /// <summary>
        /// Resolves the symbol id for one assignment group. Junctions replace the family according
        /// to pc.OutletType, and crosses do so for "Welded Outlets"; these overrides drop the type
        /// name so lookup goes by family name alone. An OutletType not listed keeps the
        /// assignment's names. In metric mode the family is renamed, except for Instaseal families
        /// and names already renamed.
        /// </summary>
        private static ElementId determineSymbol(RoutingPreferenceRuleGroupType type, PipeFittingAssignment assignment, PipeConfigurationData pc)
        {
            string familyName = assignment.FamilyName;
            string typeName = assignment.TypeName;
            if (type == RoutingPreferenceRuleGroupType.Junctions)
            {
                switch (pc.OutletType)
                {
                    case "GOL":
                        familyName = "VPF GOL";
                        typeName = null;
                        break;
                    case "POL":
                        familyName = "VPF POL";
                        typeName = null;
                        break;
                    case "Instaseal":
                        familyName = "VPF Instaseal";
                        typeName = null;
                        break;
                    case "Grooved MPT Branch":
                        familyName = "VPF Grooved Tee MPT Branch";
                        typeName = null;
                        break;
                    case "Mech Tee (Strap)":
                        familyName = "VPF Mech Tee Strap";
                        typeName = null;
                        break;
                    case "Mech Tee (Coupling - Grooved)":
                        familyName = "VPF Mech Tee Coupling Grooved";
                        typeName = null;
                        break;
                    case "Mech Tee (Coupling - Threaded)":
                        familyName = "VPF Mech Tee Coupling Threaded";
                        typeName = null;
                        break;
                }
            }
            else if (type == RoutingPreferenceRuleGroupType.Crosses)
            {
                if (pc.CrossOutletType == "Welded Outlets")
                {
                    familyName = "VPF 2 Welded Outlet";
                    typeName = null;
                }
            }

            if (StaticPipeOptions.UseMetric && !familyName.Contains("Instaseal") && !familyName.Contains("VPF M "))
            {
                // For example, family "VPF X" with type "T" gives the key "VPF M X - T" in metric
                // mode and "VPF X - T" otherwise.
                familyName = familyName.Replace("VPF ", "VPF M ");
            }

            string key = typeName == null ? familyName : familyName + " - " + typeName;
            if (!loadedFamilies.ContainsKey(key))
            {
                // Null tells addPipeConfiguration to skip this group, leaving it with no fitting
                // rule.
                return null;
            }

            return loadedFamilies[key];
        }


        #region EMEA Family Loading
        /// <summary>
        /// Clears the family map, loads the general group and the threaded fittings (always under
        /// metric names), then loads the EU or UK group chosen by base type name. Finally it
        /// rebuilds the map from the document. An unknown type loads only the first two groups.
        /// </summary>
        private static void loadRequiredEMEAFamilies(string type)
        {            
            loadedFamilies.Clear();
            loadEMEAFamilyGroup(StaticPipeOptions.EMEAGeneral, "EMEAPipes");
            loadEMEAFamilyGroup(StaticPipeOptions.ThreadedFittings, "Pipe", true);
            switch (type)
            {
                case "MV Pipe - Standard":
                    loadEMEAFamilyGroup(StaticPipeOptions.EMEAPipesEU, "EMEAPipesEU");
                    break;
                case "MV Pipe - Galvanized":
                    loadEMEAFamilyGroup(StaticPipeOptions.EMEAPipesEU, "EMEAPipesEU");
                    break;
                case "MV Pipe - Standard - UK":
                    loadEMEAFamilyGroup(StaticPipeOptions.EMEAPipesUK, "EMEAPipesUK");
                    break;
                case "MV Pipe - Galvanized - UK":
                    loadEMEAFamilyGroup(StaticPipeOptions.EMEAPipesUK, "EMEAPipesUK");
                    break;
            }
            cacheLoadedFamilies();
        }


        /// <summary>
        /// Any entry whose name contains "Instaseal" is skipped entirely: it is neither counted
        /// toward progress nor loaded. With forceMetricName set, "VPF " becomes "VPF M " whatever
        /// UseMetric says. For example, entry 6 of a 24-family total reports (int)(6 / 24.0 * 100)
        /// = 25.
        /// </summary>
        private static void loadEMEAFamilyGroup(List<string> families, string group, bool forceMetricName = false)
        {
            foreach (var f in families)
            {
                string curF = f;
                if (!f.Contains("Instaseal"))
                {
                    if (forceMetricName)
                    {
                        curF = f.Replace("VPF ", "VPF M ");
                    }
                    _progressCurrent++;
                    if (_onProgress != null && _progressTotal > 0)
                    {
                        int perc = (int)((double)_progressCurrent / _progressTotal * 100);
                        // The label only says whether the family file is already in the local
                        // family folder; either way loadFamily is called next.
                        string action = isFamilyCached(group, curF) ? res.Str("Loading: {0}") : res.Str("Downloading: {0}");
                        _onProgress(perc, string.Format(action, curF));
                    }
                    LoadFamily.loadFamily(doc, group, curF);
                }
            }
        }
        #endregion


        #region Family Loading
        /// <summary>
        /// Grooved and SR Grooved fittings load from the "PipeV2" folder and other types from
        /// "Pipe". Outlets always load from "PipeV2". An unknown fitting type loads only the
        /// outlets.
        /// </summary>
        private static void loadRequiredFamilies(string type)
        {          
            loadedFamilies.Clear();
            string folder = type == "Grooved" || type == "SR Grooved" ? "PipeV2" : "Pipe";
            loadFamilyGroup(getRequiredFamilies(type), folder);
            loadFamilyGroup(StaticPipeOptions.AllOutlets, "PipeV2");            
            cacheLoadedFamilies();
        }


        /// <summary>
        /// Unlike the EMEA loader, this one loads Instaseal entries too, just without renaming
        /// them. The metric rename here follows UseMetric, and every entry counts toward progress.
        /// </summary>
        private static void loadFamilyGroup(List<string> families, string group)
        {
            foreach (var f in families)
            {
                string curF = f;
                if (StaticPipeOptions.UseMetric && !f.Contains("Instaseal"))
                {
                    curF = f.Replace("VPF ", "VPF M ");                    
                }
                _progressCurrent++;
                if (_onProgress != null && _progressTotal > 0)
                {
                    int perc = (int)((double)_progressCurrent / _progressTotal * 100);
                    string action = isFamilyCached(group, curF) ? res.Str("Loading: {0}") : res.Str("Downloading: {0}");
                    _onProgress(perc, string.Format(action, curF));
                }
                LoadFamily.loadFamily(doc, group, curF);
            }
        }


        /// <summary>
        /// Checks for the .rfa file at the configured families-year path, followed by product,
        /// "\models\" and the file name. Only the progress label depends on the result.
        /// </summary>
        private static bool isFamilyCached(string product, string familyName)
        {
            string fileName = familyName + ".rfa";
            return File.Exists(configRevit.zenvizoProgramDataRevitFamiliesYear + product + "\\models" + "\\" + fileName);
        }
        #endregion


        /// <summary>
        /// Grooved and SR Grooved share one family list but have separate assignment tables. Any
        /// other type gets an empty table, so a row of that type receives only its segment rule.
        /// </summary>
        private static Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment> getAssignments(string type)
        {
            switch (type)
            {
                case "Grooved":
                    return StaticPipeOptions.GroovedAssignments;
                case "SR Grooved":
                    return StaticPipeOptions.SRGroovedAssignments;
                case "Threaded":
                    return StaticPipeOptions.ThreadedAssignments;
                case "Class 300 Threaded":
                    return StaticPipeOptions.Threaded300Assignments;
                default:
                    return new Dictionary<RoutingPreferenceRuleGroupType, PipeFittingAssignment>();
            }
        }


        /// <summary>
        /// Returns the shared lists from StaticPipeOptions itself, not copies. An unknown type
        /// yields an empty list, so CreatePipe counts only the outlets for such a row.
        /// </summary>
        private static List<string> getRequiredFamilies(string type)
        {
            switch (type)
            {
                case "Grooved":
                case "SR Grooved":
                    return StaticPipeOptions.GroovedFittings;
                case "Threaded":
                    return StaticPipeOptions.ThreadedFittings;
                case "Class 300 Threaded":
                    return StaticPipeOptions.Threaded300Fittings;
                default:
                    return new List<string>();
            }
        }


        private static Dictionary<string, FamilySymbol> cacheLoadedFamilies()
        {
            // Scans every pipe fitting type in the document, not just the ones loaded just now.
            FilteredElementCollector symbolCollector = new FilteredElementCollector(doc).WhereElementIsElementType().OfCategory(BuiltInCategory.OST_PipeFitting);
            Dictionary<string, FamilySymbol> compAssignments = new Dictionary<string, FamilySymbol>();
            foreach (FamilySymbol fs in symbolCollector)
            {
                // Each symbol is stored under three keys. When two symbols share a key, for
                // example the same family name, the last one visited wins.
                loadedFamilies[fs.FamilyName] = fs.Id;
                loadedFamilies[fs.FamilyName + " - " + fs.Name] = fs.Id;
                loadedFamilies[fs.Name] = fs.Id;                
            }
            return compAssignments;
        }


        #region EMEA Setup


        /// <summary>
        /// Galvanized is chosen when the EMEA key name contains "Galvanized"; any other name gets
        /// "Steel, Carbon".
        /// </summary>
        public static string GetEMEAMaterialName(string name)
        {
            string materialName = "Steel, Carbon";
            if (name.Contains("Galvanized"))
            {
                materialName = "Steel, Galvanized";
            }
            return materialName;
        }


        /// <summary>
        /// For example, "Steel, Carbon" with "EN 10217-1" gives "Steel, Carbon - VK EN 10217-1".
        /// This is the name compared against existing segments.
        /// </summary>
        public static string GetEMEASegmentName(string materialName, string schedule)
        {
            return materialName + " - VK " + schedule;
        }


        /// <summary>
        /// Returns an existing segment with the derived name when there is one. Otherwise it gets
        /// or creates the material, gets or creates the schedule without the " M" suffix, and
        /// creates the segment with sizes forced to metric.
        /// </summary>
        public static PipeSegment GetOrCreateEMEAPipeSegment(string name, string schedule)
        {
            string materialName = GetEMEAMaterialName(name);
            string segmentName = GetEMEASegmentName(materialName, schedule);
            Element segment = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeSegments).FirstOrDefault(s => s.Name == segmentName);
            if (segment != null)
            {
                return segment as PipeSegment;
            }
            ElementId materialId = GetOrCreateMaterial(materialName);
            ElementId pipeScheduleId = GetOrCreateSchedule(schedule, false);
            List<MEPSize> sizes = getScheduleSizes(schedule, true);
            return PipeSegment.Create(doc, materialId, pipeScheduleId, sizes);
        }

        #endregion


        /// <summary>
        /// Looks for the segment named "Steel, Carbon - VK &lt;schedule&gt;", with " M" appended in
        /// metric mode. For example, "Steel, Carbon - VK Schedule 40 M". If none exists, it creates
        /// one from the matching material, schedule and sizes; the schedule gets the same " M"
        /// suffix.
        /// </summary>
        public static PipeSegment GetOrCreatePipeSegment(string schedule)
        {
            string materialName = "Steel, Carbon";
            string segName = "VK " + schedule;
            if (StaticPipeOptions.UseMetric)
            {
                segName += " M";
            }            
            Element segment = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeSegments).FirstOrDefault(s => s.Name == materialName + " - " + segName);
            if (segment != null)
            {
                return segment as PipeSegment;
            }
            
            ElementId materialId = GetOrCreateMaterial(materialName);
            ElementId pipeScheduleId = GetOrCreateSchedule(schedule);
            List<MEPSize> sizes = getScheduleSizes(schedule);
            return PipeSegment.Create(doc, materialId, pipeScheduleId, sizes);            
        }


        /// <summary>
        /// Picks a size table by schedule name; any unknown name falls back to Schedule 40. In
        /// metric mode, whether from UseMetric or forceMetric, nominal sizes are mapped through
        /// SizesMapMV and sizes missing from that map are dropped. Otherwise the nominal diameter
        /// is divided by 12. Inner and outer diameters are always divided by 12.
        /// </summary>
        private static List<MEPSize> getScheduleSizes(string schedule, bool forceMetric=false)
        {
            List<MEPSize> mepsizes;
            switch (schedule)
            {                
                case "Schedule 7":
                    mepsizes = new List<MEPSize>(PipeData.Schedule7Sizes);
                    break;
                case "Schedule 10":
                    mepsizes = new List<MEPSize>(PipeData.Schedule10Sizes);
                    break;
                case "Schedule 40":
                    mepsizes = new List<MEPSize>(PipeData.Schedule40Sizes);
                    break;
                case "Schedule 80":
                    mepsizes = new List<MEPSize>(PipeData.Schedule80Sizes);
                    break;
                case "EN 10217-1":
                    mepsizes = new List<MEPSize>(PipeData.EN10217_1);
                    break;
                case "EN 10255 - Medium":
                    mepsizes = new List<MEPSize>(PipeData.EN10255_Medium);
                    break;
                default:
                    mepsizes = new List<MEPSize>(PipeData.Schedule40Sizes);
                    break;
            }
            List<MEPSize> nominalSizes = new List<MEPSize>();
            foreach (var size in mepsizes)
            {
                bool metric = StaticPipeOptions.UseMetric || forceMetric;
                try
                {
                    if (metric && !PipeData.SizesMapMV.ContainsKey(size.NominalDiameter))
                    {
                        continue;                        
                    }
                    // Each size is flagged for both size lists and sizing. If one size throws, it
                    // is logged and left out while the others are still added.
                    nominalSizes.Add(new MEPSize(metric ? PipeData.SizesMapMV[size.NominalDiameter] : (size.NominalDiameter / 12), size.InnerDiameter / 12, size.OuterDiameter / 12, true, true));
                }
                catch (Exception ex)
                {
                    log.fatal(log.eApp.Revit, ex.Message);
                }
            }
            return nominalSizes;
        }


        /// <summary>
        /// The schedule is named "VK " plus the schedule, with " M" added only when UseMetric and
        /// canMetric are both true. For example, "Schedule 10" in metric mode becomes "VK Schedule
        /// 10 M". An existing schedule's id is returned; otherwise a new one is created.
        /// </summary>
        public static ElementId GetOrCreateSchedule(string schedule = "Schedule 40", bool canMetric=true)
        {
            string metric = StaticPipeOptions.UseMetric && canMetric ? " M" : "";
            ElementId pipeScheduleId = PipeScheduleType.GetPipeScheduleId(doc, "VK " + schedule + metric);
            if (pipeScheduleId == ElementId.InvalidElementId)
            {
                return PipeScheduleType.Create(doc, "VK " + schedule + metric).Id;
            }
            else
            {
                return pipeScheduleId;
            }            
        }


        /// <summary>
        /// Scans all materials for an exact name match; if several match, the last one wins. When
        /// none exists it creates the material and sets its color to one of two fixed values,
        /// chosen by whether the name is "Steel, Galvanized".
        /// </summary>
        public static ElementId GetOrCreateMaterial(string materialName = "Steel, Carbon")
        {
            FilteredElementCollector materialCollector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Materials);
            Element existing = null;
            foreach (Element e in materialCollector)
            {
                if (e.Name == materialName)
                {
                    existing = e;
                }
            }
            if (existing == null)
            {
                existing = doc.GetElement(Material.Create(doc, materialName));
                
                if (materialName == "Steel, Galvanized")
                {
                    existing.get_Parameter(BuiltInParameter.MATERIAL_COLOR).Set(7895160);
                }
                else
                {
                    existing.get_Parameter(BuiltInParameter.MATERIAL_COLOR).Set(8355711);
                }
            }
            return existing.Id;
        }
    }
}
