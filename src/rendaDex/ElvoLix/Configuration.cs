/*
 * Resolves the project's agent and the plant's system type into one AgentInfo entry, and exposes
 * that entry's names and type checks. read() takes the agent number from table.project and the
 * system type from table.plant, and adjusts the type to fit the agent. It then picks the entry
 * whose agent and type both match, falling back first to any entry with that agent and then to the
 * nitrogen constant-flow entry. It also selects the nozzle catalog entry named by the plant. Until
 * read() sets an entry, AgentShortName, agentName and agentNameOBNENIA return empty strings, and
 * isOXEOCF and isOXEOPR return false.
 */
using System.Collections.Generic;
using SystemConfiguration;

namespace ElvoLix
{
    public class Configuration
    {
        public string valAgent
        {
            get
            {
                // Falls back to the fixed name table using the raw agent number. Any exception, or
                // an agent number missing from that table, yields an empty string.
                if (CagentInfo != null) return CagentInfo.Name;
                try
                {
                    eAgent e = (eAgent)table.project.agent;
                    if (mapAgentName.ContainsKey(e))
                    {
                        return mapAgentName[e];
                    }
                }
                catch { }
                return "";
            }
        }

        public AgentInfo currentAgentInfo { get { return CagentInfo; } }

        public string AgentShortName
        {
            get
            {
                return CagentInfo?.MXDMDescription ?? "";
            }
        }

        public string agentName
        {
            get
            {
                // Returns the same description as AgentShortName.
                return CagentInfo?.MXDMDescription ?? "";
            }
        }

        public string agentNameOBNENIA
        {
            get
            {
                return CagentInfo?.Name ?? "";
            }
        }

        public bool isMX1230
        {
            get
            {
                // Reads the project agent directly, so it does not depend on read() having run.
                return (table.project.agent == (long)eAgent.MX1230);
            }
        }

        public bool isArgon
        {
            get
            {
                return (table.project.agent == (long)eAgent.Argon);
            }
        }
        public bool isNitrogen
        {
            get
            {
                return (table.project.agent == (long)eAgent.Nitrogen);
            }
        }

        public bool isOXEO
        {
            get
            {
                // Decided by the agent alone; the CF and PRO split below also needs the entry
                // chosen by read().
                return (table.project.agent == (long)eAgent.Argon || table.project.agent == (long)eAgent.Nitrogen || table.project.agent == (long)eAgent.IG541 || table.project.agent == (long)eAgent.IG55);
            }
        }

        public bool isOXEOCF
        {

            get
            {
                // A null entry makes the comparison false rather than throwing.
                return isOXEO && (CagentInfo?.SystemType == eSystemType.OXEOCF);
            }
        }

        public bool isOXEOPR
        {
            get
            {
                return isOXEO && (CagentInfo?.SystemType == eSystemType.OXEOPRO);
            }
        }


        /// <summary>
        /// read() scans the values in listed order, so in the agent-only fallback the first entry
        /// with that agent wins. The keys matter only for the nitrogen constant-flow default.
        /// </summary>
        private static readonly Dictionary<string, AgentInfo> dAgentInfo = new Dictionary<string, AgentInfo>()
        {
            { "rb1230"    , new AgentInfo(eAgent.MX1230  , "Novec 1230 (FK-5-1-12)"             ,"MX1230"    ,"OBNENIA1230"    , eSystemType.CHEMIE )},
            { "rbArgonPR" , new AgentInfo(eAgent.Argon   , "Argon (IG-01) Pressure Relief"      ,"IG01/ARGON","Argon PR"    , eSystemType.OXEOPRO)},
            { "rbIG55PR"  , new AgentInfo(eAgent.IG55    , "IG55 Pressure Relief"               ,"IG55"      ,"IG55 PR"    , eSystemType.OXEOPRO)},
            { "rbIG541PR" , new AgentInfo(eAgent.IG541   , "IG541 Pressure Relief"              ,"IG541"     ,"IG541 PR"   , eSystemType.OXEOPRO)},
            { "rbNitrogenPR",new AgentInfo(eAgent.Nitrogen,"Nitrogen (IG-100) Pressure Relief"  , "IG100/N2"  ,"Nitrogen PR" , eSystemType.OXEOPRO)},
            { "rbArgonCF" , new AgentInfo(eAgent.Argon   , "Argon (IG-01) Constant Flow"        , "IG01/ARGON","Argon CF"   , eSystemType.OXEOCF)},
            { "rbIG55CF"  , new AgentInfo(eAgent.IG55    , "IG55 Constant Flow"                 , "IG55 CF"  ,"IG55 CF"    , eSystemType.OXEOCF)},
            { "rbIG541CF" , new AgentInfo(eAgent.IG541   , "IG541 Constant Flow"                , "IG541 CF" ,"IG541 CF"   , eSystemType.OXEOCF)},
            { "rbNitrogenCF",new AgentInfo(eAgent.Nitrogen,"Nitrogen (IG-100) Constant Flow"    , "IG100/N2" ,"Nitrogen CF", eSystemType.OXEOCF)},
            { "rbCO2HP",    new AgentInfo(eAgent.Co2hp   , "CO2 High Pressure"                  , "CO2"      ,"CO2 HP"     , eSystemType.CO2HP)},
            { "rbCO2LP",    new AgentInfo(eAgent.Co2lp   , "CO2 Low Pressure"                   , "CO2"      ,"CO2 LP"     , eSystemType.CO2LP)}
        };
        /// <summary>
        /// The numeric values are what table.project.agent is cast to and compared against.
        /// </summary>
        public enum eAgent
        {
            Argon = 1,
            Nitrogen = 2,
            Co2hp = 3,
            Co2lp = 4,
            MX1230 = 5,
            /// <summary>
            /// MX200 has a name in mapAgentName but no entry in dAgentInfo, so read() gives it the
            /// nitrogen constant-flow default.
            /// </summary>
            MX200 = 6,
            IG55 = 7,
            IG541 = 8
        }

        public class AgentInfo
        {
            public AgentInfo(eAgent agent, string longDesc, string mxDmDesc, string name, eSystemType systemType)
            {
                Agent = agent;
                LongDesc = longDesc;
                MXDMDescription = mxDmDesc;
                Name = name;
                SystemType = systemType;
            }

            public eAgent Agent { get; }
            public string LongDesc { get; }
            public string MXDMDescription { get; }
            public string Name { get; }

            public eSystemType SystemType { get; }
        }

        public enum eSystemType
        {
            NONE = -1,
            CO2HP = 401,  //(Plant_SystemType)
            CO2LP = 402,  //(Plant_SystemType)
            OXEOPRO = 403,  //(Plant_SystemType)
            OXEOCF = 404,  //(Plant_SystemType)
            CHEMIE = 406,  //(Plant_SystemType)
        }

        /// <summary>
        /// Entry chosen by read(); it is null until then and is replaced on each call.
        /// </summary>
        private AgentInfo CagentInfo = null;

        public void read()
        {
            // Defaults used when reading the project or plant throws; the MX1230 default forces
            // the CHEMIE type below.
            eAgent agent = eAgent.MX1230;
            eSystemType picASystemType = eSystemType.NONE;
            try
            {
                agent = (eAgent)table.project.agent;
            }
            catch { }
            try
            {
                picASystemType = (eSystemType)table.plant.SystemType;
            }
            catch { }
            // MX1230 and both CO2 agents each have one fixed type, so the plant value is
            // overridden. Other agents may keep only OXEOPRO or OXEOCF. For example, Argon with
            // 404 gets the Argon constant-flow entry, and any other type gets pressure relief.
            if (agent == eAgent.MX1230)
            {
                picASystemType = eSystemType.CHEMIE;
            }
            else if (agent == eAgent.Co2hp)
            {
                picASystemType = eSystemType.CO2HP;
            }
            else if (agent == eAgent.Co2lp)
            {
                picASystemType = eSystemType.CO2LP;
            }
            else
            {
                if (picASystemType != eSystemType.OXEOPRO && picASystemType != eSystemType.OXEOCF)
                {
                    picASystemType = eSystemType.OXEOPRO;
                }
            }

            CagentInfo = null;
            foreach (AgentInfo ai in dAgentInfo.Values)
            {
                if (ai.Agent == agent && ai.SystemType == picASystemType)
                {
                    CagentInfo = ai;
                    break;
                }
            }
            if (CagentInfo == null)
            {
                foreach (AgentInfo ai in dAgentInfo.Values)
                {
                    if (ai.Agent == agent)
                    {
                        CagentInfo = ai;
                        break;
                    }
                }
            }
            // Reached only for agent numbers with no entry, such as MX200 or values outside the
            // enum.
            if (CagentInfo == null)
            {
                if (dAgentInfo.ContainsKey("rbNitrogenCF"))
                {
                    CagentInfo = dAgentInfo["rbNitrogenCF"];
                }
            }

            try
            {
                // A null catalog name is compared as an empty string. The first info with an equal
                // Duesenkatalog wins, and with no match the current nozzle info is left as it was.
                string sDuesenKatalog = table.plant.Duesenkatalog ?? "";
                SystemConfiguration.Nozzle.NozzleInfo ni = null;
                foreach (SystemConfiguration.Nozzle.NozzleInfo info in SystemConfiguration.Nozzle.dNozzleInfo.Values)
                {
                    if (info.Duesenkatalog == sDuesenKatalog)
                    {
                        ni = info; break;
                    }
                }
                if (ni != null)
                    SystemConfiguration.Nozzle.currentNozzleInfo = ni;
            }
            catch { }
        }

        /// <summary>
        /// Used by valAgent only when read() has set no entry.
        /// </summary>
        public static Dictionary<eAgent, string> mapAgentName = new Dictionary<eAgent, string>
        {
            {eAgent.Argon, "Argon" },
            { eAgent.Nitrogen, "Nitrogen" },
            { eAgent.Co2hp, "Co2hp"},
            { eAgent.Co2lp, "Co2lp"},
            {eAgent.MX1230 , "MX1230" },
            {eAgent.MX200 , "MX200" },
            {eAgent.IG55, "IG55" },
            {eAgent.IG541 , "IG541"}
        };
    }
}
