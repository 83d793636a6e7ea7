/*
 * Exposes one row of a nozzle catalogue table as typed properties and uses that row to add a
 * nozzle to the project SQLite database. The shared field row acts as a cursor: setRow moves it,
 * and every column property then reads or writes that row. NozzleTableAdd first points row at a
 * matching catalogue entry and picks a free nozzle number if asked. NozzleTableAddActual then
 * writes a Duesen row and a Duesenauslegung row, links the pipe network through Rohrnetz, and
 * calls table.nozzle.read(true). The virtual members return zero, null or empty results, or throw,
 * so their behaviour comes from any overriding class.
 */
namespace xDesignManagerData
{
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Windows;

    public class NozzleTypeData
    {
        /// <summary>
        /// Current catalogue row shared by every column property below. It is null until a setRow
        /// overload assigns it, so reading any of those properties before then fails.
        /// </summary>
        public DataRow row;
        public long ArtNr
        {
            // The cast unboxes the cell, so it only succeeds when the column holds a boxed Int64.
            // A DBNull or Int32 value throws InvalidCastException, and the same holds for every
            // long, double and string property below that has no try/catch.
            get { return (long)row["ArtNr"]; }
            set { row["ArtNr"] = value; }
        }
        public long MaxDruck
        {
            get { return (long)row["MaxDruck"]; }
            set { row["MaxDruck"] = value; }
        }
        public string Norm
        {
            get { return (string)row["Norm"]; }
            set { row["Norm"] = value; }
        }
        public string Duesenart
        {
            get { return (string)row["Duesenart"]; }
            set { row["Duesenart"] = value; }
        }
        public long DN
        {
            get { return (long)row["DN"]; }
            set { row["DN"] = value; }
        }
        public string DNText
        {
            get { return (string)row["DNText"]; }
            set { row["DNText"] = value; }
        }
        public long Spruehwinkel
        {
            get { return (long)row["Spruehwinkel"]; }
            set { row["Spruehwinkel"] = value; }
        }
        public long Bohrungszahl
        {
            get { return (long)row["Bohrungszahl"]; }
            set { row["Bohrungszahl"] = value; }
        }
        /// <summary>
        /// Always reads 0.0 and ignores assignments. NozzleTableAddActual stores this value in the
        /// reynolds_hom column, so that column gets 0 unless an override supplies another value.
        /// </summary>
        public virtual double Duesenbeiwert
        {
            get { return 0.0; }
            set { }
        }
        public long Duese
        {
            get { return (long)row["Duese"]; }
            set { row["Duese"] = value; }
        }
        public double Blende
        {
            get { return (double)row["Blende"]; }
            set { row["Blende"] = value; }
        }
        public string Name
        {
            get { return (string)(row["Name"]); }
            set { row["Name"] = value; }
        }
        public double Bohr_min
        {
            get { return (double)row["Bohr_min"]; }
            set { row["Bohr_min"] = value; }
        }
        public double Bohr_max
        {
            get { return (double)row["Bohr_max"]; }
            set { row["Bohr_max"] = value; }
        }
        public double D_i
        {
            get { return (double)row["D_i"]; }
            set { row["D_i"] = value; }
        }
        public double k1
        {
            get { return (double)row["k1"]; }
            set { row["k1"] = value; }
        }
        public double k2
        {
            get { return (double)row["k2"]; }
            set { row["k2"] = value; }
        }
        public double k3
        {
            get { return (double)row["k3"]; }
            set { row["k3"] = value; }
        }
        public double k4
        {
            get { return (double)row["k4"]; }
            set { row["k4"] = value; }
        }
        public double k5
        {
            get { return (double)row["k5"]; }
            set { row["k5"] = value; }
        }
        public double k6
        {
            get { return (double)row["k6"]; }
            set { row["k6"] = value; }
        }
        /// <summary>
        /// Any failure reading the cell returns 0.0: a missing column, DBNull or a non-double
        /// value. The same rule applies to the next three properties. The setter has no such guard.
        /// </summary>
        public double Bohrlochdurchmesser_Duesenkopf
        {
            get
            {
                try
                {
                    return (double)row["Bohrlochdurchmesser_Duesenkopf"];
                }
                catch
                {
                    return 0.0;
                }
            }
            set { row["Bohrlochdurchmesser_Duesenkopf"] = value; }
        }
        public double Bohrlochzahl_Duesenkopf
        {
            get
            {
                try
                {
                    return (double)row["Bohrlochzahl_Duesenkopf"];
                }
                catch
                {
                    return 0.0;
                }
            }
            set { row["Bohrlochzahl_Duesenkopf"] = value; }
        }
        public double MaxMenge_25_bar
        {
            get
            {
                try
                {
                    return (double)row["MaxMenge_25_bar"];
                }
                catch
                {
                    return 0.0;
                }
            }
            set { row["MaxMenge_25_bar"] = value; }
        }
        public double MaxMenge_42_50_bar
        {
            get
            {
                try
                {
                    return (double)row["MaxMenge_42_50_bar"];
                }
                catch
                {
                    return 0.0;
                }
            }
            set { row["MaxMenge_42_50_bar"] = value; }
        }
        public string Typ
        {
            get { return (string)row["Typ"]; }
            set { row["Typ"] = value; }
        }
        public string Gewinde
        {
            get { return (string)row["Gewinde"]; }
            set { row["Gewinde"] = value; }
        }
        /// <summary>
        /// Fixed English labels that pair with the column properties. BlendeStr is the only one
        /// fetched through ZenbeRel.res.Str.
        /// </summary>
        public string ArtNrStr
        {
            get { return "Part Number"; }
        }
        public string MaxDruckStr
        {
            get { return "Max pressure"; }
        }
        public string NormStr
        {
            get { return "Standard"; }
        }
        public string DuesenartStr
        {
            get { return "Nozzle"; }
        }
        public string DNStr
        {
            get { return "Diameter"; }
        }
        public string SpruehwinkelStr
        {
            get { return "Spray Angle"; }
        }
        public string BohrungszahlStr
        {
            get { return "Number of Orifices"; }
        }
        public string NameStr
        {
            get { return "Description"; }
        }
        public string Bohr_minStr
        {
            get { return "Bore Min"; }
        }
        public string Bohr_maxStr
        {
            get { return "Bore Max"; }
        }
        public string D_iStr
        {
            get { return "Inner Diam."; }
        }
        public string k1Str
        {
            get { return "k1"; }
        }
        public string k2Str
        {
            get { return "k2"; }
        }
        public string k3Str
        {
            get { return "k3"; }
        }
        public string k4Str
        {
            get { return "k4"; }
        }
        public string k5Str
        {
            get { return "k5"; }
        }
        public string k6Str
        {
            get { return "k6"; }
        }
        public string Bohrlochdurchmesser_DuesenkopfStr
        {
            get { return "Bore hole diameter nozzle head"; }
        }
        public string Bohrlochzahl_DuesenkopfStr
        {
            get { return "Bore hole counter nozzle head"; }
        }
        public string MaxMenge_25_barStr
        {
            get { return "Max Amount 25 bar"; }
        }
        public string MaxMenge_42_50_barStr
        {
            get { return "Max Amount 42-50 bar"; }
        }
        public string BlendeStr
        {
            get { return ZenbeRel.res.Str("Orifice"); }
        }
        /// <summary>
        /// Calls get180List on every read, so it is null unless that method is overridden. The same
        /// holds for validNozzles360 and get360List.
        /// </summary>
        public List<long> validNozzles180
        {
            get { return get180List(); }
        }
        public List<long> validNozzles360
        {
            get { return get360List(); }
        }
        /// <summary>
        /// Catalogue table searched by setRow(long, long). It starts empty, and nothing in this
        /// class fills it.
        /// </summary>
        public DataTable dt = new DataTable();
        public NozzleTypeData()
        {
        }
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Walks dt in order and moves row onto each entry, accepting one whose ArtNr or Duese
        /// equals partNumber. With orificePartNumber 0, the first such row wins. Otherwise that
        /// row's Duese must also equal orificePartNumber. Example: partNumber 100 and orifice 0
        /// stop at the first row with ArtNr 100 or Duese 100. With no match it returns false, and
        /// row is left on the last row scanned, or unchanged if dt is empty.
        /// </summary>
        public bool setRow(long partNumber, long orificePartNumber = 0)
        {
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                // Each check reads through the just-assigned row, so a DBNull or non-Int64 ArtNr
                // or Duese cell throws here instead of being skipped.
                if (ArtNr == partNumber || Duese == partNumber)
                {
                    if (orificePartNumber == 0)
                        return true;
                    if (orificePartNumber == Duese) return true;
                }
            }
            return false;
        }
        /// <summary>
        /// The base version throws for every input, so callers reach this only when an override
        /// provides the rule.
        /// </summary>
        public virtual long validPartNumber(long partNumber)
        {
            throw new Exception("valid part number is not defined");
        }
        public virtual void read() { }
        public virtual long getPartNumber(long sprayAngle, long diameterMM)
        {
            return 0;
        }
        public virtual long getDiameter(long partNumber)
        {
            return 0;
        }
        internal virtual Dictionary<long, string> getOrificePartNumbers(long sprayAngle, long diameterMM)
        {
            return new Dictionary<long, string>();
        }
        /// <summary>
        /// Returns a fixed map from part number to display label, chosen by the first true
        /// SystemConfiguration.Nozzle flag in the order 1230, DCM, VN. If none of these flags is
        /// set, the map is empty. A new map is built on each call, so callers may change it freely.
        /// </summary>
        public Dictionary<long, string> getNozzles()
        {
            Dictionary<long, string> noz = new Dictionary<long, string>();
            if (SystemConfiguration.Nozzle.is1230Nozzle)
            {
                noz[889061] = ".5\" 180 Degree";
                noz[889069] = ".5\" 360 Degree";
                noz[889062] = "1\" 180 Degree";
                noz[889070] = "1\" 360 Degree";
                noz[889063] = "1.5\" 180 Degree";
                noz[889071] = "1.5\" 360 Degree";
                noz[889064] = "2\" 180 Degree";
                noz[889073] = "2\" 360 Degree";
            }
            else if (SystemConfiguration.Nozzle.isDCMNozzle)
            {
                noz[233790492] = "DCM 1/2in 12.5 0.492";
                noz[242450669] = "DCM 3/4in 17.0 0.669";
            }
            else if (SystemConfiguration.Nozzle.isVNNozzle)
            {
                noz[918745] = "VN 1/2\" NPT 360°  0.492";
                noz[934164] = "VN 1/2\" NPT 180°  0.492";

                noz[918746] = "VN 3/4\" NPT 360°  0.669";
                noz[934165] = "VN 3/4\" NPT 180°  0.669";

                noz[918747] = "VN 1\" NPT 360°  0.827";
                noz[934166] = "VN 1\" NPT 180°  0.827";

                noz[918748] = "VN 1 1/4\" NPT 360°  1.063";
                noz[934167] = "VN 1 1/4\" NPT 180°  1.063";

                noz[918749] = "VN 1 1/2\" NPT 360°  1.299";
                noz[934168] = "VN 1 1/2\" NPT 180°  1.299";
            }
            return noz;
        }
        /// <summary>
        /// A nozzleId of -1 means the next free number is picked from the Duesen table. It returns
        /// 0 when no catalogue row matches, otherwise 1, and failures are only logged by NozzleTableAddActual.
        /// </summary>
        public int NozzleTableAdd(long partNumber, long orificePartNumber, long nozzleId, long node, double discharge, string room, string part)
        {
            // Points row at the catalogue entry that later reads of Name, DN, Typ and the other
            // properties use. If nothing matches, no nozzle is added and 0 is returned.
            if (!setRow(partNumber, orificePartNumber))
                return 0;
            // With nozzleId -1, the next free number is chosen. All existing Dnr values are read,
            // Enumerable.Range(0, 999) yields 0 through 998, and Except removes the used ones.
            // First then takes the smallest remaining value. Example: with 0, 1 and 3 used, the
            // new id is 2. If all 999 numbers are taken, First throws InvalidOperationException,
            // which is not caught here.
            if (nozzleId == -1)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "Select Dnr from Duesen Order by Dnr ASC";
                    var res = cmd.ExecuteReader();
                    DataTable t = new DataTable();
                    t.Load(res);
                    IEnumerable<int> valid = Enumerable.Range(0, 999);
                    // Field<long> expects Dnr to come back as Int64; the value is then narrowed to
                    // int for the comparison against the range.
                    List<int> exlist = t.AsEnumerable().Select(r => (int)r.Field<long>("Dnr")).ToList();
                    nozzleId = valid.Except(exlist).First();
                }
                setRow(partNumber, orificePartNumber);
            }
            NozzleTableAddActual(nozzleId, node, discharge, room, part);
            return 1;
        }
        public void NozzleTableAddActual(long lineNo, long node, double discharge, string room, string part)
        {
            // When Dueseneingabe_proz is 0, discharge is passed through LbToKg before it is stored
            // in Austrag. Any other value stores it unchanged.
            var metric = table.plant.Dueseneingabe_proz == 0;

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // Parameters are bound by name below, so the order of the Add calls does not
                    // need to match the column order.
                    cmd.CommandText = @"Insert into Duesen (DNr,RP_ein,Typ,Bezeichnung,Artikelnummer,Nennweite,Raum,Raumteil,Austrag,Spruehwinkel,Bohrungszahl,max_menge_25_bar,max_menge_42_50_bar,Flags,Duese_Artnr,Typ,Gewinde) 
                                               values (:DNr,:RP_ein,:Typ,:Bezeichnung,:Artikelnummer,:Nennweite,:Raum,:Raumteil,:Austrag,:Spruehwinkel,:Bohrungszahl,:max_menge_25_bar,:max_menge_42_50_bar,:Flags,:Duese_Artnr,:Typ,:Gewinde)";
                    cmd.Parameters.Add("DNr", System.Data.DbType.Int32).Value = lineNo;
                    cmd.Parameters.Add("RP_ein", System.Data.DbType.Int32).Value = node;
                    // Name, DN, Spruehwinkel, Bohrungszahl, Typ and the flow limits all come from
                    // the current row. NozzleTableAdd's setRow call is what makes these describe
                    // the requested part.
                    cmd.Parameters.Add("Bezeichnung", System.Data.DbType.String).Value = Name;
                    cmd.Parameters.Add("Nennweite", System.Data.DbType.Int32).Value = DN;
                    cmd.Parameters.Add("Raum", System.Data.DbType.String).Value = room;
                    cmd.Parameters.Add("Raumteil", System.Data.DbType.String).Value = part;
                    cmd.Parameters.Add("Austrag", System.Data.DbType.Double).Value = 0;
                    cmd.Parameters.Add("Spruehwinkel", System.Data.DbType.Int32).Value = Spruehwinkel;
                    cmd.Parameters.Add("Bohrungszahl", System.Data.DbType.Int32).Value = Bohrungszahl;
                    cmd.Parameters.Add("Flags", System.Data.DbType.Int32).Value = 1;
                    cmd.Parameters.Add("max_menge_25_bar", System.Data.DbType.Double).Value = MaxMenge_25_bar;
                    cmd.Parameters.Add("max_menge_42_50_bar", System.Data.DbType.Double).Value = MaxMenge_42_50_bar;
                    cmd.Parameters.Add("Austrag", System.Data.DbType.Double).Value = metric ? ConvertMetricImperialCAA.convertMetricImperialCAA.LbToKg(discharge) : discharge;
                    cmd.Parameters.Add("Typ", System.Data.DbType.String).Value = Typ;
                    cmd.Parameters.Add("Gewinde", System.Data.DbType.String).Value = "-";
                    // Under the VN configuration, the catalogue ArtNr is stored as Duese_Artnr and
                    // Duese as Artikelnummer. Other configurations store them the other way round.
                    if (SystemConfiguration.Nozzle.isVNNozzle)
                    {
                        cmd.Parameters.Add("Duese_Artnr", System.Data.DbType.Int32).Value = ArtNr;
                        cmd.Parameters.Add("Artikelnummer", System.Data.DbType.Int32).Value = Duese;
                    }
                    else
                    {
                        cmd.Parameters.Add("Duese_Artnr", System.Data.DbType.Int32).Value = Duese;
                        cmd.Parameters.Add("Artikelnummer", System.Data.DbType.Int32).Value = ArtNr;
                    }

                    cmd.ExecuteNonQuery();
                }

                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // Adds the matching design row keyed by the same nozzle number and pipe node.
                    // Austrag_LM, Zeit, LaufzeitZurDuese and L_v start at 0, Blende is bound to 0,
                    // and reynolds_hom takes Duesenbeiwert.
                    cmd.CommandText = "Insert into Duesenauslegung (Duesennr,Rohrpunkt,Austrag_LM,Zeit,LaufzeitZurDuese,L_v,Blende,reynolds_hom) values (:Duesennr,:Rohrpunkt,0,0,0,0,:Blende,:reynolds_hom)";
                    cmd.Parameters.Add("Duesennr", System.Data.DbType.Int32).Value = lineNo;
                    cmd.Parameters.Add("Rohrpunkt", System.Data.DbType.Int32).Value = node;
                    cmd.Parameters.Add("Blende", System.Data.DbType.Int32).Value = 0;
                    cmd.Parameters.Add("reynolds_hom", System.Data.DbType.Double).Value = Duesenbeiwert;
                    cmd.ExecuteNonQuery();
                }
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // Points every Rohrnetz row whose RP_aus equals node at the new nozzle. The
                    // reference stored is lineNo + 1, so a nozzle inserted with DNr 2 is
                    // referenced as Duesennr 3.
                    cmd.CommandText = " Update Rohrnetz set Duesennr= :Duesennr where RP_aus =:RP_aus";
                    cmd.Parameters.Add("RP_aus", System.Data.DbType.Int32).Value = node;
                    cmd.Parameters.Add("Duesennr", System.Data.DbType.Int32).Value = lineNo + 1;

                    cmd.ExecuteNonQuery();
                }

                // Runs only after all three statements succeed. If an earlier step throws, control
                // jumps to the catch and this read is skipped.
                table.nozzle.read(true);

            }
            catch(Exception ex)
            {
                // Every exception from the steps above is logged and swallowed, so the caller
                // cannot see a failure. The statements share no transaction here, so rows already
                // inserted before the failing step remain.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vInertRevit, "NozzleTableAddActual " + ex.Message, true);
            }
        }

        /// <summary>
        /// Maps a pipe diameter to the smallest of 15, 25 or 40 that is not below it. For example,
        /// 20 gives 25 and 40 gives 40. Values above 40 give 0, and zero or negative input gives
        /// 15.
        /// </summary>
        public virtual long getNozzlDiameterGivenPipeDiameter(long pipeDiameterMM)
        {
            if (pipeDiameterMM <= 15) return 15;
            if (pipeDiameterMM <= 25) return 25;
            if (pipeDiameterMM <= 40) return 40;
            return 0;
        }

        public virtual void setNozzle()
        {
        }

        /// <summary>
        /// Both base list methods return null instead of an empty list, so callers of
        /// validNozzles180 and validNozzles360 must handle null.
        /// </summary>
        public virtual List<long> get180List()
        {
            return null;
        }
        public virtual List<long> get360List()
        {
            return null;
        }
        /// <summary>
        /// The base version returns 0 for every orifice and spray angle, the same value used
        /// elsewhere in this class to mean that no part applies.
        /// </summary>
        public virtual long getNozzlePartNumber(long orificePn, long sprayAngle)
        {
            return 0;
        }
    }
}
