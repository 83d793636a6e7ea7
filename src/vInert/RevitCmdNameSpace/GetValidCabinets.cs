/*
 * Reads the comma-separated models file for one family and returns the cabinets whose fourth field
 * equals the current plant's FlaschenArtikelnummer, mapping each row's second field to its first.
 * A missing file makes the StreamReader constructor throw to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace RevitCmdNameSpace
{
    class GetValidCabinets
    {
        public static Dictionary<string,string> getValidCabinets(string familyName)
        {
            string filePath = configNameSpace.configRevit.zenvizoProgramDataRevitFamiliesYear + @"CleanAgent\models\" + familyName + ".txt";
            string totalAgentNeeded = xDesignManagerData.table.plant.FlaschenArtikelnummer.ToString();

            Dictionary<string, string> cabinets = new Dictionary<string, string>();

            using (StreamReader sr = new StreamReader(filePath))
            {
                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine().Split(',');

                    if (line.Length >= 4)
                    {
                        if (line[3] == totalAgentNeeded)
                        {
                            // Rows with fewer than four fields are skipped. When two matching rows
                            // share a second field, the later row's first field wins, because the
                            // indexer overwrites.
                            cabinets[line[1]] = line[0];
                        }
                    }
                }
            }
            return cabinets;
        }
    }
}
