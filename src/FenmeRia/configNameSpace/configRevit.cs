/*
 * Holds the add-in's Revit settings as static members. It builds folder paths from configCommon
 * values such as rpgmData, zenvizoProgramDataDir, vikingProgramData and revitYear. Each folder
 * property ends in a backslash, so getFamilyPath and callers can append names directly. Lists of
 * valid fitting names and the ribbon family dictionaries are declared without values and stay null
 * until assigned. Wizard button image names and icon names are fixed strings. The version and
 * library-type settings are read from and written to the registry through BelsaVia.Regkey on every
 * access.
 */
using System.Collections.Generic;

namespace configNameSpace
{
	public static class configRevit
	{
		/// <summary>
		/// Plain holder of strings for one ribbon entry, used as the value type of the dictionaries
		/// below.
		/// </summary>
		public class ribbonInfo
		{
			public string shortName;
			public string toolTip;
			public string rfaName;
			public string pngName;
			public string altName;
		}

		internal static readonly string showMePng;

		public static string revitProgramDataDir
		{
			get
			{
				// The resolved folder is cached in configCommon.rpgmData; any non-empty value
				// there is returned without checking the disk.
				if (configCommon.rpgmData != "")
				{
					return configCommon.rpgmData;
				}

				// The fixed default folder is tried first and kept only if it exists.
				configCommon.rpgmData = @"C:\ProgramData\Autodesk\";
				if (System.IO.Directory.Exists(configCommon.rpgmData))
				{
					return configCommon.rpgmData;
				}
				
				// The fallback is cached whether or not it exists; if the ProgramData variable is
				// unset, the null concatenates as empty and the result is just \Autodesk\.
				configCommon.rpgmData = System.Environment.GetEnvironmentVariable(@"ProgramData")+@"\Autodesk\";

				return configCommon.rpgmData;
			}
		}
		/// <summary>
		/// Computed once when the class is initialised, so a later change to
		/// configCommon.zenvizoProgramDataDir does not affect it unless this property is set again.
		/// </summary>
		public static string zenvizoProgramDataRevit { get; set; } = configCommon.zenvizoProgramDataDir + @"Revit\";
		public static string zenvizoProgramDataRevitFamilies
		{
			get
			{
				return zenvizoProgramDataRevit + @"Families\";
			}
		}

		public static string zenvizoProgramDataRevitFamiliesYear
		{
			get
			{
				// Example: with revitYear 2024 this is zenvizoProgramDataRevit + Families\2024\.
				return zenvizoProgramDataRevit + @"Families\" + configCommon.revitYear + @"\";
			}
		}

		public static string annotationProjectFolder
		{
			get
			{
				// The three annotation folders share one layout: vikingProgramData +
				// SymbolManager\<Project|Library|Work>\<revitYear>\.
				return configCommon.vikingProgramData + @"SymbolManager\Project\" + configCommon.revitYear + @"\";
			}
		}

		public static string annotationLibraryFolder
		{
			get
			{
				return configCommon.vikingProgramData + @"SymbolManager\Library\" + configCommon.revitYear + @"\";
			}
		}
		public static string annotationWorkFolder
		{
			get
			{
				return configCommon.vikingProgramData + @"SymbolManager\Work\" + configCommon.revitYear + @"\";
			}
		}



		// for the AutoRoute Function
		public static string revitPipeBasePath
		{
			get
			{
				// Built on revitProgramDataDir, so reading this may resolve and cache that folder
				// first.
				return revitProgramDataDir + @"RVT " + configCommon.revitYear + @"\Libraries\US Imperial\Pipe\Fittings\Malleable Iron\Class 300\Threaded\" + "\\";
			}
		}

		public static string revitPipeBasePathGeneric
		{
			get
			{
				// revitProgramDataDir already ends in Autodesk\, so the RVT folder is appended
				// directly.
				return revitProgramDataDir + @"RVT " + configCommon.revitYear + @"\Libraries\US Imperial\Pipe\Fittings\Generic\";
			}
		}

		/// <summary>
		/// Declared without initialisers, so these lists and the dictionaries below are null until
		/// assigned.
		/// </summary>
		public static List<string> validFoamGrateNozzles;

		//product line
		public static List<string> validGroovedFittings;
		public static List<string> validThreadedFittings;
		public static List<string> validMIFittings;
		//product line metric
		public static List<string> validGroovedFittingsMetric;
		public static List<string> validThreadedFittingsMetric;
		public static List<string> validMIFittingsMetric;
		//ASC
		public static List<string> validASC_GroovedFittings;
		public static List<string> validASC_FlangeFittings;
		public static List<string> validASC_ThreadedMIFittings;
		public static List<string> validASC_ThreadedDIFittings;

		//rfa
		//product line
		public static Dictionary<string, ribbonInfo> plSprinklers;
		public static Dictionary<string, ribbonInfo> plDrySprinklers;
		public static Dictionary<string, ribbonInfo> plCleanAgent;
		public static Dictionary<string, ribbonInfo> plFoam;
		public static Dictionary<string, ribbonInfo> plValves;
		public static Dictionary<string, ribbonInfo> plEasyPac;
		//product line for auxiliriry
		public static Dictionary<string, ribbonInfo> plRelatedProducts;
		//utilities
		public static Dictionary<string, ribbonInfo> utSprinkler;
		public static Dictionary<string, ribbonInfo> utCleanAgent;
		//infrastructure
		public static Dictionary<string, ribbonInfo> infItems;

		//GENERIC HANGERS
		public static string OBNENIACylinderDoubleStrut
		{
			get
			{
				return "OBNENIA Cylinder Double Strut";
			}
		}

		public static string OBNENIACylinderSingleStrut
		{
			get
			{
				return "OBNENIA Cylinder Single Strut";
			}
		}

		public static string OBNENIACylinderClamp
		{
			get
			{
				return "OBNENIA Cylinder Clamp";
			}
		}

		//for the wizards project
		public static string OBNENIAManifoldFamilyName { get; set; }

		//TAGS
		public static string pipeTag { get; set; }
		public static string pipeFittingTag { get; set; }
		public static string nozzleTag { get; set; }

		// vList's tag families (Families\<year>\vList\models\<name>.rfa), each with a type of its
		// own name; the pipe tags' names are those vCalc's orphan-tag removal looks for, and every
		// one begins with the "VL" that vList's does.
		public static string vl_line_tag { get; set; } = "VL Line Tag";
		public static string vl_stop_tag { get; set; } = "VL Stop Tag";

		public static string vl_pipe_tag { get; set; } = "VL Pipe Tag";
		public static string vl_pipe_tag_default_type { get; set; } = "VL Pipe Tag";
		public static string vl_vertical_pipe_tag { get; set; } = "VL Vertical Pipe Tag";

		/// <summary>
		/// Button image names come in Selected_ and NotSelected_ pairs per wizard button.
		/// </summary>
		public static string BACK_SELECTED
		{
			get
			{
				return "Selected_Back";
			}
		}
		public static string BACK_NOTSELECTED
		{
			get
			{
				return "NotSelected_Back";
			}
		}
		public static string COMPLETE_SELECTED
		{
			get
			{
				return "Selected_Complete";
			}
		}
		public static string COMPLETE_NOTSELECTED
		{
			get
			{
				return "NotSelected_Complete";
			}
		}
		public static string NEXT_SELECTED
		{
			get
			{
				return "Selected_Next";
			}
		}
		public static string NEXT_NOTSELECTED
		{
			get
			{
				return "NotSelected_Next";
			}
		}
		public static string OK_SELECTED
		{
			get
			{
				return "Selected_Ok";
			}
		}
		public static string OK_NOTSELECTED
		{
			get
			{
				// Its casing "OK" differs from the "Ok" in OK_SELECTED, so the pair can't be
				// produced from one shared suffix.
				return "NotSelected_OK";
			}
		}
		public static string CANCEL_SELECTED
		{
			get
			{
				return "Selected_Cancel";
			}
		}
		public static string CANCEL_NOTSELECTED
		{
			get
			{
				return "NotSelected_Cancel";
			}
		}
		public static string YES_SELECTED
		{
			get
			{
				return "Selected_Yes";
			}
		}
		public static string YES_NOTSELECTED
		{
			get
			{
				return "NotSelected_Yes";
			}
		}
		public static string NO_SELECTED
		{
			get
			{
				return "Selected_No";
			}
		}
		public static string NO_NOTSELECTED
		{
			get
			{
				return "NotSelected_No";
			}
		}

		public static string SKIP_SELECTED
		{
			get
			{
				return "Selected_Skip";
			}
		}
		public static string SKIP_NOTSELECTED
		{
			get
			{
				return "NotSelected_Skip";
			}
		}

		public static string REVIT_LOAD_SELECTED
		{
			get
			{
				return "Selected_LoadRevit";
			}
		}
		public static string REVIT_LOAD_NOTSELECTED
		{
			get
			{
				return "NotSelected_LoadRevit";
			}
		}
		/// <summary>
		/// Icon names: each property returns a fixed string, which is also its own name except for
		/// new_icon and Add_icon, whose casing differs.
		/// </summary>
		public static string new_icon
		{
			get
			{
				return "New_Icon";
			}
		}

		public static string Add_icon
		{
			get
			{
				return "Add_Icon";
			}
		}
		public static string Nozzle_Icon
		{
			get
			{
				return "Nozzle_Icon";
			}
		}

		public static string Container_Icon
		{
			get
			{
				return "Container_Icon";
			}
		}

		public static string DesignCalc_Icon
		{
			get
			{
				return "DesignCalc_Icon";
			}
		}

		public static string Export_Icon
		{
			get
			{
				return "Export_Icon";
			}
		}

		public static string Help_Icon
		{
			get
			{
				return "Help_Icon";
			}
		}

		public static string Import_Icon
		{
			get
			{
				return "Import_Icon";
			}
		}

		public static string Open_Icon
		{
			get
			{
				return "Open_Icon";
			}
		}

		public static string Pipeline_Icon
		{
			get
			{
				return "Pipeline_Icon";
			}
		}

		public static string PipeOptimization_Icon
		{
			get
			{
				return "PipeOptimization_Icon";
			}
		}

		public static string SaveAs_Icon
		{
			get
			{
				return "SaveAs_Icon";
			}
		}

		public static string Save_Icon
		{
			get
			{
				return "Save_Icon";
			}
		}

		public static string Tag_Icon
		{
			get
			{
				return "Tag_Icon";
			}
		}

		public static string Trash_Icon
		{
			get
			{
				return "Trash_Icon";
			}
		}

		public static string Volume_Icon
		{
			get
			{
				return "Volume_Icon";
			}
		}

		public static string Wizard_Icon
		{
			get
			{
				return "Wizard_Icon";
			}
		}

		public static string Print_Icon
		{
			get
			{
				return "Print_Icon";
			}
		}

		public static string Schedule_Icon { get { return "Schedule_Icon"; } }


		public static string lastProductVersion
		{
			get
			{
				// Read from the registry on every access; the cast throws if the stored value is
				// not a string, and the null default is returned when nothing is stored.
				return (string)BelsaVia.Regkey.getKeyLU("lastProductVersion", null, "Server");
			}
			set
			{
				BelsaVia.Regkey.setKeyLU("lastProductVersion", value, "Server");
			}
		}

		public static string zenvizoRibbonVersion
		{
			get
			{
				return (string)BelsaVia.Regkey.getKeyLU("zenvizoRibbonVersion", null, "Server");
			}
			set
			{
				// The setter writes straight to the registry under the same key name and third
				// argument as the getter.
				BelsaVia.Regkey.setKeyLU("zenvizoRibbonVersion", value, "Server");
			}
		}

		public static string productLibraryType
		{
			get
			{
				// Defaults to "Zenvizo" when no value is stored.
				return (string)BelsaVia.Regkey.getKeyLU("productLibraryType", "Zenvizo", "");
			}
			set
			{
				// This setting passes "" as the third argument, where the two version settings
				// pass "Server".
				BelsaVia.Regkey.setKeyLU("productLibraryType", value, "");
			}
		}

		public static string getFamilyPath(string subFolder, string name)
		{
			// Example: subFolder "vList\models" and name "VL Pipe Tag" give
			// zenvizoProgramDataRevitFamiliesYear + "vList\models\VL Pipe Tag.rfa"; name must lack
			// the extension, and a subFolder ending in a backslash would give a doubled separator.
			return zenvizoProgramDataRevitFamiliesYear +
						 subFolder +
						 @"\" +
						 name +
						 ".rfa";
			}

	}
}
