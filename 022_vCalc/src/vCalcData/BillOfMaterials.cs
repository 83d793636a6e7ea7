/*
 * Builds a bill of materials by walking every row of table.pipes. Pipes are grouped by schedule
 * and diameter: lengths are summed and CalcQty counts the pipes. The fittings listed in each
 * pipe's ComponentIds text are grouped by component id and size, and their quantities are summed.
 * BomDetails holds one grouped line. Its ComponentName reads through table.components, which moves
 * that table's current row.
 */
using System;
using System.Collections.Generic;
using ZenbeRel;

using vCalc;

namespace vCalcData
{
    public class BomDetails
    {
        public double CalcQty { get; set; }
        public double UserQty { get; set; }
        public double CalcQtyDU { get { return CalcQty; } }
        public double Length { get; set; }
        public string ComponentGuid { get; set; } = "";
        public string ComponentName { get { table.components.setRow(ComponentGuid); return table.components.Name; } }
        public string Description { get; set; } = "";
        public string Diameter { get; set; } = "";

        public BomDetails(double calcQty, double length, string componentGuid, string description, string diameter)
        {
            CalcQty = calcQty;
            ComponentGuid = componentGuid;
            Description = description;
            Diameter = diameter;
            Length = length;
        }
    }

    public class BillOfMaterials
    {
        private string pairSeperator = "\n";
        private string qtyIdxSeperator = "\t";

        public BillOfMaterials()
        {
            
        }

        /// <summary>
        /// Both dictionaries are always created new, so callers get empty results when there are no
        /// pipe rows. The pipes table's current row is saved first and restored at the end, because
        /// setRow in the loop moves it.
        /// </summary>
        public void createBillOfMaterials(out Dictionary<string, BomDetails> bomPipe, out Dictionary<string, BomDetails> bomComponents)
        {
            bomPipe = new Dictionary<string, BomDetails>();
            bomComponents = new Dictionary<string, BomDetails>();  

            System.Data.DataRow r = table.pipes.getRow();
            if (table.pipes.dt == null) table.pipes.read();

            foreach (System.Data.DataRow r1 in table.pipes.dt.Rows)
            {
                table.pipes.setRow(r1);

                double len = table.pipes.PipeLength;
                string compDesc = table.pipes.ScheduleName;
                string dia = table.pipes.DiameterName;
                string compId = compDesc + "/t" + dia;

                if (!bomPipe.ContainsKey(compId))
                {
                    bomPipe.Add(compId, new BomDetails(1, len, table.pipes.ScheduleGID, compDesc, dia));
                }
                else
                {
                    bomPipe[compId].Length += len;
                    bomPipe[compId].CalcQty += 1;
                }

                string str = table.pipes.ComponentIds; 
                string[] sep = { pairSeperator };
                // Entries are separated by newlines, and each entry is either a quantity, a tab
                // and a component id, or an id alone. For example "2\tabc" gives qty 2 and id abc,
                // while "abc" keeps qty 1.
                string[] array = str.Split(sep, StringSplitOptions.RemoveEmptyEntries);


                string[] sep1 = { qtyIdxSeperator };
                foreach (string s1 in array)
                {
                    string[] array1 = s1.Split(sep1, StringSplitOptions.RemoveEmptyEntries);

                    // A two-field entry whose quantity fails to parse ends up with qty 0, because
                    // TryParse sets its out value to 0 on failure.
                    long qty = 1; 
                    if (array1.Length == 2) 
                        Int64.TryParse(array1[0], out qty);

                    // The size key joins the pipe's diameter name with the fitting size for its
                    // end id, so the same component on different sizes becomes separate lines.
                    string size = dia + table.pipes.getFittingSize(table.pipes.EndId);
                    // A single-field entry holds only the component id.
                    string compGuid = array1.Length > 1 ? array1[1] : array1[0];
                    compId = compGuid + "/t" + size; 
                    if(!bomComponents.ContainsKey(compId))
                    {
                        bomComponents.Add(compId, new BomDetails(qty, 0, compGuid, compDesc, size));
                    }
                    else
                    {
                        bomComponents[compId].CalcQty += qty; 
                    }
                }
            }

            table.pipes.setRow(r); 
        }
    }
}
