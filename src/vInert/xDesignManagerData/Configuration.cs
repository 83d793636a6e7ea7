/*
 * Keeps a catalog of selectable extinguishing agents and system types, and the agent chosen for
 * the current project, and derives the rest of the system setup from that choice. `init` or `set`
 * picks one `AgentInfo` entry and passes it to `initialize`. `initialize` swaps the nozzle and
 * flask tables and recomputes the discharge, concentration and temperature ranges. It then pulls
 * out-of-range project values back to the defaults and sets pipes and pressure. When a file is
 * open, it also writes the plant fields, picks a nozzle catalog and raises the change events. All
 * of this state is shared through the static `table` object.
 */
using System;
using System.Collections.Generic;
using SystemConfiguration;
using BelsaVia;
using CleanAgentAssistant.helpers;
using ZenbeRel;
using ConvertMetricImperialCAA;

namespace xDesignManagerData
{
    public class Configuration
    {
        /// <summary>
        /// Stored as plain integers in `table.config.System` and `table.project.System` and cast
        /// back, so these numeric values must stay stable.
        /// </summary>
        public enum eAgent { Argon = 1, Nitrogen = 2, Co2hp = 3, Co2lp = 4, MX1230 = 5, MX200 = 6, IG55 = 7, IG541 = 8 }
        /// <summary>
        /// These numeric codes are persisted in `table.config.SystemType` and
        /// `table.plant.SystemType`, and `getAgentInfo` compares them as integers.
        /// </summary>
        public enum eSystemType
        {
            NONE = -1,
            CO2HP = 401,
            CO2LP = 402,
            OXEOPRO = 403,
            OXEOCF = 404,
            CHEMIE = 406,
        }
        /// <summary>
        /// The `AgentInfo` constructor indexes this map, so every system type used in `dAgentInfo`
        /// needs an entry here or construction throws. It must also stay declared above
        /// `dAgentInfo`, because static field initializers run in text order. For example,
        /// `OXEOPRO` gives the suffix " PR".
        /// </summary>
        public static Dictionary<eSystemType, string> dSystemType = new Dictionary<eSystemType, string>()
        {
            { eSystemType.NONE, "" },
            { eSystemType.OXEOPRO, " PR" },
            { eSystemType.OXEOCF, " CF" },
            { eSystemType.CHEMIE, "" },
            { eSystemType.CO2HP, "" },
            { eSystemType.CO2LP, "" }
        };
        /// <summary>
        /// The `AgentInfo` constructor sets `surfaceFire` for CO2 agents and `standard` for all
        /// others; `setDischargeTime` reads it for the IG541 default and the non-Americas CF
        /// default.
        /// </summary>
        public enum eHazardType
        {
            standard = 104,
            surfaceFire = 101,
            deepseatedFire = 102,
            extendedDischarge = 103,
            slowgrowingFire = 105,
        }
        public enum eApplicationType { localApplication = 206, totalFlooding = 207, extendedDischarge = 208 }
        public enum eMethodType { totalFlooding = 201, localApplicationVolume = 202, extendedDischarge = 203, none = 0 }
        public enum eGuidelineType { NFPA = 601, VdS = 602, ISO = 603, SOLAS = 604, TRVB = 605, none = 0 }
        public enum eApprovalType { UL = 501, FM = 502, VdS = 503, none = 504 } 
        public enum eCalculationSpec { fromDesign = 450, asBuilt = 451, pipeEstimation = 452 }
        public enum eSpecialOptionType
        {
            standard = 301,
            electrical = 303,
            cableFloor = 399,
            noMaxAmount = 304,
            marine2Drittel = 310,
            marine85Prozent = 311,
            marineCargo = 306,
            storagesDucts = 312,
            dustCollectors = 313,
            kb60 = 314,
            kb120 = 315,
        }
        /// <summary>
        /// Built afresh on each read from `getGuidlineForMarket`, so it follows the current market
        /// setting, and changes a caller makes to the returned dictionary are not kept.
        /// </summary>
        public Dictionary<int, string> dGuideline { get { return getGuidlineForMarket(); } }

        private static readonly string pm1230 = "https://www.manufacturer.example/products/special-hazards/oxeo";
        private static readonly string dm1230 = "https://www.manufacturer.example/sites/default/files/documents/F_012319_19.1_932157_R00_V00_Design-Manual_OBNENIA1230_en_NOVDS.pdf";

        private static readonly string pmOxeo = "https://www.manufacturer.example/products/special-hazards/oxeo";
        private static readonly string dmOxeo = "https://www.manufacturer.example/products/special-hazards/oxeo-clean-agent-extinguishing-systems/oxeo-system-manual";
        public static readonly string dmOxeoMore = "https://www.manufacturer.example/products/special-hazards/oxeo-clean-agent-extinguishing-system/additional-oxeo-design-information-0";


        // Key is radioButton Name        // Points to Agent/SystemType
        public static Dictionary<string, AgentInfo> dAgentInfo = new Dictionary<string, AgentInfo>() {
        { "rb1230", new AgentInfo(                      eAgent.MX1230,      "Novec 1230 (FK-5-1-12)",                   "MX1230",       "OBNENIA1230",      eSystemType.CHEMIE,         pm1230, dm1230) },
        { "rbArgonPR",      new AgentInfo(              eAgent.Argon,      "Argon (IG-01) Pressure Relief",    "IG01/ARGON",       "Argon PR",      eSystemType.OXEOPRO,        pmOxeo, dmOxeo) },
        { "rbIG55PR",       new AgentInfo(               eAgent.IG55,      "IG55 Pressure Relief",             "IG55",             "IG55 PR",       eSystemType.OXEOPRO,        pmOxeo, dmOxeo) },
        { "rbIG541PR",      new AgentInfo(              eAgent.IG541,      "IG541 Pressure Relief",            "IG541",            "IG541 PR",      eSystemType.OXEOPRO,        pmOxeo, dmOxeo) },
        { "rbNitrogenPR",   new AgentInfo(           eAgent.Nitrogen,      "Nitrogen (IG-100) Pressure Relief","IG100/N2",         "Nitrogen PR",   eSystemType.OXEOPRO,        pmOxeo, dmOxeo) },
        { "rbArgonCF",      new AgentInfo(              eAgent.Argon,      "Argon (IG-01) Constant Flow",      "IG01/ARGON",       "Argon CF",      eSystemType.OXEOCF,         pmOxeo, dmOxeo) },
        { "rbIG55CF",       new AgentInfo(             eAgent.IG55,        "IG55 Constant Flow",               "IG55 CF",          "IG55 CF",       eSystemType.OXEOCF,         pmOxeo, dmOxeo) },
        { "rbIG541CF",      new AgentInfo(             eAgent.IG541,       "IG541 Constant Flow",              "IG541 CF",         "IG541 CF",      eSystemType.OXEOCF,         pmOxeo, dmOxeo) },
        { "rbNitrogenCF" ,  new AgentInfo(              eAgent.Nitrogen,      "Nitrogen (IG-100) Constant Flow",  "IG100/N2",         "Nitrogen CF",   eSystemType.OXEOCF,         pmOxeo, dmOxeo) },
        { "rbCO2HP" ,       new AgentInfo(                eAgent.Co2hp,      "CO2 High Pressure",                "CO2",              "CO2 HP",       eSystemType.CO2HP,          "", "") },
        { "rbCO2LP" ,       new AgentInfo(                eAgent.Co2lp,      "CO2 Low Pressure",                 "CO2",              "CO2 LP",       eSystemType.CO2LP,          "", "") },
        };
        /// <summary>
        /// Display names per agent. `MX200` appears here although `dAgentInfo` has no entry for it.
        /// </summary>
        public static Dictionary<eAgent, string> mapAgentName = new Dictionary<eAgent, string>() {
        { eAgent.Argon, "Argon" },
        { eAgent.Nitrogen, "Nitrogen" },
        { eAgent.Co2hp, "Co2hp" },
        { eAgent.Co2lp, "Co2lp" },
        { eAgent.MX1230, "MX1230" },
        { eAgent.MX200, "MX200" },
        { eAgent.IG55, "IG55" },
        { eAgent.IG541, "IG541" },
        };
        /// <summary>
        /// Repeats the `Agent` of each `dAgentInfo` entry under the same radio button keys, so a
        /// new button needs an entry in both maps for them to agree.
        /// </summary>
        public static Dictionary<string, eAgent> mapAgent = new Dictionary<string, eAgent>() {
        { "rbNitrogenPR",   eAgent.Nitrogen },
        { "rbArgonPR",      eAgent.Argon },
        { "rbIG541PR",      eAgent.IG541 },
        { "rbIG55PR",       eAgent.IG55 },
        { "rbArgonCF",      eAgent.Argon },
        { "rbIG541CF",      eAgent.IG541 },
        { "rbNitrogenCF" ,  eAgent.Nitrogen },
        { "rbIG55CF",       eAgent.IG55 },
        { "rb1230",         eAgent.MX1230 },
        { "rbCO2HP",        eAgent.Co2hp },
        { "rbCO2LP",        eAgent.Co2lp },
        };

        /// <summary>
        /// One selectable pair of agent and system type. `initialize` compares instances with
        /// `Equals`, which this class does not override, so two entries count as the same only when
        /// they are the same object from `dAgentInfo`.
        /// </summary>
        public class AgentInfo {
            public eAgent Agent { get; set; }
            public string LongDesc { get; set; }
            /// <summary>
            /// Holds the constructor's third argument (`ShortDesc`); `agentName` and
            /// `AgentShortName` both return it.
            /// </summary>
            public string MXDMDescription { get; set; }
            /// <summary>
            /// Holds the constructor's fourth argument; `valAgent` and `agentNameOBNENIA` return
            /// it.
            /// </summary>
            public string Name { get; internal set; }
            public eSystemType SystemType { get; set; }
            public string SystemTypeName { get; set; }

            public eHazardType HazardType { get; set; }
            public string ProductURL {get;}
            public string DesignManualUrl { get; }
            public string DesignManualMoreUrl { get; }
            public string ProductURLText { get; }
            public string DesignManualUrlText { get; }
            public string DesignManualMoreUrlText { get; }

            /// <summary>
            /// Runs during the static initialization of `dAgentInfo`, so `res.Str` is called then.
            /// The system type must exist in `dSystemType`, which is filled earlier in that
            /// initialization.
            /// </summary>
            public AgentInfo(Configuration.eAgent Agent,string LongDesc, string ShortDesc, string name, eSystemType SystemType, string productUrl, string designManualUrl) {
                this.Agent = Agent;
                this.LongDesc = LongDesc;
                MXDMDescription = ShortDesc;
				this.Name = name;
                this.SystemType = SystemType;
                this.SystemTypeName = Configuration.dSystemType[SystemType];
                HazardType = eHazardType.standard;
                // Only the two CO2 agents get the `surfaceFire` hazard type.
                if ( Agent == eAgent.Co2hp || Agent == eAgent.Co2lp)
                {
                    HazardType = eHazardType.surfaceFire;
                        } 
                        ProductURL = productUrl;
                DesignManualUrl = designManualUrl;
                // Only MX1230 gets the OBNENIA1230 label. Every other agent, CO2 included, is labelled
                // OXEO.
                ProductURLText = Agent == eAgent.MX1230 ? "OBNENIA1230 " + res.Str("Product Page") : "OXEO " + res.Str("Product Page");
                // The design manual label follows the same rule as the product label.
                DesignManualUrlText = Agent == eAgent.MX1230 ? "OBNENIA1230 " + res.Str("Design Manual Page") : "OXEO " + res.Str("Design Manual Page");
                DesignManualMoreUrlText = Agent == eAgent.MX1230 ? "OBNENIA1230 " + res.Str("Design Manual Page") : "OXEO " + res.Str("Additional Design Information");
            }

        }
        /// <summary>
        /// This dictionary and the two below each offer a single choice.
        /// </summary>
        public Dictionary<string, int> dHazardScope = new Dictionary<string, int>() { { "Land based",   1600 } };

        public Dictionary<string, int> hazardApplicationItems = new Dictionary<string, int>() { { "Standard", (int)eMethodType.totalFlooding } };
        public Dictionary<string, int> hazardSpecialOptionItems = new Dictionary<string, int>() { { "Standard", (int)eSpecialOptionType.standard } };


        /// <summary>
        /// Static, so handlers see changes from every `Configuration` instance. `initialize` raises
        /// it with the new `table.project.System` value only when the selection actually changed.
        /// </summary>
        public static event agentChangedDelegate agentChangedEvent;
        public delegate void agentChangedDelegate(long agent);
        public event volumeAgenRetotalDelegate volumeAgentRetotalEvent;
        public delegate void volumeAgenRetotalDelegate();

        /// <summary>
        /// For the Americas market, any saved default other than Nitrogen or Argon is overwritten
        /// in the global config with Nitrogen and OXEOPRO. A new project reads agent and type from
        /// the global config; an existing one reads them from the project and plant.
        /// </summary>
        public void init(bool newProject) {      // Initialize configDialog with project settings, or just global with global settings
            if (table.config.isAmericas && 
                table.config.System != (int)eAgent.Nitrogen &&
                table.config.System != (int)eAgent.Argon ) {
                // Default for Americas
                table.config.System = (int)eAgent.Nitrogen;
                table.config.SystemType = (int)eSystemType.OXEOPRO;
            }
            // For example, an existing project with `System` 7 (IG55) and plant `SystemType` 404
            // resolves to the `rbIG55CF` entry.
            eAgent Cagent = (eAgent)(newProject ? table.config.System : table.project.System);
            eSystemType cSystemType = (eSystemType)(newProject ? table.config.SystemType : table.plant.SystemType);
            // MX1230 only exists as CHEMIE, so that type is forced regardless of what was stored.
            if (Cagent == eAgent.MX1230) {
                cSystemType = eSystemType.CHEMIE;
            }
            // Any other agent without PR or CF falls back to PR. For a CO2 agent this gives
            // `Co2hp`/`OXEOPRO`, which no entry matches, so the search below ends at `log.fatal`.
            if (Cagent != eAgent.MX1230 && cSystemType != eSystemType.OXEOPRO && cSystemType != eSystemType.OXEOCF) {
                cSystemType = eSystemType.OXEOPRO;
            }
            foreach (AgentInfo agentInfo in dAgentInfo.Values) {
                if (agentInfo.Agent == Cagent && agentInfo.SystemType == cSystemType) {
                    // For an existing project, `CagentInfo` is set to the same entry before
                    // `initialize`, so `initialize` sees no change: no forced pressure rule and no
                    // events. A new project keeps the previous selection, which is null on the
                    // first run.
                    if (!newProject)
                        this.CagentInfo = agentInfo;
                    initialize(agentInfo);
                    return;
                }
            }
            log.fatal(log.eApp.plugin,"Unknown agent/system type '"+Cagent.ToString()+"'/'"+ cSystemType.ToString() +"'", true);
        }

        /// <summary>
        /// Null until `init` or `set` has run; `valAgent`, `agentName` and the other accessors
        /// below dereference it and throw before then.
        /// </summary>
        private AgentInfo CagentInfo { get; set; }
        public AgentInfo currentAgentInfo { get { return CagentInfo; } }    // Used for property access
        public string valAgent { get { return CagentInfo.Name; }}

        private void initialize(AgentInfo ai) {

            // True only when no agent has been applied yet; a first selection is never treated as
            // a change.
            bool firstInitial = this.CagentInfo == null;
            // Reference comparison (see `AgentInfo`), so picking the entry already active gives
            // `false`.
            bool systemChanged = !firstInitial && !this.CagentInfo.Equals(ai);
            // Set AgentInfo
            this.CagentInfo = ai;
            table.project.System = (long)CagentInfo.Agent;
            // The three range setters must run before the checks below, which compare the stored
            // project values with the new limits.
            setTables();
            setDischargeTime();
            setConcentration();
            setTemperature();
            // For example, switching from MX1230 (discharge 10) to IG541 PR (range 35 to 240)
            // resets the discharge to 60. A value already inside the new range is kept.
            if (table.plant.Ausbringzeit < table.systemConfig.MinDischarge || table.plant.Ausbringzeit > table.systemConfig.MaxDischarge) {
                table.plant.Ausbringzeit = DefaultDischarge;
            }
            // For example, an MX1230 concentration of 4.5 lies inside the 1.0 to 99.0 inert gas
            // range, so it is kept and not replaced by the new default.
            if (table.qty.Konzentration < table.systemConfig.MinConcentration || table.qty.Konzentration > table.systemConfig.MaxConcentration) {
                table.qty.KonzentrationNoEvent = DefaultConcentration;
            }
            if (table.qty.Umgebungstemp < table.systemConfig.MinTemp || table.qty.Umgebungstemp > table.systemConfig.MaxTemp) {
                // The default temperature is written to both the quantity table and the plant
                // table.
                table.qty.UmgebungstempNoEvent = table.plant.Umgebungstemperatur = DefaultTemp;
            }
            PipeConfiguration.setPipe(CagentInfo, true);
            Pressure.SetDefaultPressure(systemChanged);        // Force pressure rule when the system changed
            // With no file open, the work stops here, so the plant fields and nozzle are not
            // touched and no change events fire, even when `systemChanged` is true.
            if (fileManager.isNotOpened)
                return;
            table.plant.SystemType = (int)CagentInfo.SystemType;
            // 1 only for OXEOCF, 0 for PR, CHEMIE and CO2.
            table.plant.ConstantFlow = (CagentInfo.SystemType == eSystemType.OXEOCF) ? 1 : 0;
            // Changing agenttype
            table.plant.ApplicationType = (int)eApplicationType.totalFlooding;
            // The agent and the CF flag are read through `table.systemConfig`, not through this
            // instance, so the list matches the new agent when that object is this one.
            List<Nozzle.NozzleInfo> cNozzleList = Nozzle.GetValidNozzles(table.systemConfig.currentAgentInfo.Agent, table.systemConfig.isOXEOCF);
            Nozzle.currentNozzleInfo = null;
            // Keeps the plant's current nozzle catalog if the new agent still allows it.
            foreach (Nozzle.NozzleInfo nozzleInfo in cNozzleList) {
                if (nozzleInfo.Duesenkatalog == table.plant.Duesenkatalog) {
                    Nozzle.currentNozzleInfo = nozzleInfo;
                    break;
                }
            }
            if (Nozzle.currentNozzleInfo == null) {
                // Otherwise the first valid nozzle is taken and written back to the plant; an
                // empty list throws here.
                Nozzle.currentNozzleInfo = cNozzleList[0];
                table.plant.Duesenkatalog = Nozzle.currentNozzleInfo.Duesenkatalog;
            }
            this.Duesenkatalog = Nozzle.currentNozzleInfo.Duesenkatalog;
            // Raised last, so handlers see the tables, ranges, plant fields and nozzle already
            // updated.
            if (systemChanged) {
                agentChangedEvent?.Invoke(table.project.System);
                volumeAgentRetotalEvent?.Invoke();
            }
        }

        /// <summary>
        /// Finds the entry for a stored numeric pair. For an unknown pair it logs a warning,
        /// rewrites the global config to Nitrogen with OXEOCF and returns `rbNitrogenCF`. Note that
        /// this fallback differs from the Americas default in `init`, which uses OXEOPRO.
        /// </summary>
        public static AgentInfo getAgentInfo(long agent, long systemType) {
            foreach (AgentInfo ai in dAgentInfo.Values) {
                if ((int)ai.Agent == agent && (int)ai.SystemType == systemType) {
                    return ai;
                }
            }
            log.warn(log.eApp.plugin,"Unknown agent/system type '" + agent.ToString() + "'/'" + systemType.ToString() + "'");
            table.config.System = (int)eAgent.Nitrogen;
            table.config.SystemType = (int)eSystemType.OXEOCF;
            return dAgentInfo["rbNitrogenCF"];
        }
        /// <summary>
        /// An unknown key throws `KeyNotFoundException`. A different entry from the active one
        /// counts as a change and raises the events in `initialize`.
        /// </summary>
        public void set(string radioButtonName) {
            initialize(dAgentInfo[radioButtonName]);
        }
        /// <summary>
        /// Returns a new dictionary on each call; the Americas market leaves out the VdS approval.
        /// </summary>
        public Dictionary<int, string> dApproval() {
            if (table.config.isAmericas) {
                return new Dictionary<int, string>() {
                { (int)eApprovalType.UL, "UL" },
                { (int)eApprovalType.FM, "FM" },    
                };
            }
            return new Dictionary<int, string>() {
            { (int)eApprovalType.UL, "UL" },
            { (int)eApprovalType.FM, "FM" },    
            { (int)eApprovalType.VdS, "VdS" },
        };
        }

        /// <summary>
        /// Filled by `setDischargeTime` and read by `initialize` to pull `Ausbringzeit` back into
        /// range. They are 0 until the first call.
        /// </summary>
        public double MinDischarge { get; set; }
        public double MaxDischarge { get; set; }
        public double DefaultDischarge { get; set; }

        /// <summary>
        /// These initial values match the MX1230 branch of `setConcentration`, so the range is
        /// usable before any agent is applied.
        /// </summary>
        public double MinConcentration { get; set; } = 4.2;        // The constructors range are defaults
        public double MaxConcentration { get; set; } = 20.00;
        public double DefaultConcentration { get; set; } = 4.50;

        /// <summary>
        /// These hold values returned by `convertMetricImperialCAA.CtoF` in `setTemperature`.
        /// </summary>
        public double MinTemp { get; set; }
        public double MaxTemp { get; set; }
        public double DefaultTemp { get; set; }

        /// <summary>
        /// Mirrors the nozzle catalog that `initialize` settled on.
        /// </summary>
        public string Duesenkatalog { get; set; }

        /// <summary>
        /// Events on the previous flask are switched off before it is replaced, so the old object
        /// stops reacting. Each call creates new table instances. An agent without a case here,
        /// such as MX200, throws.
        /// </summary>
        public void setTables() {
            if(table.flask != null) table.flask.eventsOff();        // At the first run there is no previous flask to turn off
            switch (currentAgentInfo.Agent) {
                case eAgent.MX1230:
                    table.nozzleType = new NozzleTypeData1230();
                    table.flask = new FlaskData1230();
                    break;
                case eAgent.Argon:
                    table.nozzleType = new NozzleTypeDataOxeo();
                    table.flask = new FlaskDataOxeo();
                    break;
                case eAgent.Nitrogen:
                    table.nozzleType = new NozzleTypeDataOxeo();
                    table.flask = new FlaskDataOxeo();
                    break;
                case eAgent.IG55:
                    table.nozzleType = new NozzleTypeDataOxeo();
                    table.flask = new FlaskDataOxeo();
                    break;
                case eAgent.IG541:
                    table.nozzleType = new NozzleTypeDataOxeo();
                    table.flask = new FlaskDataOxeo();
                    break;
                case eAgent.Co2hp:
                case eAgent.Co2lp:
                    table.nozzleType = new NozzleTypeDataCO2();
                    table.flask = new FlaskDataCO2();
                    break;
                default:
                    throw new Exception("Unsupported agent in nozzle type");
            }
        }
        


        /// <summary>
        /// Leaves the three discharge properties unchanged for any pair that no branch covers. CO2
        /// logs a fatal message and then throws, so `initialize` stops before the clamping.
        /// </summary>
        public void setDischargeTime() {
            AgentInfo ai = currentAgentInfo;
            if (ai.Agent == eAgent.MX1230) {
                MinDischarge = 6;
                MaxDischarge = 12;
                DefaultDischarge = 10;
                return;
            }
            if (ai.Agent == eAgent.Co2hp || ai.Agent == eAgent.Co2lp) {
                log.fatal(log.eApp.plugin, "No Discharge support for CO2", true);
                throw new NotImplementedException("No Discharge support for CO2");
            }
            if (ai.SystemType == eSystemType.OXEOPRO) {
                switch (ai.Agent) {
                    case eAgent.Argon:
                    case eAgent.Nitrogen:
                    case eAgent.IG55:
                        if (table.config.isAmericas) {
                            // `MinDischarge` comes out as 60 for every fire class. The default is
                            // 120 for class A or C and 60 otherwise.
                            MinDischarge = FireClass.CurrentFireClass == FireClass.eClass.A || FireClass.CurrentFireClass == FireClass.eClass.C ? 60 : 60;
                            MaxDischarge = 130;
                            DefaultDischarge = FireClass.CurrentFireClass == FireClass.eClass.A || FireClass.CurrentFireClass == FireClass.eClass.C ? 120 : 60;
                        } else {
                            MinDischarge = 56;
                            MaxDischarge = 120;
                            // Outside the Americas, Argon, Nitrogen and IG55 PR get the range 56
                            // to 120 with a default of 120.
                            DefaultDischarge = ai.HazardType == eHazardType.standard ? 120 : 120;
                        }
                        break;
                    // IG541 PR uses 35 to 240 in every market. The default is 60 for a standard
                    // hazard and 120 otherwise.
                    case eAgent.IG541:
                        MinDischarge = 35;
                        MaxDischarge = 240;
                        DefaultDischarge = ai.HazardType == eHazardType.standard ? 60 : 120;
                        break;
                    default:
                        break;
                }
                return;
            }
            // For constant flow, all four inert gases share one rule. The Americas gets the same
            // limits as PR; other markets get 15 to 1000.
            if (ai.SystemType == eSystemType.OXEOCF) {
                switch (ai.Agent) {
                    case eAgent.Argon:
                    case eAgent.Nitrogen:
                    case eAgent.IG55:
                    case eAgent.IG541:
                        if (table.config.isAmericas) {
                            MinDischarge = FireClass.CurrentFireClass == FireClass.eClass.A || FireClass.CurrentFireClass == FireClass.eClass.C ? 60 : 60;
                            MaxDischarge = 130;
                            DefaultDischarge = FireClass.CurrentFireClass == FireClass.eClass.A || FireClass.CurrentFireClass == FireClass.eClass.C ? 120 : 60;
                        } else {
                            MinDischarge = 15;
                            MaxDischarge = 1000;
                            DefaultDischarge = ai.HazardType == eHazardType.standard ? 60 : 120;
                        }
                        break;
                    default:
                        break;      // Co2 HP/LP was resolved above
                }
            }
        }
        /// <summary>
        /// Like `setDischargeTime`, this throws for CO2 and leaves the values unchanged for pairs
        /// without a case.
        /// </summary>
        public void setConcentration() {
            AgentInfo ai = CagentInfo;
            if (CagentInfo.Agent == eAgent.MX1230) {
                MinConcentration = 4.2;
                MaxConcentration = 20.0;
                DefaultConcentration = 4.5;
                return;
            }
            if (ai.Agent == eAgent.Co2hp || ai.Agent == eAgent.Co2lp) {
                log.fatal(log.eApp.plugin, "No Concentration support for CO2", true);
                throw new NotImplementedException("No Concentration support for CO2");
            }
            // PR: all inert gases allow 1.0 to 99.0; the defaults are 49.1 for Argon, Nitrogen and
            // IG541 and 45.7 for IG55.
            if (ai.SystemType == eSystemType.OXEOPRO) {
                switch (ai.Agent) {
                    case eAgent.Argon:
                    case eAgent.Nitrogen:
                    case eAgent.IG541:
                        MinConcentration = 1.0;
                        MaxConcentration = 99.0;
                        DefaultConcentration = 49.1;
                        break;
                    case eAgent.IG55:
                        MinConcentration = 1.0;
                        MaxConcentration = 99.0;
                        DefaultConcentration = 45.7;
                        break;
                }
                return;
            }
            // CF: all four inert gases use a default of 49.31 within 1.0 to 99.0.
            if (ai.SystemType == eSystemType.OXEOCF) {
                switch (ai.Agent) {
                    case eAgent.Argon:
                    case eAgent.Nitrogen:
                    case eAgent.IG55:
                    case eAgent.IG541:
                        MinConcentration = 1.0;
                        MaxConcentration = 99.0;
                        DefaultConcentration = 49.31;
                        break;
                    default:
                        break;      // Co2 HP/LP was resolved above
                }
            }
        }
        /// <summary>
        /// The limits are given in Celsius and passed through `CtoF`. MX1230 allows 0 to 60 and the
        /// inert gases -40 to 60. The default 21.111 is the Celsius equivalent of 70 °F.
        /// </summary>
        public void setTemperature() {
            AgentInfo ai = currentAgentInfo;
            if (ai.Agent == eAgent.MX1230) {
                MinTemp = convertMetricImperialCAA.CtoF(0, true);
                MaxTemp = convertMetricImperialCAA.CtoF(60, true);
                DefaultTemp = convertMetricImperialCAA.CtoF(21.111, true);
                return;
            }
            if (ai.Agent == eAgent.Co2hp || ai.Agent == eAgent.Co2lp) {
                log.fatal(log.eApp.plugin, "No Temperature support for CO2", true);
                throw new NotImplementedException("No Temperature support for CO2");
            }
            MinTemp = convertMetricImperialCAA.CtoF(-40, true);
            MaxTemp = convertMetricImperialCAA.CtoF(60, true);
            DefaultTemp = convertMetricImperialCAA.CtoF(21.111, true);
        }

        /// <summary>
        /// The keys 8 to 11 are the guideline codes stored in `table.project.Richtlinie`; `isVdS`
        /// tests 8 and `isNFPA` tests 10. The Americas market offers only key 10.
        /// </summary>
        public Dictionary<int, string> getGuidlineForMarket() {
            Dictionary<int, string> result = new Dictionary<int, string>();
            if (table.config.isAmericas) {
                result[10] = "NFPA";
            } else {
                result[8] = "VdS";
                result[9] = "ISO/ED";
                result[10] = "NFPA";
                result[11] = "SOLAS";
            }
            return result;
        }

        /// <summary>
        /// Returns the same value as `AgentShortName`.
        /// </summary>
        public string agentName { get { return CagentInfo.MXDMDescription; } }

        public string agentNameOBNENIA { get { return CagentInfo.Name; } }
        public string AgentShortName{ get { return CagentInfo.MXDMDescription; } }

        /// <summary>
        /// These flags read `table.project.agent`, not `CagentInfo`, so they follow the project
        /// record rather than the last applied entry.
        /// </summary>
        public bool isMX1230 { get { return table.project.agent == (int)Configuration.eAgent.MX1230; } }
        public bool isOXEO { get { return table.project.agent == (int)eAgent.Argon || table.project.agent == (int)eAgent.Nitrogen || table.project.agent == (int)eAgent.IG541 || table.project.agent == (int)eAgent.IG55; } }
        /// <summary>
        /// `CagentInfo` is read only when `isOXEO` is true, so for other agents this gives `false`
        /// even while `CagentInfo` is null.
        /// </summary>
        public bool isOXEOCF {get { return isOXEO && CagentInfo.SystemType == Configuration.eSystemType.OXEOCF; } }
        public bool isOXEOPR { get { return isOXEO && CagentInfo.SystemType == Configuration.eSystemType.OXEOPRO; } }
        public bool isArgon { get { return table.project.agent == (int)eAgent.Argon; } }
        public bool isNitrogen { get { return table.project.agent == (int)eAgent.Nitrogen; } }
        /// <summary>
        /// 10 and 8 are the keys given to NFPA and VdS in `getGuidlineForMarket`.
        /// </summary>
        public bool isNFPA { get { return table.project.Richtlinie == 10; } }
        public bool isVdS { get { return table.project.Richtlinie == 8; } }
    }
}
