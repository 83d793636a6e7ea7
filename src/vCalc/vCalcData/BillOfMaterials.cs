using System;
using System.Collections.Generic;
using System.Data;
using vCalcData;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
    /// <summary>
    /// One bill of materials line; CalcQty counts pipes or fittings and UserQty starts at 0.
    /// </summary>
    public class BomDetails
    {
        public BomDetails(double calcQty, double length, string componentGuid, string description, string diameter)
        {
            CalcQty = calcQty;
            ComponentGuid = componentGuid;
            Description = description;
            Diameter = diameter;
            Length = length;
        }
        public double CalcQty { get; set; }
        public double UserQty { get; set; }

        // Pipe length in feet
        public double Length { get; set; }
        /// <summary>
        /// Returns CalcQty; a count of pieces needs no unit conversion.
        /// </summary>
        public double CalcQtyDU { get { return (CalcQty); } }

        /// <summary>
        /// Moves the shared components table cursor to this component as a side effect of reading
        /// the name.
        /// </summary>
        public string ComponentName
        {
            get
            {
                table.components.setRow(ComponentGuid);
                return (table.components.Name);

            }
        }

        public string Description { get; set; } = "";
        public string Diameter { get; set; } = "";
        public string ComponentGuid { get; set; } = "";
    }

    public class BillOfMaterials
    {

        String pairSeperator = "\n";
        String qtyIdxSeperator = "\t";
        public BillOfMaterials()
        {

        }
        /// <summary>
        /// Groups pipes by schedule and diameter, and fittings by component and size, adding up
        /// counts and lengths.
        /// </summary>
        public void createBillOfMaterials(out Dictionary<string, BomDetails> bomPipe, out Dictionary<string, BomDetails> bomComponents)
        {
            bomPipe = new Dictionary<string, BomDetails>();
            bomComponents = new Dictionary<string, BomDetails>();

            // Iterating below moves the shared pipes cursor, so the current row is saved and
            // restored at the end.
            DataRow r = table.pipes.getRow(); // remember where the pipe table was - notably areaId;

            // If the current pipe rows have not been read, then paranoid program checker - and we'll solve it now to - and read all the pipes
            if (table.pipes.dt == null)
            {
                table.pipes.read();
            }

            // Take components out of all the pipes
            foreach (DataRow rr in (table.pipes.dt.Rows))
            {

                table.pipes.setRow(rr);
                double length = table.pipes.PipeLength;
                string description = table.pipes.ScheduleName;
                string diam = table.pipes.DiameterName;
                // "/t" is a literal slash and t, not a tab; it only joins the two parts into a
                // key.
                string codeName = description + "/t" + diam;

                if (bomPipe.ContainsKey(codeName) == false)
                {
                    // The first pipe with a given key sets the row's guid and schedule; later
                    // pipes only add length and count.
                    bomPipe.Add(codeName, new BomDetails(1, length, table.pipes.ScheduleGID, description, diam));
                }
                else
                {
                    bomPipe[codeName].Length += length;
                    bomPipe[codeName].CalcQty += 1;
                }


                // Prefixes with and integer - if the same component occurs twice it will be QtyOne	CGaSMczLrE-92mSsusYG2Q for instance (GUID with a Qty prefix)
                string compCodes = table.pipes.ComponentIds;

                // Each pair looks like QtyOne	CGaSMczLrE-92mSsusYG2Q  (tab seperated)
                string[] pairs = compCodes.Split(new string[] { pairSeperator }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string item in pairs)
                {
                    // item pair is like QtyOne	CGaSMczLrE-92mSsusYG2Q (tab seperated)
                    string[] temp = item.Split(new string[] { qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);
                    // Kept as a guard, although RemoveEmptyEntries on a non-empty item already
                    // guarantees at least one part.
                    if (temp.Length == 0)
                    {
                        continue;
                    }

                    // use a_qty, or otherwise when there is only the m_guid 'CGaSMczLrE-92mSsusYG2Q'
                    Int64 qty = 1;
                    if (temp.Length == 2)
                    {
                        // When the quantity text does not parse, TryParse sets qty to 0, so the
                        // fitting is added with no count.
                        Int64.TryParse(temp[0], out qty);
                    }
                    // The guid is always the last part, so entries without a quantity still work.
                    string compGuid = temp[temp.Length - 1];

                    Int64 endId = table.pipes.EndId;
                 
                    // The fitting size is the pipe diameter name joined to the fitting size at the
                    // pipe's end node.
                    string sizeDesc = diam+table.pipes.getFittingSize(endId);

                    string codeName2 = compGuid + "/t" + sizeDesc ;// Key compnentId and size
                   
                    if (bomComponents.ContainsKey(codeName2) == false)
                    {
                        bomComponents.Add(codeName2, new BomDetails(qty, 0, compGuid, description, sizeDesc));
                    }
                    else
                    {
                        bomComponents[codeName2].CalcQty += qty;
                    }
                }
            }

            // Put that Pipe rows back how we found them
            table.pipes.setRow(r); // remember where the pipe table was - notably areaId;

        }

    }
}
