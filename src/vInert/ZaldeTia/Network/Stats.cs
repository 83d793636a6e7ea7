/*
 * Gathers statistics for one project calculation and posts them as JSON to the stat/vinert
 * endpoint. The constructor builds one PipeInfo per pipe-table row and indexes each pipe by its
 * end point. It then walks each nozzle's discharge back up the pipe chain, adding the nozzle's
 * flow rate to every pipe on the way. Finally it serializes the object itself. The serialized
 * output holds the public data list and the read-only properties, which read the shared
 * design-manager tables at serialization time. No data is gathered or sent on machines named with
 * BUILD, when there is no project row, or when there are no nozzles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Newtonsoft.Json;

using ConvertMetricImperialCAA;
using BelsaVia.Network;


namespace ZaldeTia.Network
{
    public class Stats
    {
        // an instance of stats represents a single project calculation
        // json is generated via json.net for all public/get variables

        public class PipeInfo
        {
            public long start;
            public long end;
            public string type; // pipe,upstream,other
            public double length;
            public double diameter;
            public double flow;
        }

        /// <summary>
        /// Stays null when the constructor returns early; otherwise holds one entry per pipe row,
        /// in row order, so the indexes stored in map point straight into it.
        /// </summary>
        public List<PipeInfo> data;

        // USER
        public string uid   {
            get {
                return configNameSpace.configCommon.userId;
            }
        }

        // SECTION: stat for whole project
        public string gas  {
            get {
                if (xDesignManagerData.table.systemConfig.isArgon)
                    return "Argon";
                else
                    return "Nitrogen";
            }
        }

        public string pressure {
            get {
                return xDesignManagerData.table.plant.Flaschendruck_us.ToString();
            }
        }

        public string system {
            get {
                if (xDesignManagerData.table.systemConfig.isOXEOCF)
                    return "CF";
                return "PR";
            }
        }  
    
        public string cylinder {
            get {
                return xDesignManagerData.table.plant.Flaschenvolumen.ToString()+"L";
            }
        }   
    
        public long cylinderqty {
            get {
                return xDesignManagerData.table.plant.FlaschenAnzahl;
            }
        }   

        public bool valid {
            get {
                return Calculations.designManager.calcState == Calculations.eCalcStatus.noErrors;
            }
        }   
        
        public Stats()
        {
            if (System.Environment.MachineName.Contains("BUILD"))
                return;

            if (xDesignManagerData.table.project.row == null)
                return;

            if (xDesignManagerData.table.nozzle.dt.Rows.Count == 0)
                return;

            double ausbringZeit = xDesignManagerData.table.plant.Ausbringzeit;
            // Key is a pipe's end point and value is its index in data; if two rows share an end
            // point, the later row's index overwrites the earlier one.
            Dictionary<long,int> map = new Dictionary<long,int>();

            // collect and package pipe information
            data = new List<PipeInfo>();
            int c = 0;
            foreach (System.Data.DataRow row in xDesignManagerData.table.pipe.readMini().Rows)
            {
                PipeInfo info = new PipeInfo();
                info.start = (long)row[ePipeInfo.rp_ein.ToString()];
                info.end = (long)row[ePipeInfo.rp_aus.ToString()];
                map[info.end] = c++;
                info.diameter = convertMetricImperialCAA.mapMMtoInch((long)row[ePipeInfo.Nennweite.ToString()]);
                info.length = convertMetricImperialCAA.MtoF((double)row[ePipeInfo.Laenge.ToString()], true, false);
                long nozzleNumber = (long)row["Duesennr"];
                int systempart = (int)row[ePipeInfo.SystemPart.ToString()];
                if (systempart == (int)busItem.eSystemPart.UPSTREAM_AGENT)
                    info.type = "upstream";
                else if (systempart == (int)busItem.eSystemPart.PIPE)
                    info.type = "pipe";
                else
                    info.type = "other";
                // Starts at zero and is filled by the nozzle pass below, so a pipe that no nozzle
                // reaches keeps a flow of zero.
                info.flow = 0;
                this.data.Add(info);
            }

            // collect and add nozzle flow to upstream pipes
            foreach (System.Data.DataRow row in xDesignManagerData.table.nozzle.dt.Rows)
            {
                // The nozzle table is pointed at this row before its RP_ein and AustragQty members
                // are read.
                xDesignManagerData.table.nozzle.setRow(row);
                long RpEin = xDesignManagerData.table.nozzle.RP_ein;
                double flow = xDesignManagerData.table.nozzle.AustragQty;
                double lm = xDesignManagerData.table.nozzle.Austrag_LM;
                // Climbs from the nozzle toward the supply, stopping at a start point that is no
                // pipe's end. Example: pipes A (1→2) and B (2→3), a nozzle at point 3 with
                // quantity 60 and time 30: B gains 2, RpEin becomes 2, A gains 2, RpEin becomes 1,
                // and the loop stops.
                while (map.ContainsKey(RpEin)) {
                    data[map[RpEin]].flow += flow / ausbringZeit;
                    RpEin = data[map[RpEin]].start;                    
                }
            }

            // send it off
            string url = configNameSpace.configCommon.baseURL + "stat/vinert";
            System.Net.HttpStatusCode httpCode;
            // Json.NET writes the public data field and every public property, so uid, gas,
            // pressure, system, cylinder, cylinderqty and valid are read from the tables at this
            // moment.
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(this);
            BelsaVia.Network.Network.post(url, json, out httpCode, false);
        }
    }
}
