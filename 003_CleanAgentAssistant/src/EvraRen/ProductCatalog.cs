/*
 * Gathers the design's inputs for a bill of materials and hands them to createStockList: agent
 * name, container part number, pressure, container count, required agent quantity, and nozzle part
 * numbers with their counts. The base stock-list methods write nothing and return only empty
 * strings or "unknown", so real lists come from overrides. createBillOfMaterial replaces bom with
 * an empty list before each createStockList call, for overrides to fill.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Forms;
using System.Data;
using xPipeDataBase.tables;
using xDimensioning;
using console;
using BelsaVia;
using ZenbeRel;
using FireSuppressionManager;
using xDesignManagerData;
using ConvertMetricImperialCAA;

namespace EvraRen
{
    //******************************************
    public class ProductCatalog
    {
        /// <summary>
        /// Column header texts are localized on every read, so they follow the current language.
        /// </summary>
        public string idStr { get { return res.Str("line number"); } }
        public string categoryStr { get { return res.Str("category"); } }
        public string subStr { get { return res.Str("sub category"); } }
        public string sizeStr { get { return res.Str("Container Size"); } }
        public string descriptionStr { get { return res.Str("Description"); } }
        public string partnumberStr { get { return res.Str("Part Number"); } }
        /// <summary>
        /// One nozzle part number with its nominal diameter and description; count starts at 1 for
        /// the first row found.
        /// </summary>
        public class pnDesc
        {
            public string partNumber { get; set; }
            public long diameter { get; set; }
            public string description { get; set; }
            public int count { get; set; } = 1;
            public pnDesc(string partNumber, long diameter, string description)
            {
                this.partNumber = partNumber;
                this.description = description;
                this.diameter = diameter;
            }
        }
        public class billOfMaterial
        {
            public string DisplayDescription
            {
                get
                {
                    // Only the "Cylinder " prefix is translated, through the localized "Cylinder
                    // {0}" format with the rest of the text inserted, so "Cylinder 80" uses that
                    // format with "80". Other descriptions are translated whole, and null is
                    // passed as an empty string.
                    return description == null || !description.StartsWith("Cylinder ", StringComparison.Ordinal)
                        ? res.Str(description ?? string.Empty)
                        : string.Format(res.Str("Cylinder {0}"), description.Substring("Cylinder ".Length));
                }
            }
            public string partNumber { get; set; }
            public string description { get; set; }
            public string qty { get; set; }
            public billOfMaterial(string partNumber, string description, string qty)
            {
                this.partNumber = partNumber;
                this.description = description;
                this.qty = qty;
            }
        }
        /// <summary>
        /// Stays null until createBillOfMaterial runs.
        /// </summary>
        public List<billOfMaterial> bom;
        public ProductCatalog()
        {
            
        }
        //**********************************************************************
        public void createBillOfMaterial()
        {
            // Total agent is container count times fill quantity per container; for example 3
            // containers at 100 each gives 300.
            double reqdQuantity = table.plant.FlaschenAnzahl * table.containerCalculation.fillQtyCVT;
            string agent = Configuration.mapAgentName[table.systemConfig.currentAgentInfo.Agent];
            Int64 pn = table.plant.FlaschenArtikelnummer;
            string psi = table.plant.Flaschendruck.ToString();
            Int64 qty = table.plant.FlaschenAnzahl;
            var nozzles = new Dictionary<string, pnDesc>();
            // setRow makes each nozzle row current before its properties are read; rows with the
            // same part number merge, so two such rows give count 2.
            foreach (DataRow dr in table.nozzle.dt.Rows)
            {
                table.nozzle.setRow(dr);
                // In the Americas, nozzles are keyed by their PartNumber text and nothing else is
                // added.
                if(table.config.isAmericas)
                {
                    string num = table.nozzle.PartNumber;
                    if (nozzles.ContainsKey(num)) nozzles[num].count += 1;
                    else nozzles.Add(num, new pnDesc(num, table.nozzle.Nennweite, table.nozzle.Bezeichnung));
                    continue;
                }
                // Elsewhere they are keyed by Artikelnummer. On OXEO a second entry is keyed by
                // the nozzle type's Duese number and described by spray angle and type name.
                string nn = table.nozzle.Artikelnummer.ToString();
                if (nozzles.ContainsKey(nn)) nozzles[nn].count += 1;
                else nozzles.Add(nn, new pnDesc(nn, table.nozzle.Nennweite, table.nozzle.Bezeichnung));
                if (table.systemConfig.isOXEO)
                {
                    nn = table.nozzleType.Duese.ToString();
                    if (nozzles.ContainsKey(nn)) nozzles[nn].count += 1;
                    else nozzles.Add(nn, new pnDesc(nn, table.nozzle.Nennweite, table.nozzleType.Spruehwinkel.ToString() + " " + table.nozzleType.Name));
                    continue;
                }
            }
            // A new list each call, so items from an earlier run do not carry over.
            bom = new List<billOfMaterial>();
            createStockList(agent, psi, pn, qty, nozzles, reqdQuantity);
        }
        /// <summary>
        /// The base class adds nothing to bom.
        /// </summary>
        public virtual void createStockList(string strAgent, string strPsi, Int64 containerPartNumber, Int64 containerCount, Dictionary<string, pnDesc> nozzles, double totalRequredAgent)
        {

        }
        public virtual string getStockListDescriptionFromPartNumber(string partNumber)
        {
            return "unknown";
        }
        public virtual void getStockListDescriptionFromPartNumber(string partNumber, out string description, out string category)
        {
            description = "";
            category = "";
        }
        public virtual void getStockListItemFromCategory(string partNumber, out string partnumber, out string description, string psi = "")
        {
            partnumber = "";
            description = "";
        }
        public virtual void getStockListItemFromSub(string partNumber, out string partnumber, out string description)
        {
            partnumber = "";
            description = "";
        }
    }
}
