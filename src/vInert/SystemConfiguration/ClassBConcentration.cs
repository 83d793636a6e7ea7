/*
 * Reads a comma-separated table of class B concentrations once, when the class is first touched,
 * and picks one value from it for the current design state. Each file row becomes an
 * agentConcentration holding an integer id, a hazard text and seven numbers keyed 0 to 6.
 * getClassBConcentration maps the current nozzle, agent and system mode to one of those keys. It
 * then returns that key's number from the first row whose id equals CurrentClassBHazzard.
 * CurrentClassBConcentration repeats this lookup on every read, so it follows later changes to
 * nozzle, agent or hazard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq.Expressions;

namespace SystemConfiguration
{
    public static class ClassBConcentration
    {
        public class agentConcentration
        {
            /// <summary>
            /// Parameter order follows the file's columns 0 to 8, but the dictionary keys follow a
            /// different order: 0 is _dCM_IG01 (column 6), 1 is _dCM_IG100 (column 5), 2 is
            /// _vN_IG01 (column 3), 3 is _vN_IG100 (column 2), 4 is _vnL_IG01 (column 4), 5 is
            /// _vn_cf_ig01 (column 8) and 6 is _vn_cf_ig100 (column 7).
            /// </summary>
            public agentConcentration(string id,string hazzard,string _vN_IG100,string _vN_IG01, string _vnL_IG01,
                string _dCM_IG100, string _dCM_IG01, string _vn_cf_ig100, string _vn_cf_ig01)
            {
                // A non-numeric id, such as a header cell, gives 0 rather than throwing, so such a
                // row can only match hazard id 0.
                int.TryParse(id, out int res);
                Id = res;
                Hazzard = hazzard;
                Concentration = new();
                // A field that fails to parse leaves ret at 0, so a blank or bad cell becomes a
                // concentration of 0 rather than an error.
                double.TryParse(_dCM_IG01, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double ret);
                Concentration.Add(0, ret);
                double.TryParse(_dCM_IG100, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
                Concentration.Add(1, ret);
                double.TryParse(_vN_IG01, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
                Concentration.Add(2, ret);
                double.TryParse(_vN_IG100, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
                Concentration.Add(3, ret);
                double.TryParse(_vnL_IG01, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
                Concentration.Add(4, ret);
                
                double.TryParse(_vn_cf_ig01, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
                Concentration.Add(5, ret);
                
                double.TryParse(_vn_cf_ig100, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out ret);
                Concentration.Add(6, ret);

            }


            public int Id { get; }
            public string Hazzard { get; set; }

            public Dictionary<int,double> Concentration { get; set; }
           
        }

        /// <summary>
        /// Selected hazard row id; it starts at 22 until something else sets it.
        /// </summary>
        public static int CurrentClassBHazzard { get; set; } = 22;

        public static double CurrentClassBConcentration
        {
            get
            { return getClassBConcentration(); }

        }

        /// <summary>
        /// Filled by the static initializer, so the file is read only once per process; a missing
        /// or malformed file makes the type initializer throw on first use of any member.
        /// </summary>
        public static List<agentConcentration> dVN = loadValues();


        private static List<agentConcentration> loadValues()
        {
            List<agentConcentration> result = new();
            using StreamReader sr = new StreamReader(configNameSpace.configCAA.vikingClassB);
            // Every line, including the first, is parsed as data, and no header is skipped.
            string line = sr.ReadLine();
            while (line != null)
            {
                var val = line.Split(',');

                // A line with fewer than nine fields throws IndexOutOfRangeException and stops the
                // load; fields past the ninth are ignored.
                result.Add(new(val[0], val[1], val[2], val[3], val[4], val[5], val[6], val[7], val[8]));
                line = sr.ReadLine();


            }
            return result;
        }

        /// <summary>
        /// The branches are tested in order, so a VNL nozzle takes key 4 for any agent even though
        /// it also counts as a VN nozzle. If both isOXEOPR and isOXEOCF are true, the OXEOPR keys
        /// win. Example: a DCM nozzle with Nitrogen gives key 1, so the value comes from the row's
        /// _dCM_IG100 column.
        /// </summary>
        private static double getClassBConcentration()
        {
            int iAgent = -1;
            if (Nozzle.isDCMNozzle)
            {
                if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon)
                    iAgent = 0;
                if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Nitrogen)
                    iAgent = 1;
            }
            else
            if (Nozzle.currentNozzleInfo.NozzleId== Nozzle.eNozzle.VNL)
            {
                iAgent = 4;
            }
            else
            if (Nozzle.isVNNozzle && xDesignManagerData.table.systemConfig.isOXEOPR)
            {
                if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon)
                    iAgent = 2;
                if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Nitrogen)
                    iAgent = 3;
            }
            else
            if (Nozzle.isVNNozzle && xDesignManagerData.table.systemConfig.isOXEOCF)
            {
                if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Argon)
                    iAgent = 5;
                if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent == xDesignManagerData.Configuration.eAgent.Nitrogen)
                    iAgent = 6;
            }

            // If iAgent stays -1, the index lookup throws, the error is logged as fatal, and 0 is
            // returned.
            try
            {
                // Rows are scanned in file order and the first id match returns, so later rows
                // with a duplicate id are never read.
                foreach (agentConcentration item in dVN)
                {
                    if (item.Id == CurrentClassBHazzard)
                        return item.Concentration[iAgent];
                }
            }
            catch
            {
                // The logged message goes through the translation lookup before it is shown.
                BelsaVia.log.fatal(BelsaVia.log.eApp.avCli, ZenbeRel.res.Str("The class B concentration can not be determined"), true);
            }
            // No row matches the hazard id: no concentration, as for a value the file can't parse.
            return 0;

        }
    }
}
