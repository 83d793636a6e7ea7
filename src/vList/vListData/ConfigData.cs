/*
 * Reads and writes application settings in the Windows registry through Regkey, mostly under a
 * "defaults" subkey of the application's base key, and returns a built-in default when a value is
 * missing. The string and number properties persist chosen categories, subcategories, components,
 * diameters, end preps, colours and flags for welded, threaded, drop, pipe, hanger kit, parts kit
 * and fitting selections. The dictionary properties fetch choice lists from the table objects,
 * often keyed by the stored selection, so category leads to subcategory, then component, then a
 * pipe name. Most setters go through the static write, which stores a value only when it differs
 * and then raises the static configChangedEvent.
 */
using configNameSpace;
using Microsoft.Win32;
using System.Collections.Generic;
using BelsaVia;

namespace vListData
{
    /// <summary>
    /// Holds little state of its own: every persisted property reads the registry on each get, so
    /// two instances, or a static and an instance member, see the same values, and a change made
    /// through one shows at once in the other.
    /// </summary>
    public class ConfigData
    {
        /// <summary>
        /// Built once from the base key; the static write, the static Picked* properties and most
        /// instance properties use this path, while userDefaultProjectPath and massSystem sit
        /// directly under the base key.
        /// </summary>
        private static readonly string baseRegKeyDefaults = config_vList.baseRegKey + "\\defaults";

        /// <summary>
        /// Only logs the registry path; it does not call init, so the culture line is logged only
        /// if a caller invokes init separately.
        /// </summary>
        public ConfigData()
        {
            log.info(log.eApp.Form, "Registry :" + config_vList.baseRegKey);
        }

        /// <summary>
        /// Only logs the culture reported by the resource object; nothing here depends on it having
        /// run.
        /// </summary>
        public void init()
        {
          
            log.info(log.eApp.Form, "Language is:" + ZenbeRel.res.getCulture());
        }

        /// <summary>
        /// Uses the four-argument getKey overload with a value from config_vList as the third
        /// argument and an empty string as the last. The setter calls Regkey.setKey directly, so it
        /// raises no configChangedEvent.
        /// </summary>
        public string userDefaultProjectPath
        {
            get
            {
                return Regkey.getKey(config_vList.baseRegKey, "DefaultProjectPath", config_vList.vikingStocklistingWork(), "").ToString();
            }
            set
            {
                Regkey.setKey(config_vList.baseRegKey, "DefaultProjectPath", value);
            }
        }

        /// <summary>
        /// Stored as an int with a default of 1 when missing. Unlike the properties that use write,
        /// the setter stores the value and raises the event with the name "MassSystem" even when
        /// the value has not changed.
        /// </summary>
        public int massSystem
        {
            get
            {
                // The unboxing cast needs the stored value to be a boxed int; any other stored
                // type makes this cast throw.
                return (int)Regkey.getKey(config_vList.baseRegKey, "MassSystem", 1);
            }
            set
            {
                Regkey.setKey(config_vList.baseRegKey, "MassSystem", value);
                // The static event is null while nothing subscribes; the check avoids invoking a
                // null delegate.
                if (configChangedEvent != null)
                   configChangedEvent("MassSystem", value.ToString());
            }
        }

        #region welding vars

        /// <summary>
        /// Derived on each read from the stored weld component, so it follows WeldPipeCom without
        /// being stored itself.
        /// </summary>
        public string WeldPipeTypeName
        {
            get
            {
                return table.components.getPipeName(WeldPipeCom);
            }
        }

        /// <summary>
        /// The first link of the weld selection chain: WeldSubPipes lists subcategories for this
        /// value, WeldSubComs lists components for WeldPipeSub, and WeldPipeTypeName names
        /// WeldPipeCom. The three values are stored independently, so changing the category does
        /// not reset the subcategory or component.
        /// </summary>
        public string WeldPipeCat
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldPipeCat", "V-PDB").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldPipeCat", value);
            }
        }

        /// <summary>
        /// Calls getCategoryPipes on every read and keeps no copy; ThreadCatPipes and CatPipes make
        /// the same call.
        /// </summary>
        public Dictionary<string, string> WeldCatPipes
        {
            get
            {
                return table.category.getCategoryPipes();
            }
        }

        public string WeldPipeSub
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldPipeSub", "V-PDB-Sch40").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldPipeSub", value);
            }
        }

        public Dictionary<string, string> WeldSubPipes
        {
            get
            {
                // Reads the category through table.config rather than this instance; because
                // WeldPipeCat comes from the registry, the key passed is the stored weld category
                // either way.
                return table.subCategory.getSubCategoryPipes(table.config.WeldPipeCat);
            }
        }
       
        /// <summary>
        /// Read by WeldPipeTypeName; with no stored value it falls back to the default component
        /// string here.
        /// </summary>
        public string WeldPipeCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldPipeCom", "V-PDB-Sch40-Sch4021").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldPipeCom", value);
            }
        }

        /// <summary>
        /// Keyed by WeldPipeSub, so after the subcategory changes the next read returns that
        /// subcategory's components.
        /// </summary>
        public Dictionary<string, string> WeldSubComs
        {
            get
            {
                return table.components.getComponentsPipes(WeldPipeSub);
            }
        }

        public long WeldDiameter
        {
            get
            {
                // Defaults to 9 when missing. The stored value is unboxed as int and widened to
                // long, so it must have been written as an int.
                return (int)(Regkey.getKey(baseRegKeyDefaults, "WeldDiameter", 9));
            }
            set
            {
                // The cast boxes an int, so when the stored value is unchanged (say 12 and 12)
                // object.Equals in write matches and nothing is rewritten; a boxed long 12 would
                // not equal a stored int 12.
                write(baseRegKeyDefaults, "WeldDiameter", (int)value);
            }
        }

        public string ThreadPipeCategory
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadPipeCategory", "V-PDB").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadPipeCategory", value);
            }
        }

        public string WeldPipeCategory
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldPipeCategory", "V-PDB").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldPipeCategory", value);
            }
        }

        public string ThreadFittingCategoryGID
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadFittingCategoryGID", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadFittingCategoryGID", value);
            }
        }

        public string ThreadFittingSubCategoryGID
        {
            get
            {
                // Stored under the value name "FittingSubCategory", not the property name, so code
                // reading that registry value directly must use that name.
                return Regkey.getKey(baseRegKeyDefaults, "FittingSubCategory", "27388726-b466-4b19-9145-7d0537789ff5").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "FittingSubCategory", value);
            }
        }

        public string WeldFittingSubCategoryGID
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldFittingSubCategory", "0ad1904f-f42b-4872-b58c-b180e5f1fdbc").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldFittingSubCategory", value);
            }
        }

        public string WeldLineName
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldLineName", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldLineName", value);
            }
        }

        /// <summary>
        /// Defaults to "GG"; the choices shown for it come from EndPrepValuesWeld.
        /// </summary>
        public string WeldEndPrep
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldEndPrep", "GG").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldEndPrep", value);
            }
        }

        /// <summary>
        /// Calls getEndPrepWeld on every read; EndPrepValuesThread makes the matching call for
        /// threaded ends.
        /// </summary>
        public Dictionary<string, string> EndPrepValuesWeld
        {
            get
            {
                return table.components.getEndPrepWeld();
            }
        }

        public string WeldOutlet
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldOutlet", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldOutlet", value);
            }
        }

        /// <summary>
        /// WeldStartPrepSingle, WeldMidPrepSingle and WeldEndPrepSingle are stored under separate
        /// names, each defaulting to "G".
        /// </summary>
        public string WeldStartPrepSingle
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldStartPrepSingle", "G").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldStartPrepSingle", value);
            }
        }

        public string WeldMidPrepSingle
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldMidPrepSingle", "G").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldMidPrepSingle", value);
            }
        }

        public string WeldEndPrepSingle
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldEndPrepSingle", "G").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldEndPrepSingle", value);
            }
        }

        public string WeldColor
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldColor", "None").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldColor", value);
            }
        }

        public string WeldPipeType
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldPipeType", "None").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldPipeType", value);
            }
        }

        #endregion welding vars

        #region threading vars

        /// <summary>
        /// Derived from ThreadPipeCom the same way WeldPipeTypeName follows WeldPipeCom.
        /// </summary>
        public string ThreadPipeTypeName
        {
            get
            {
                return table.components.getPipeName(ThreadPipeCom);
            }
        }

        public string ThreadPipeCat
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadPipeCat", "V-PDB").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadPipeCat", value);
            }
        }

        /// <summary>
        /// Threaded pipes share the same category list as welded pipes and the pipe section; only
        /// the stored selections differ.
        /// </summary>
        public Dictionary<string, string> ThreadCatPipes
        {
            get
            {
                return table.category.getCategoryPipes();
            }
        }

        public string ThreadPipeSub
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadPipeSub", "V-PDB-Sch40").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadPipeSub", value);
            }
        }

        public string ThreadPipeCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadPipeCom", "V-PDB-Sch40-Sch4021").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadPipeCom", value);
            }
        }

        #endregion threading vars

        #region ISP Drop vars

        /// <summary>
        /// Named after the stored drop component, looked up on each read.
        /// </summary>
        public string ISPDropPipeType
        {
            get
            {
                return table.components.getPipeName(ISPDropCom);
            }
        }

        public string ISPDropCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ISPDropCom", "f5fde1af-dfdc-4f89-9584-2ff83d56be42").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ISPDropCom", value);
            }
        }

        /// <summary>
        /// Same int storage rule as WeldDiameter, with a default of 7; its choice list comes from
        /// IspDropComGetDiameter.
        /// </summary>
        public long ISPDropDiameter
        {
            get
            {
                return (int)(Regkey.getKey(baseRegKeyDefaults, "ISPDropDiameter", 7));
            }
            set
            {
                write(baseRegKeyDefaults, "ISPDropDiameter", (int)value);
            }
        }

        /// <summary>
        /// Fixed value with no setter and no registry entry, unlike the welded and threaded end
        /// preps.
        /// </summary>
        public string ISPDropEndPrep
        {
            get
            {
                return "IT";
            }
        }

        /// <summary>
        /// Fixed "Y", which matches a key of MakeOnValues; the threaded and welded make-on flags
        /// are stored instead.
        /// </summary>
        public string ISPDropMakeOn
        {
            get
            {
                return "Y";
            }
        }

        public string ISPDropColor
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ISPDropColor", "None").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ISPDropColor", value);
            }
        }

        public Dictionary<string, string> IspDropComGet
        {
            get
            {
                return table.components.getComponentsISPDrop();
            }
        }

        /// <summary>
        /// Keyed by long, matching the long diameter properties, whereas DiameterValues serves the
        /// welded and threaded diameters.
        /// </summary>
        public Dictionary<long, string> IspDropComGetDiameter
        {
            get
            {
                return table.components.getISPDropDiameters();
            }
        }

        #endregion ISP Drop vars

        #region pipe vars

        public Dictionary<string, string> CatPipes
        {
            get
            {
                return table.category.getCategoryPipes();
            }
        }

        /// <summary>
        /// The general pipe chain runs PipeCat, then PipeSub, then PipeCom, then PipeTypeName, with
        /// each list keyed by the value stored one step before.
        /// </summary>
        public Dictionary<string, string> SubPipes
        {
            get
            {
                return table.subCategory.getSubCategoryPipes(table.config.PipeCat);
            }
        }

        public Dictionary<string, string> SubComs
        {
            get
            {
                return table.components.getComponentsPipes(PipeSub);
            }
        }

        public string PipeTypeName
        {
            get
            {
                return table.components.getPipeName(PipeCom);
            }
        }

        public string PipeCat
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PipeCat", "V-PDB").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PipeCat", value);
            }
        }

        public string PipeSub
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PipeSub", "V-PDB-Sch40").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PipeSub", value);
            }
        }

        public string PipeCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PipeCom", "V-PDB-Sch40-Sch4021").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PipeCom", value);
            }
        }

        #endregion pipe vars

        #region HangerKits

        /// <summary>
        /// These auto-properties are not stored in the registry; they stay null until assigned and
        /// hold lists only for the life of this instance.
        /// </summary>
        public Dictionary<string, string> hCatHangerKit { get; set; }
        public Dictionary<string, string> hSubHangerKit { get; set; }
        public Dictionary<string, string> hComHangerKit { get; set; }

        public string HangerKitCat
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "HangerKitCat", "V-Hangers").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "HangerKitCat", value);
            }
        }

        public string HangerKitSub

        {
            get
            {
                // Falls back to the same subcategory default string as the pipe selections.
                return Regkey.getKey(baseRegKeyDefaults, "HangerKitSub", "V-PDB-Sch40").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "HangerKitSub", value);
            }
        }

        public string HangerKitCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "HangerKitCom", "V-PDB-Sch40-Sch4021").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "HangerKitCom", value);
            }
        }

      

        #endregion HangerKits

        #region PartsKits

        /// <summary>
        /// In-memory lists for the parts kit selection, not persisted and null until assigned.
        /// </summary>
        public Dictionary<string, string> hCatPartsKit { get; set; }
        public Dictionary<string, string> hSubPartsKit { get; set; }
        public Dictionary<string, string> hComPartsKit { get; set; }

        /// <summary>
        /// The parts kit, component part and fitting selections all default to an empty string when
        /// missing, unlike the pipe selections.
        /// </summary>
        public string PartsKitCat
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PartsKitCat", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PartsKitCat", value);
            }
        }

        public string PartsKitSub

        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PartsKitSub", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PartsKitSub", value);
            }
        }

        public string PartsKitCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PartsKitCom", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PartsKitCom", value);
            }
        }

        #endregion PartsKits

        #region componentParts

        /// <summary>
        /// In-memory lists for the four-level part chain of category, subcategory, component and
        /// part; only the chosen keys below are persisted.
        /// </summary>
        public Dictionary<string, string> CatParts { get; set; }
        public Dictionary<string, string> SubParts { get; set; }
        public Dictionary<string, string> ComParts { get; set; }
        public Dictionary<string, string> PartParts { get; set; }

        public string PartCat
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PartCat", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PartCat", value);
            }
        }

        public string PartSub

        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PartSub", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PartSub", value);
            }
        }

        public string PartCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PartCom", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PartCom", value);
            }
        }

        public string PartPart
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PartPart", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PartPart", value);
            }
        }

        #endregion componentParts

        #region FittingParts

        /// <summary>
        /// Same pattern for fittings: the lists live here, null until assigned, and the chosen keys
        /// go to the registry.
        /// </summary>
        public Dictionary<string, string> CatFits { get; set; }
        public Dictionary<string, string> SubFits { get; set; }
        public Dictionary<string, string> ComFits { get; set; }
        public Dictionary<string, string> PartFits { get; set; }

        public string FitCat
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "FitCat", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "FitCat", value);
            }
        }

        public string FitSub

        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "FitSub", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "FitSub", value);
            }
        }

        public string FitCom
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "FitCom", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "FitCom", value);
            }
        }

        public string FitPart
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "FitPart", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "FitPart", value);
            }
        }

        #endregion FittingParts

        #region pipeSearch
        public Dictionary<string, string> hCatPipes { get; set; }
        public Dictionary<string, string> hSubPipes { get; set; }
        public Dictionary<string, string> hComPipes { get; set; }
        public Dictionary<string, string> hPartPipes { get; set; }
        /// <summary>
        /// A plain auto-property, not stored in the registry, unlike PipeCat, PipeSub and PipeCom.
        /// </summary>
        public string PipePart { get; set; }

        /// <summary>
        /// Maps the stored codes to display text; the make-on flags below default to "N" and so
        /// fall on one of these keys.
        /// </summary>
        public Dictionary<string, string> MakeOnValues { get; set; } = new Dictionary<string, string>()
        {
            {  "Y", "Yes" },
            { "N", "No" }
        };
        /// <summary>
        /// Same "Y" and "N" keys as MakeOnValues, with text for the start-flange flags
        /// ThreadMakeOnFlange and WeldMakeOnFlange.
        /// </summary>
        public Dictionary<string, string> MakeOnFlangeValues { get; set; } = new Dictionary<string, string>()
        {
            {  "Y", "Add start flange" },
            { "N", "No start flange" }
        };
        #endregion pipeSearch


        /// <summary>
        /// Same int storage rule as WeldDiameter, with a default of 9.
        /// </summary>
        public long ThreadDiameter
        {
            get
            {
                return (int)(Regkey.getKey(baseRegKeyDefaults, "ThreadDiameter", 9));
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadDiameter", (int)value);
            }
        }

        public string ThreadLineName
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadLineName", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadLineName", value);
            }
        }

        /// <summary>
        /// Supplies the choices for ThreadEndPrep, whose default is "TT".
        /// </summary>
        public Dictionary<string, string> EndPrepValuesThread
        {
            get
            {
                return table.components.getEndPrepThread();
            }
        }

        public string ThreadEndPrep
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadEndPrep", "TT").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadEndPrep", value);
            }
        }

        public string ThreadColor
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadColor", "None").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadColor", value);
            }
        }

        public string ThreadPipeType
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadPipeType", "None").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadPipeType", value);
            }
        }

        public string ThreadMakeOn
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadMakeOn", "N").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadMakeOn", value);
            }
        }

        public string WeldMakeOn
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldMakeOn", "N").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldMakeOn", value);
            }
        }

        public string ThreadMakeOnFlange
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadMakeOnFlange", "N").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadMakeOnFlange", value);
            }
        }

        public string WeldMakeOnFlange
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldMakeOnFlange", "N").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldMakeOnFlange", value);
            }
        }

        /// <summary>
        /// The flange type values default to "N" like the other flags, although MakeOnFlangeValues
        /// covers only the flag properties.
        /// </summary>
        public string ThreadMakeOnFlangeType
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "ThreadMakeOnFlangeType", "N").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "ThreadMakeOnFlangeType", value);
            }
        }

        public string WeldMakeOnFlangeType
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "WeldMakeOnFlangeType", "N").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "WeldMakeOnFlangeType", value);
            }
        }

        /// <summary>
        /// A list keyed by long, matching WeldDiameter and ThreadDiameter.
        /// </summary>
        public Dictionary<long, string> DiameterValues
        {
            get
            {
                return table.components.getDPipeDiameters();
            }
        }

        public Dictionary<string, string> ThreadSubComs
        {
            get
            {
                return table.components.getComponentsPipes(ThreadPipeSub);
            }
        }

        public Dictionary<string, string> ThreadSubPipes
        {
            get
            {
                return table.subCategory.getSubCategoryPipes(table.config.ThreadPipeCat);
            }
        }

        /// <summary>
        /// Provides the choices for WeldColor, ThreadColor and ISPDropColor, each of which defaults
        /// to "None" when missing.
        /// </summary>
        public Dictionary<string, string> ColorValues
        {
            get
            {
                return table.components.getColors();
            }
        }

        /// <summary>
        /// Static, so it can be read without an instance; it uses only the static key path and the
        /// static write.
        /// </summary>
        public static string PickedSubCatGid
        {
            get
            {
                // Uses the four-argument getKey overload with the HangerKits name from
                // Category.eCategoryType as the third argument, the same form as
                // userDefaultProjectPath.
                return Regkey.getKey(baseRegKeyDefaults, "PickedSubCatGid", Category.eCategoryType.HangerKits.ToString(), "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PickedSubCatGid", value);
            }
        }

        /// <summary>
        /// Static like PickedSubCatGid; with nothing stored it returns an empty string.
        /// </summary>
        public static string PickedComponentGid
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PickedComponentGid", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PickedComponentGid",value);
            }
        }

        public static string PickedPartGid
        {
            get
            {
                return Regkey.getKey(baseRegKeyDefaults, "PickedPartGid", "").ToString();
            }
            set
            {
                write(baseRegKeyDefaults, "PickedPartGid", value);
            }
        }

        /// <summary>
        /// Receives the registry value name and the new value as text, for example "WeldEndPrep"
        /// and "BW".
        /// </summary>
        public delegate void configChangedEventDelegate(string actionName, string id);

        /// <summary>
        /// Static, so one subscription gets changes written through any instance, the static
        /// Picked* properties and massSystem.
        /// </summary>
        public static event configChangedEventDelegate configChangedEvent;

        /// <summary>
        /// Stores value under regKey and key, then notifies listeners. Example: if "GG" is stored
        /// and "GG" is set again, nothing happens; setting "BW" writes it and raises the event with
        /// ("WeldEndPrep", "BW").
        /// </summary>
        public static void write(string regKey, string key, object value)
        {
            object orgValue = Regkey.getKey(regKey, key, null);
            // Values are compared with object.Equals, so an equal int or an equal string held in a
            // separate instance is not rewritten and raises no event. A missing value (null) always
            // counts as changed.
            if (!object.Equals(orgValue, value) || orgValue == null)
            {
                // A null value is never stored and raises no event, even when the existing value
                // is missing.
                if (value != null)
                {
                    Regkey.setKey(regKey, key, value);
                    // Raised only after setKey returns, so handlers that read the property get the
                    // new value.
                    if (configChangedEvent != null)
                        configChangedEvent(key, value.ToString());
                }
            }
        }
    }
}
