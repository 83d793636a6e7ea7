/*
 * Base class that turns the current design into a bill of materials. createBillOfMaterial reads
 * agent, container and nozzle data from the shared xDesignManagerData tables and groups nozzles by
 * part number with a count. It then resets bom to an empty list and hands everything to
 * createStockList. In this class createStockList and the lookup methods are virtual and return
 * blanks or "unknown", so a subclass must supply the actual listing. The Str properties give
 * localized column captions.
 */
using DesignManager.Dialogs;
using System.Collections.Generic;
using System.Data;
using BelsaVia;
using xDesignManagerData;
using static ZenbeRel.res;

namespace EvraRen
{
    public class ProductCatalog
    {
        public class pnDesc
        {
            public string partNumber { get; set; }
            public long diameter { get; set; }
            public string description { get; set; }
            /// <summary>
            /// Starts at 1 because an entry is created for the first nozzle with its part number;
            /// each further nozzle with that number increments it.
            /// </summary>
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
                    // Only the "Cylinder " prefix is localized and the rest is kept: "Cylinder 80
                    // L" becomes the translated "Cylinder {0}" with "80 L" inserted. A null
                    // description is localized as an empty string.
                    if (description != null && description.StartsWith("Cylinder ", System.StringComparison.Ordinal))
                    {
                        return string.Format(Str("Cylinder {0}"), description.Substring("Cylinder ".Length));
                    }

                    return Str(description ?? string.Empty);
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
        /// Null until createBillOfMaterial runs, which replaces it with a new empty list on each
        /// run before createStockList.
        /// </summary>
        public List<billOfMaterial> bom = null;

        public string idStr
        {
            get
            {
                // Each caption is looked up through Str on every access, so it follows the current
                // language.
                return Str("line number");
            }
        }
        public string categoryStr
        {
            get
            {
                return Str("category");
            }
        }

        public string subStr
        {
            get
            {
                return Str("sub category");
            }
        }

        public string sizeStr
        {
            get
            {
                return Str("Container Size");
            }
        }

        public string descriptionStr
        {
            get
            {
                return Str("Description");
            }
        }

        public string partnumberStr
        {
            get
            {
                return Str("Part Number");
            }
        }

        public ProductCatalog()
        {
        }



        public void createBillOfMaterial()
        {
            // Total agent is container count times fill quantity per container, e.g. 4 containers
            // at 50 give 200.
            double totalRequredAgent = (xDesignManagerData.table.plant.FlaschenAnzahl * xDesignManagerData.table.containerCalculation.fillQtyCVT);

            string agent = Configuration.mapAgentName[xDesignManagerData.table.systemConfig.currentAgentInfo.Agent];

            long containerPartNumber = xDesignManagerData.table.plant.FlaschenArtikelnummer;

            string psi = xDesignManagerData.table.plant.Flaschendruck.ToString();
            long containerCount = xDesignManagerData.table.plant.FlaschenAnzahl;



            Dictionary<string, pnDesc> nozzles = new Dictionary<string, pnDesc>();
            foreach (DataRow rwN in xDesignManagerData.table.nozzle.dt.Rows)
            {
                // setRow moves xDesignManagerData.table.nozzle to each row in turn, so the nozzle fields read below
                // belong to this row.
                xDesignManagerData.table.nozzle.setRow(rwN);
                // Americas projects key nozzles by the PartNumber string. Other regions key them
                // by Artikelnummer, and on OXEO systems they also count a Duese part from
                // nozzleType for each nozzle row. Three rows sharing part "X" give one entry with
                // count 3.
                if (xDesignManagerData.table.config.isAmericas)
                {
                    var pn = xDesignManagerData.table.nozzle.PartNumber;

                    if (nozzles.ContainsKey(pn))
                    {
                        nozzles[pn].count++;
                    }
                    else
                    {
                        nozzles.Add(pn, new pnDesc(pn, xDesignManagerData.table.nozzle.Nennweite, xDesignManagerData.table.nozzle.Bezeichnung));

                    }
                }
                else
                {
                    var partNumber = xDesignManagerData.table.nozzle.Artikelnummer.ToString();


                    if (nozzles.ContainsKey(partNumber))
                    {
                        nozzles[partNumber].count++;
                    }
                    else
                    {
                        nozzles.Add(partNumber, new pnDesc(partNumber, xDesignManagerData.table.nozzle.Nennweite, xDesignManagerData.table.nozzle.Bezeichnung));

                    }

                    if (xDesignManagerData.table.systemConfig.isOXEO)
                    {
                        partNumber = xDesignManagerData.table.nozzleType.Duese.ToString();

                        if (nozzles.ContainsKey(partNumber))
                        {
                            nozzles[partNumber].count++;
                        }
                        else
                        {
                            // The OXEO entry's description is the spray angle followed by the
                            // nozzle type name.
                            nozzles.Add(partNumber, new pnDesc(partNumber, xDesignManagerData.table.nozzle.Nennweite, xDesignManagerData.table.nozzleType.Spruehwinkel.ToString() + " " + xDesignManagerData.table.nozzleType.Name));

                        }

                    }
                }
            }

            // bom is reset only after the nozzles are collected, so a run that throws while
            // reading the tables leaves the previous list in place.
            bom = new List<billOfMaterial>();

            createStockList(agent, psi, containerPartNumber, containerCount, nozzles, totalRequredAgent);
        }

        /// <summary>
        /// This implementation adds nothing, so bom stays empty unless a subclass overrides it.
        /// </summary>
        public virtual void createStockList(string strAgent, string strPsi, long containerPartNumber, long containerCount, Dictionary<string, pnDesc> nozzles, double totalRequredAgent) { }


        public virtual string getStockListDescriptionFromPartNumber(string partNumber)
        {
            // These lookups return "unknown" or empty strings for every part number.
            return "unknown";
        }

        public virtual void getStockListDescriptionFromPartNumber(string partNumber, out string description, out string category)
        {
            description = "";
            category = "";
        }


        public virtual void getStockListItemFromCategory(string partNumber, out string partnumber, out string description, string psi="")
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
