/*
 * Holds a small catalog of pipe types and chooses which ones a design may use. setPipe rebuilds
 * the upstream and downstream choices from the agent, region and system type. It then either
 * pushes the chosen pair to the plant table or corrects the configuration's selected qualities to
 * allowed ones. getPipeType maps a pressure rating and standard back to a name, building one from
 * the psi value when the catalog has no match. getPipeTypeBOM rewrites one of those names for
 * bills of material.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BelsaVia;

namespace SystemConfiguration {
	public static class PipeConfiguration {
		/// <summary>
		/// Searches allPipeTypes in list order for an exact Bar and Standard match, e.g. (60,
		/// "ASTM") gives "ASTM Sch 40" and (60, "ISO") gives "ISO 870 psi". For (100, "ISO"), if
		/// barToPsi returned 1450.38, the result would be "ISO 1450".
		/// </summary>
		public static string getPipeType(long bar, string quality) {
			foreach (var pipe in allPipeTypes) {
				if (pipe.Bar == bar && pipe.Standard == quality) {
					return pipe.Name;
				}
			}
			// Adding 0.5 before taking the whole part rounds half up.
			return quality + " " + Math.Floor(ConvertMetricImperialCAA.convertMetricImperialCAA.barToPsi(bar, true) + 0.5).ToString();
		}

		/// <summary>
		/// Only ASTM40's name contains the replaced text, so every other name, including built
		/// fallbacks, passes through unchanged.
		/// </summary>
		public static string getPipeTypeBOM(long bar, string quality) {
			return getPipeType(bar, quality).Replace("ASTM Sch 40", "A53 A or B seamless or ERW");
		}

		public static void setPipe(xDesignManagerData.Configuration.AgentInfo agentInfo, bool bUpdate = false) {
			// Fresh dictionaries on every call mean choices from a previous agent never carry
			// over; a throw below leaves them empty.
			dPipeQualityUp = new Dictionary<string, pipeInfo>();
			dPipeQualityDn = new Dictionary<string, pipeInfo>();
			switch (agentInfo.Agent) {
				case xDesignManagerData.Configuration.eAgent.Co2hp:
				case xDesignManagerData.Configuration.eAgent.Co2lp:
				log.fatal(log.eApp.CAA, "No pipe type support for CO2", true);
				throw new Exception("CO2 is not supported in set pipe type");
				case xDesignManagerData.Configuration.eAgent.MX1230:
				dPipeQualityUp["ASTM40"] = ASTM40;
				dPipeQualityDn["ASTM40"] = ASTM40;
				if (bUpdate) {
					// updatePipe takes downstream then upstream values for bar, standard and key,
					// as the mixed cases below show.
					xDesignManagerData.table.plant.updatePipe(ASTM40.Bar, ASTM40.Bar, ASTM40.Standard, ASTM40.Standard, ASTM40.Key, ASTM40.Key);
				}
				break;
				default:
				// In the Americas, PRO uses ASTM160 upstream and ASTM40 downstream, CF uses ASTM40
				// both ways, and any other system type throws.
				if (xDesignManagerData.table.config.isAmericas) {
					if (agentInfo.SystemType == xDesignManagerData.Configuration.eSystemType.OXEOPRO) {
						dPipeQualityUp["ASTM160"] = ASTM160;
						dPipeQualityDn["ASTM40"] = ASTM40;
						if (bUpdate) {
							xDesignManagerData.table.plant.updatePipe(ASTM40.Bar, ASTM160.Bar, ASTM40.Standard, ASTM160.Standard, ASTM40.Key, ASTM160.Key);
						}
					}
					else if (agentInfo.SystemType == xDesignManagerData.Configuration.eSystemType.OXEOCF) {
						dPipeQualityUp["ASTM40"] = ASTM40;
						dPipeQualityDn["ASTM40"] = ASTM40;
						if (bUpdate) {
							xDesignManagerData.table.plant.updatePipe(ASTM40.Bar, ASTM40.Bar, ASTM40.Standard, ASTM40.Standard, ASTM40.Key, ASTM40.Key);
						}
					}
					else {
						log.fatal(log.eApp.CAA, "No system type support in set pipe type", true);
						throw new Exception("No system type support in set pipe type");
					}
				}
				else if (agentInfo.SystemType == xDesignManagerData.Configuration.eSystemType.OXEOPRO) {
					// Two upstream choices are offered, but an update applies ISO200. These keys
					// come from Key, and ISO870's key is "EN870", not its name.
					dPipeQualityUp[ISO200.Key] = ISO200;
					dPipeQualityUp[ISO300.Key] = ISO300;
					dPipeQualityDn[ISO870.Key] = ISO870;
					if (bUpdate) {
						xDesignManagerData.table.plant.updatePipe(ISO870.Bar, ISO200.Bar, ISO870.Standard, ISO200.Standard, ISO870.Key, ISO200.Key);
					}
				}
				else if (agentInfo.SystemType == xDesignManagerData.Configuration.eSystemType.OXEOCF) {
					dPipeQualityUp[ISO870.Key] = ISO870;
					dPipeQualityDn[ISO870.Key] = ISO870;
					if (bUpdate) {
						xDesignManagerData.table.plant.updatePipe(ISO870.Bar, ISO870.Bar, ISO870.Standard, ISO870.Standard, ISO870.Key, ISO870.Key);
					}
				}
				else {
					log.fatal(log.eApp.CAA, "No system type support in set pipe type OXEO EMEA", true);
					throw new Exception("No system type support in set pipe type OXEO EMEA");
				}
				break;
			}
			// A selection missing from the new choices falls back to the first key, e.g. "ASTM40"
			// upstream on an Americas PRO agent becomes "ASTM160".
			if (!bUpdate) {
				xDesignManagerData.table.config.PipeQualityUp = dPipeQualityUp.ContainsKey(xDesignManagerData.table.config.PipeQualityUp) ? xDesignManagerData.table.config.PipeQualityUp : dPipeQualityUp.Keys.First();
				xDesignManagerData.table.config.PipeQualityDn = dPipeQualityDn.ContainsKey(xDesignManagerData.table.config.PipeQualityDn) ? xDesignManagerData.table.config.PipeQualityDn : dPipeQualityDn.Keys.First();
			}
		}

		/// <summary>
		/// Null until the first setPipe call.
		/// </summary>
		public static Dictionary<string, pipeInfo> dPipeQualityUp = null;
		public static Dictionary<string, pipeInfo> dPipeQualityDn = null;

		/// <summary>
		/// Arguments are key, standard, name, metric name and bar; ASTM40 and ISO870 share 60 bar
		/// and a metric name but differ in standard.
		/// </summary>
		public static pipeInfo ASTM40 = new pipeInfo("ASTM40", "ASTM", "ASTM Sch 40", "ISO 60 bar", 60);
		public static pipeInfo ISO870 = new pipeInfo("EN870", "ISO", "ISO 870 psi", "ISO 60 bar", 60);
		public static pipeInfo ASTM160 = new pipeInfo("ASTM160", "ASTM", "ASTM A106C", "ASTM A106C", 300);
		public static pipeInfo ISO200 = new pipeInfo("ISO200", "ISO", "ISO 2900 psi", "ISO 200 bar", 200);
		public static pipeInfo ISO300 = new pipeInfo("ISO300", "ISO", "ISO 4350 psi", "ISO 300 bar", 300);

		/// <summary>
		/// Order matters to getPipeType, which returns the first match.
		/// </summary>
		public static List<pipeInfo> allPipeTypes = new List<pipeInfo>() { ASTM40, ISO870, ASTM160, ISO200, ISO300 };

		public class pipeInfo {
			public pipeInfo(string key, string standard, string name, string nameMetric, int bar) {
				Key = key;
				Standard = standard;
				Name = name;
				NameMetric = nameMetric;
				Bar = bar;
			}

			public string Key { get; set; }
			public string Standard { get; set; }
			public string Name { get; set; }
			public string NameMetric { get; set; }
			public int Bar { get; set; }

			/// <summary>
			/// Name for imperial units, NameMetric when metric units are active.
			/// </summary>
			public string DisplayName {
				get {
					if (!ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric) {
						return Name;
					}
					return NameMetric;
				}
			}
		}

		/// <summary>
		/// Explicit numbers keep each member's value independent of declaration order.
		/// </summary>
		public enum ePipeType {
			ISO = 701,
			ASTM = 702,
			ISO30 = 703,
			ISO60 = 704,
			ISO100 = 705,
			ISO140 = 706,
			ASTM40 = 707,
			ASTM80 = 708,
			ASTM160 = 709,
			Quantum140 = 710,
			GBT40 = 711,
			GBT80 = 712,
			GBT = 713,
			ISO200 = 714,
			ISO300 = 715,
			DIN2448 = 716,
			DIN2448128 = 717,
			DIN2458 = 718,
			DIN245860 = 719,
			none = 0
		}
	}
}
