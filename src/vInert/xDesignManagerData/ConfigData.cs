/*
 * Holds application defaults in a settings store under the path in regKey. Each property reads or
 * writes one named value through Regkey, and every read passes a fallback value. The dictionaries
 * map display labels to stored codes for language, nozzle catalog, connection type and market. The
 * setters for mass system, market and hideEmptySpaces raise the static configChangedEvent with an
 * action name and the new value, so subscribers attach to the class rather than to an instance.
 * Number-formatting settings live under sub-paths of "\\Values".
 */
using System.Collections.Generic;
using BelsaVia;
using ZenbeRel;

namespace xDesignManagerData
{
	public class ConfigData
	{
		/// <summary>
		/// Subscribers receive the setting name (for example "MassSystem" or "market") and the new
		/// value, widened to long.
		/// </summary>
		public delegate void configChangedEventDelegate(string actionName, long id);

		public enum eMarket
		{
			Americas = 1,
			EMEA = 2
		}

		public Dictionary<string, string> languageItems = new Dictionary<string, string>
		{
			{
				"English",
				"en"
			},
			{
				"German",
				"de"
			}
		};

		public Dictionary<string, string> dNozzle = new Dictionary<string, string>
		{
			{
				"NPT/ANSI",
				"NPT/ANSI"
			}
		};

		/// <summary>
		/// Maps each label to the integer stored by the connection property; that property's
		/// fallback of 1 corresponds to "Threaded".
		/// </summary>
		public Dictionary<string, int> dConnection = new Dictionary<string, int>
		{
			{
				"Threaded",
				1
			},
			{
				"Welded",
				0
			}
		};

		/// <summary>
		/// k1 and k2 are sub-paths that reuse the value names var1 to var6. A decimal-places
		/// setting and a trailing-zero setting with the same suffix are therefore a pair, such as
		/// decimalPts_psi and trailZero_psi, both under "var6".
		/// </summary>
		private readonly string k1 = "\\Values\\DecimalPlaces";

		private readonly string k2 = "\\Values\\NoTrailingZeros";

		private readonly string k0 = "\\Values";

		/// <summary>
		/// Starts with Americas only; the constructor adds EMEA when a machine flag in the common
		/// configuration is set.
		/// </summary>
		public Dictionary<string, eMarket> dMarket = new Dictionary<string, eMarket>
		{
			{
				"Americas",
				eMarket.Americas
			}
		};

		/// <summary>
		/// Static and recomputed on each access, so it follows the current configCAA.titleCAA
		/// value.
		/// </summary>
		public static string regKey => "Software\\Contoso\\" + configNameSpace.configCAA.titleCAA + "\\Defaults";

		public int massSystem
		{
			get
			{
				return (int)Regkey.getKey(regKey, "MassSystem", 1, "");
			}
			set
			{
				// The value is persisted first. The conversion mode is switched only when the
				// event has subscribers, and it receives value == 1; subscribers are notified
				// last, so they see the new mode.
				Regkey.setKey(regKey, "MassSystem", value, "");
				if (ConfigData.configChangedEvent != null)
				{
					ConvertMetricImperialCAA.convertMetricImperialCAA.setImperialMetric(value == 1, true);
				}
				ConfigData.configChangedEvent?.Invoke("MassSystem", value);
			}
		}

		public string pipeDetails
		{
			get
			{
				return (string)Regkey.getKey(regKey, "pipeDetails", "off", "");
			}
			set
			{
				Regkey.setKey(regKey, "pipeDetails", value, "");
			}
		}

		public int MXDMTimeout
		{
			get
			{
				return (int)Regkey.getKey(regKey, "MXDMTimeout", 8, "");
			}
			set
			{
				Regkey.setKey(regKey, "MXDMTimeout", value, "");
			}
		}

		public static string projectPath
		{
			get
			{
				// Falls back to the work directory that configCAA supplies when no path is stored.
				return (string)Regkey.getKey(regKey, "ProjektPfad", configNameSpace.configCAA.vikingDesignManagerWork(), "");
			}
			set
			{
				Regkey.setKey(regKey, "ProjektPfad", value, "");
			}
		}

		public int System
		{
			get
			{
				return (int)Regkey.getKey(regKey, "System", Configuration.eAgent.Nitrogen, "");
			}
			set
			{
				Regkey.setKey(regKey, "System", value, "");
			}
		}

		public int SystemType
		{
			get
			{
				return (int)Regkey.getKey(regKey, "SystemType", Configuration.eSystemType.OXEOPRO, "");
			}
			set
			{
				Regkey.setKey(regKey, "SystemType", value, "");
			}
		}

		public string PipeQualityUp
		{
			get
			{
				return (string)Regkey.getKey(regKey, "Rohrquali_hd", SystemConfiguration.PipeConfiguration.ASTM40.Key, "");
			}
			set
			{
				Regkey.setKey(regKey, "Rohrquali_hd", value, "");
			}
		}

		public string PipeQualityDn
		{
			get
			{
				return (string)Regkey.getKey(regKey, "Rohrquali", SystemConfiguration.PipeConfiguration.ASTM40.Key, "");
			}
			set
			{
				Regkey.setKey(regKey, "Rohrquali", value, "");
			}
		}

		public string nozzle
		{
			get
			{
				return (string)Regkey.getKey(regKey, "Duesenkatalog", "NPT/ANSI", "");
			}
			set
			{
				Regkey.setKey(regKey, "Duesenkatalog", value, "");
			}
		}

		/// <summary>
		/// Stored under the "\\Values" sub-path (k0), unlike most other settings, which pass an
		/// empty sub-path.
		/// </summary>
		public int connection
		{
			get
			{
				return (int)Regkey.getKey(regKey, "Verbindung", 1, k0);
			}
			set
			{
				Regkey.setKey(regKey, "Verbindung", value, k0);
			}
		}

		public int guideline
		{
			// In the Americas market the stored value is ignored and 10 is always returned. Writes
			// still go to the store, so they take effect only once the market changes.
			get
			{
				if (!isAmericas)
				{
					return (int)Regkey.getKey(regKey, "Richtlinie", 10, "");
				}
				return 10;
			}
			set
			{
				Regkey.setKey(regKey, "Richtlinie", value, "");
			}
		}

		public int approval
		{
			get
			{
				return (int)Regkey.getKey(regKey, "Approval", 501, "");
			}
			set
			{
				Regkey.setKey(regKey, "Approval", value, "");
			}
		}

		public int hazardScope
		{
			get
			{
				return (int)Regkey.getKey(regKey, "HazardScope", 1600, "");
			}
			set
			{
				Regkey.setKey(regKey, "HazardScope", value, "");
			}
		}

		/// <summary>
		/// Altitude is persisted in metric units: the setter converts feet to metres and stores an
		/// "N2"-formatted string. The getter converts the stored metres back to feet, so callers
		/// use imperial values at both ends.
		/// </summary>
		public double altitude
		{
			get
			{
				return ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF(altitudeNC, true, false);
			}
			set
			{
				Regkey.setKey(regKey, "altitude", ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM(value, false).ToString("N2"), "");
			}
		}

		/// <summary>
		/// Returns the stored metres unconverted. A missing value reads as "0", and text that does
		/// not parse yields 0.0.
		/// </summary>
		public double altitudeNC
		{
			get
			{
				if (double.TryParse((string)Regkey.getKey(regKey, "altitude", "0", ""), out var result))
				{
					return result;
				}
				return 0.0;
			}
		}

		public int decimalPts_con
		{
			get
			{
				return (int)Regkey.getKey(regKey, "var1", 2, k1);
			}
			set
			{
				Regkey.setKey(regKey, "var1", value, k1);
			}
		}

		public int decimalPts_ft
		{
			get
			{
				return (int)Regkey.getKey(regKey, "var2", 2, k1);
			}
			set
			{
				Regkey.setKey(regKey, "var2", value, k1);
			}
		}

		public int decimalPts_ft2
		{
			get
			{
				return (int)Regkey.getKey(regKey, "var3", 2, k1);
			}
			set
			{
				Regkey.setKey(regKey, "var3", value, k1);
			}
		}

		public int decimalPts_ft3
		{
			get
			{
				return (int)Regkey.getKey(regKey, "var4", 2, k1);
			}
			set
			{
				Regkey.setKey(regKey, "var4", value, k1);
			}
		}

		public int decimalPts_lb
		{
			get
			{
				return (int)Regkey.getKey(regKey, "var5", 2, k1);
			}
			set
			{
				Regkey.setKey(regKey, "var5", value, k1);
			}
		}

		public int decimalPts_psi
		{
			get
			{
				return (int)Regkey.getKey(regKey, "var6", 2, k1);
			}
			set
			{
				Regkey.setKey(regKey, "var6", value, k1);
			}
		}

		/// <summary>
		/// Stored as the strings "true" or "false"; any stored text other than exactly "true" reads
		/// as false.
		/// </summary>
		public bool trailZero_con
		{
			get
			{
				return (string)Regkey.getKey(regKey, "var1", "true", k2) == "true";
			}
			set
			{
				Regkey.setKey(regKey, "var1", value ? "true" : "false", k2);
			}
		}

		public bool trailZero_ft
		{
			get
			{
				return (string)Regkey.getKey(regKey, "var2", "true", k2) == "true";
			}
			set
			{
				Regkey.setKey(regKey, "var2", value ? "true" : "false", k2);
			}
		}

		public bool trailZero_ft2
		{
			get
			{
				return (string)Regkey.getKey(regKey, "var3", "true", k2) == "true";
			}
			set
			{
				Regkey.setKey(regKey, "var3", value ? "true" : "false", k2);
			}
		}

		public bool trailZero_ft3
		{
			get
			{
				return (string)Regkey.getKey(regKey, "var4", "true", k2) == "true";
			}
			set
			{
				Regkey.setKey(regKey, "var4", value ? "true" : "false", k2);
			}
		}

		public bool trailZeros_lb
		{
			get
			{
				return (string)Regkey.getKey(regKey, "var5", "true", k2) == "true";
			}
			set
			{
				Regkey.setKey(regKey, "var5", value ? "true" : "false", k2);
			}
		}

		public bool trailZero_psi
		{
			get
			{
				return (string)Regkey.getKey(regKey, "var6", "true", k2) == "true";
			}
			set
			{
				Regkey.setKey(regKey, "var6", value ? "true" : "false", k2);
			}
		}

		public static string designManagerDatPath => configNameSpace.configCommon.MXDMPath + "\\DesignManager.dat";

		public string designManagerBrandDatPath => configNameSpace.configCommon.MXDMPath + "\\DesignManager.brand";

		public string designManagerExePath => configNameSpace.configCommon.MXDMPath + "\\DesignManager.exe";

		public eMarket Market
		{
			get
			{
				// Reads the stored integer and casts it to eMarket without checking whether it is
				// a defined member.
				return (eMarket)(int)Regkey.getKey(regKey, "Market", eMarket.Americas, "");
			}
			set
			{
				Regkey.setKey(regKey, "Market", (int)value, "");
				// The action name here is lowercase "market", unlike "MassSystem" and
				// "hideEmptySpaces".
				ConfigData.configChangedEvent?.Invoke("market", (int)value);
			}
		}

		/// <summary>
		/// Reads Market from the shared table.config instance rather than from this one.
		/// </summary>
		public bool isAmericas => table.config.Market == eMarket.Americas;

		public static event configChangedEventDelegate configChangedEvent;

		public ConfigData()
		{
			BelsaVia.log.info(log.eApp.xDesignManager, "OXEO Design Assistant CADPlugin Registry :" + regKey);
			if (configNameSpace.configCommon.isJohnMachine)
			{
				dMarket.Add("EMEA", eMarket.EMEA);
			}
		}

		public int hideEmptySpaces
		{
			get
			{
				return (int)Regkey.getKey(regKey, "hideEmptySpaces", 1, "");
			}
			set
			{
				Regkey.setKey(regKey, "hideEmptySpaces", value, "");
				ConfigData.configChangedEvent?.Invoke("hideEmptySpaces", value);
			}
		}

		public void init()
		{
			BelsaVia.log.info(log.eApp.xDesignManager, "Language is:" + res.getCulture());
		}
	}
}
