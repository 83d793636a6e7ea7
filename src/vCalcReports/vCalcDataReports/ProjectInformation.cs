/*
 * Exposes the first row of the project table as typed properties for report code. read loads the
 * table and points a shared row at its first row. Getters read that row and convert stored
 * imperial values to metric where they call ConvertMetricImperial. Setters take one of three
 * paths. writeNow and write change the row and persist that column at once through utils.saveNow.
 * NW/NoWrite setters change only the row. save issues one update over a fixed set of columns,
 * gated by isDeferredSave and isDirty. Localized captions and name/enum lookup tables sit
 * alongside for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

using System.Data.SQLite;

using BelsaVia;

namespace vCalcDataReports
{
    public class ProjectInformation
    {
        /// <summary>
        /// isDarcy compares eCalcMethod with the calctype column. All three enums also seed the
        /// name lookup dictionaries further down.
        /// </summary>
        public enum eCalcMethod : int { HazenWilliams = 0, DarcyWeisbach = 1 };
        public enum eCalcType : int { Supply = 0, Demand = 1 };
        public enum eCheckValveLossMethod : int { RemovePipeSection = 0, PressureBased = 1 };

        /// <summary>
        /// Shared cursor that every property uses. It stays null until read or setRow runs, so
        /// touching a row-backed property before then throws.
        /// </summary>
        private DataRow row;
        public DataTable dt;

        public readonly string TableName = "project";

        public string ProjectName
        {
            get { return (string)row["name"]; }
            // A string binds to the object overload of writeNow, which skips unchanged values and
            // otherwise saves the column immediately.
            set { writeNow("name", value); }
        }

        /// <summary>
        /// Changes only the in-memory row. The name column reaches the database when save() runs
        /// its update.
        /// </summary>
        public string ProjectNameNW
        {
            get { return (string)row["name"]; }
            set { row["name"] = value; }
        }

        /// <summary>
        /// The setter changes only the row. gid is persisted by save(), which includes it.
        /// </summary>
        public string ProjectId { 
            get { return (string)row["gid"]; } 
            set { row["gid"] = value; } 
        }


        public string ProjectFilePath
        {
            get { return (string)row["project_path"]; }
            set { row["project_path"] = value; }
        }
        public string ProjectFileName
        {
            // Derived from project_path, so a path ending in plant.db gives plant.
            get { return System.IO.Path.GetFileNameWithoutExtension(this.ProjectFilePath); }
        }

        public string ProjectIdEnd { 
            get {
                try
                {
                    // Takes the last four characters of the trimmed id, upper-cased: " ab12cd34 "
                    // becomes "CD34". An id shorter than four characters makes Substring throw,
                    // and a DBNull gid fails the cast. Both cases land in the catch.
                    string trimmed = ProjectId.Trim();
                    return trimmed.Substring(trimmed.Length - 4).ToUpper();
                }
                catch
                {
                    return "Unknown";
                }
            } 
        }

        /// <summary>
        /// Held only in memory with a fixed default. It is never read from or written to the row.
        /// </summary>
        public string SprinklerCount { get; set; } = "-Not 101";

        public string Location
        {
            get { return (string)row["location"]; }
            set { writeNow("location", value); }
        }

        public string DrawingNo
        {
            get { return (string)row["drawing_no"]; }
            set { writeNow("drawing_no", value); }
        }

        public string Date
        {
            get { return (string)row["date"]; }
            set { writeNow("date", value); }
        }

        public string DateNW
        {
            get { return (string)row["date"]; }
            set { row["date"] = value; }
        }

        public Int64 Demand
        {
            get { return (Int64)row["demand"]; }
            // Goes through write(object). Equals on boxed values compares type as well as value,
            // so the early return fires only when the row holds an equal value of the same type.
            set { write("demand", value); }
        }

        public Int64 Velocitypressure
        {
            get { return (Int64)row["velocitypressure"]; }
            set { write("velocitypressure", value); }
        }


        public Int64 CalcMethod
        {
            get { return (Int64)row["calctype"]; }
            set { write("calctype", value); }
        }



        public Int64 Fixedflows
        {
            get { return (Int64)row["fixedflows"]; }
            set { write("fixedflows", value); }
        }

        public Int64 Exclude_pump
        {
            get { return (Int64)row["exclude_pump"]; }
            set { write("exclude_pump", value); }
        }

        public Int64 CheckValve
        {
            get { return (Int64)row["check_valve"]; }
            set { write("check_valve", value); }
        }

        public Int64 ActiveCheckValve
        {
            get { return (Int64)row["active_check_valve"]; }
            set { write("active_check_valve", value); }
        }

        public double Density
        {
            // Getter and setter mirror each other: the column holds the lb/ft³ form, and the
            // setter converts kg/m³ back before writing.
            get { return ConvertMetricImperial.LbF3ToKgM3((double)row["density"]); }
            set { write("density", ConvertMetricImperial.KgM3ToLbF3(value)); }
        }


        /// <summary>
        /// Raw stored value, with no unit conversion and no database write.
        /// </summary>
        public double DensityNoWrite
        {
            get { return (double)row["density"]; }
            set { row["density"] = value; }
        }

        public double Viscosity
        {
            // The column holds cP; the getter exposes mPa·s and the setter converts back before
            // writing.
            get { return ConvertMetricImperial.cPtompas((double)row["viscosity"],true); }
            set { write("viscosity", ConvertMetricImperial.mpasTocP(value, true)); }
        }

        public double ViscosityNoWrite
        {
            get { return (double)row["viscosity"]; }
            set { row["viscosity"] = value; }
        }



        public string FittingStandard
        {
            get { return (string)row["fittingStandard"]; }
            set { write("fittingStandard", value); }
        }




        public string FittingStandardNW
        {
            get { return (string)row["fittingStandard"]; }
            set { row["fittingStandard"] = value; }
        }

        public Int64 ReverseInput
        {
            get { return (Int64)row["reverse_input"]; }
            set { write("reverse_input", value); }
        }

        public bool isReverseInput
        {
            // True only when reverse_input is exactly 1. Any other value reads as false.
            get { return this.ReverseInput == 1; }        
        }

        public Int64 ReverseInputNW
        {
            get { return (Int64)row["reverse_input"]; }
            set { row["reverse_input"] = value; }
        }

        public Int64 CalculationIterations
        {
            get { return (Int64)row["calculation_iterations"]; }
            set { write("calculation_iterations", value); }
        }

        public Int64 CalculationIterationsNW
        {
            get { return (Int64)row["calculation_iterations"]; }
            set { row["calculation_iterations"] = value; }
        }



        public Int64 MassSystem
        {
            get { return (Int64)row["mass_system"]; }
            set { writeNow("mass_system", value); }
        }

        public string Occupancy
        {
            get { return (string)row["occupancy"]; }
            set { writeNow("occupancy", value); }
        }

        public double SprinklerDensity
        {
            // sprinkler_density is kept as text. Unparseable text leaves d at 0, so the getter
            // returns the conversion of 0 instead of failing. The setter passes a double, which
            // selects the double overload of writeNow.
            get { double d; double.TryParse((string)row["sprinkler_density"], out d); return ConvertMetricImperial.gpm_f2_to_mm_min(d, true); }
            set { writeNow("sprinkler_density", ConvertMetricImperial.mm_min_to_gpm_f2(value, true)); }
        }

        public double Area
        {
            // Text column in ft², converted to m² and rounded to two decimals. For example, a
            // stored "100" gives about 9.29. Unparseable text yields the conversion of 0.
            get { double d; double.TryParse((string)row["area"], out d); return Math.Round(ConvertMetricImperial.F2toM2(d), 2); }
            set { writeNow("area", ConvertMetricImperial.M2toF2(value)); }
        }

        public double Coverage
        {
            // Same parse-convert-round path as Area, applied to the coverage column.
            get { double d; double.TryParse((string)row["coverage"], out d); return Math.Round(ConvertMetricImperial.F2toM2(d), 2); }
            set { writeNow("coverage", ConvertMetricImperial.M2toF2(value)); }
        }

        public string SprinklerType
        {
            get { return (string)row["sprinkler_type"]; }
            set { writeNow("sprinkler_type", value); }
        }

        public string InRackDemand
        {
            get { return (string)row["in_rack_demand"]; }
            set { writeNow("in_rack_demand", value); }
        }

        public string SystemType
        {
            get { return (string)row["system_type"]; }
            set { writeNow("system_type", value); }
        }

        public string VolumeDry
        {
            // The getter ignores volume_dry and always returns this placeholder token. Only the
            // setter touches the column.
            get { return "%DRYVOLUME%"; }
            set { writeNow("volume_dry", value); }
        }

        public string ContractorName
        {
            get { return (string)row["contractor_name"]; }
            set { writeNow("contractor_name", value); }
        }

        public string ContractorAddress
        {
            get { return (string)row["contractor_address"]; }
            set { writeNow("contractor_address", value); }
        }

        public string ContractorPhone
        {
            get { return (string)row["contractor_phone"]; }
            set { writeNow("contractor_phone", value); }
        }

        public string DesignerName
        {
            get { return (string)row["designer_name"]; }
            set { writeNow("designer_name", value); }
        }

        public string Authority
        {
            get { return (string)row["authority"]; }
            set { writeNow("authority", value); }
        }

        public string Notes
        {
            get { return (string)row["notes"]; }
            set { writeNow("notes", value); }
        }

        public string ChartNotes
        {
            get { return (string)row["chart_notes"]; }
            set { writeNow("chart_notes", value); }
        }

        /// <summary>
        /// Checked* flags are Int64 columns persisted immediately through the long overload of
        /// writeNow.
        /// </summary>
        public Int64 CheckedProjectInformation
        {
            get { return (Int64)row["checked_project_information"]; }
            set { writeNow("checked_project_information", value); }
        }

        public Int64 CheckedDesignInformation
        {
            get { return (Int64)row["checked_design_information"]; }
            set { writeNow("checked_design_information", value); }
        }

        public Int64 CheckedWaterSupplyInformation
        {
            get { return (Int64)row["checked_water_supply_information"]; }
            set { writeNow("checked_water_supply_information", value); }
        }

        public Int64 CheckedContactInformation
        {
            get { return (Int64)row["checked_contact_information"]; }
            set { writeNow("checked_contact_information", value); }
        }

        public Int64 CheckedNotes
        {
            get { return (Int64)row["checked_notes"]; }
            set { writeNow("checked_notes", value); }
        }

        public Int64 CheckedFlowTestSummary
        {
            get { return (Int64)row["checked_flow_test_summary"]; }
            set { writeNow("checked_flow_test_summary", value); }
        }

        public Int64 CheckedSupplyAnalysis
        {
            get { return (Int64)row["checked_supply_analysis"]; }
            set { writeNow("checked_supply_analysis", value); }
        }

        public Int64 CheckedFullPipeTable
        {
            get { return (Int64)row["checked_full_pipe_table"]; }
            set { writeNow("checked_full_pipe_table", value); }
        }

        public Int64 CheckedSimplePipeTable
        {
            get { return (Int64)row["checked_simple_pipe_table"]; }
            set { writeNow("checked_simple_pipe_table", value); }
        }

        public Int64 CheckedEqlDetails
        {
            get { return (Int64)row["checked_eql_details"]; }
            set { writeNow("checked_eql_details", value); }
        }

        public Int64 CheckedCurveDetails
        {
            get { return (Int64)row["checked_curve_details"]; }
            set { writeNow("checked_curve_details", value); }
        }

        /// <summary>
        /// Setters are internal. Within this class only save() changes isDirty: it clears it before
        /// the update and restores it on failure.
        /// </summary>
        public bool isDirty { get; internal set; }
        public bool isDeferredSave { get; internal set; }

        /// <summary>
        /// Each pair maps display text to an enum value and back. An entry added to one direction
        /// without the other breaks the round trip between a caption and its stored number.
        /// </summary>
        public Dictionary<string, long> dCalcType = new Dictionary<string, Int64> { { "Demand", (int)eCalcType.Demand }, { "Supply", (int)eCalcType.Supply } };
        public Dictionary<Int64, string> d2CalcType = new Dictionary<Int64, string> { { (int)eCalcType.Demand, "Demand" }, { (int)eCalcType.Supply , "Supply" } };

        public Dictionary<string, Int64> dCalcMethod = new Dictionary<string, Int64> { { "Darcy Weisbach", (int)eCalcMethod.DarcyWeisbach }, { "Hazen Williams", (int)eCalcMethod.HazenWilliams } };
        public Dictionary<Int64, string> d2CalcMethod = new Dictionary<Int64, string> { { (int)eCalcMethod.DarcyWeisbach, "Darcy Weisbach" }, { (int)eCalcMethod.HazenWilliams, "Hazen Williams"} };

        public Dictionary<string, Int64> dCheckValveLossMethod = new Dictionary<string, Int64> { { "Remove Pipe Section", (int)eCheckValveLossMethod.RemovePipeSection }, { "Pressure Based", (int)eCheckValveLossMethod.PressureBased } };
        public Dictionary<Int64, string> d2CheckValveLossMethod = new Dictionary<Int64, string> { { (int)eCheckValveLossMethod.RemovePipeSection, "Remove Pipe Section" }, { (int)eCheckValveLossMethod.PressureBased, "Pressure Based"} };

        public bool isEMEA
        {
            // Casts the market column to int before comparing, so the stored object must unbox as
            // int.
            get { return ((int)row["market"] == 2); }
        }

        public Int64 Revit
        {
            get { return (Int64)row["revit"]; }
            set { writeNow("revit", value); }
        }

        public Int64 RevitNW
        {
            get { return (Int64)row["revit"]; }
            set { row["revit"] = value; }
        }

        /// <summary>
        /// Localized captions looked up by English key through ZenbeRel.res.Str. They do not depend
        /// on the row, so they work before read().
        /// </summary>
        public string strProjectName
        {
            get { return ZenbeRel.res.Str("Project name"); }
        }
        public string strLocation
        {
            get { return ZenbeRel.res.Str("Location"); }
        }
        public string strDrawingNo
        {
            get { return ZenbeRel.res.Str("Drawing No."); }
        }
        public string strDate
        {
            get { return ZenbeRel.res.Str("Date"); }
        }

        public string strRemoteAreaName
        {
            get { return ZenbeRel.res.Str("Remote area name"); }
        }

        public string strOccupancy
        {
            get { return ZenbeRel.res.Str("Occupancy classification"); }
        }

        public string strSprinklerDensity
        {
            get { return ZenbeRel.res.Str("Density"); }
        }
        /// <summary>
        /// Unit captions come straight from ConvertMetricImperial constants rather than through the
        /// localizer.
        /// </summary>
        public string strSprinklerDensityUnits
        {
            get { return ConvertMetricImperial.strGpmFt2; }
        }
        public string strArea
        {
            get { return ZenbeRel.res.Str("Area of application"); }
        }
        public string strAreaUnits
        {
            get { return ConvertMetricImperial.strFeet2; }
        }

        public string strCoverage
        {
            get { return ZenbeRel.res.Str("Coverage per sprinkler"); }
        }
        public string strCoverageUnits
        {
            get { return ConvertMetricImperial.strFeet2; }
        }

        public string strSprinklerType
        {
            get { return ZenbeRel.res.Str("Type of sprinklers calculated"); }
        }
        public string strSprinklerCount
        {
            get { return ZenbeRel.res.Str("No. of sprinklers calculated"); }
        }
        public string strInRackDemand
        {
            get { return ZenbeRel.res.Str("In rack demand"); }
        }
        public string strSystemType
        {
            get { return ZenbeRel.res.Str("Type of system"); }
        }
        public string strVolumeDry
        {
            get { return ZenbeRel.res.Str("Volume of dry or preaction system"); }
        }
        public string strVolumeDryUnits
        {
            get { return ConvertMetricImperial.strGallons; }
        }

        public string strWaterDate
        {
            get { return ZenbeRel.res.Str("Date"); }
        }
        public string strWaterLocation
        {
            get { return ZenbeRel.res.Str("Location"); }
        }
        public string strWaterSource
        {
            get { return ZenbeRel.res.Str("Source"); }
        }


        public string strContractorName
        {
            get { return ZenbeRel.res.Str("Contractor"); }
        }
        public string strContractorAddress
        {
            get { return ZenbeRel.res.Str("Address"); }
        }
        public string strContractorPhone
        {
            get { return ZenbeRel.res.Str("Phone"); }
        }
        public string strDesignerName
        {
            get { return ZenbeRel.res.Str("Name of designer"); }
        }
        public string strAuthority
        {
            get { return ZenbeRel.res.Str("Authority having jurisdiction"); }
        }
        public string strGeneralNotes
        {
            get { return ZenbeRel.res.Str("Notes (include peaking inform or gridded systems here.)"); }
        }
        public string strChartNotes
        {
            get { return ZenbeRel.res.Str("Notes (chart notes)"); }
        }
        

        public Double ShiftDistance
        {
            // shift_distance is stored in feet and exposed in metres. The setter converts metres
            // back to feet and saves at once.
            get { return ConvertMetricImperial.FtoM((double)row["shift_distance"], false); }
            set { writeNow("shift_distance", ConvertMetricImperial.MtoF(value, true)); }
        }


        /// <summary>
        /// A string argument binds here, because the long and double overloads do not match it. An
        /// unchanged value makes no database call.
        /// </summary>
        public void writeNow(string index, object newVal)// only used for strings
        {
            if (row[index].Equals(newVal)) return;

            row[index] = (string)newVal;
            utils.saveNow(this.TableName, index, (string)newVal);
            
        }
        /// <summary>
        /// long values bind here. The row and the database column are updated together, or not at
        /// all when the value is unchanged.
        /// </summary>
        public void writeNow(string index, long newVal)
        {
            if (row[index].Equals(newVal)) return;

            row[index] = newVal;
            utils.saveNow(this.TableName, index, newVal);
        }
        public void writeNow(string index, double newVal) 
        {
            if (row[index].Equals(newVal)) return;

            row[index] = newVal;
            utils.saveNow(this.TableName, index, newVal);
        }

        /// <summary>
        /// Used by the setters that call write for Int64, double and string columns. Unlike
        /// writeNow(object), it stores the value without casting it to string.
        /// </summary>
        public void write(string index, object newVal)
        {
            if (row[index].Equals(newVal)) return;
            row[index] = newVal;
            utils.saveNow(this.TableName, index, newVal);
        }

        public bool validationErrors { get; private set; }

        public ProjectInformation()
        {
        }

        internal void init()
        {
        }

        internal string strRemoteAreaLocation = "PROJECT REMOTE AREA LOCATION";

        public string RemoteAreaLocation = "PROJECT REMOTE AREA LOCATION";

        /// <summary>
        /// Points the shared cursor at a caller-supplied row. Later writeNow calls still save under
        /// this instance's TableName.
        /// </summary>
        public void setRow(DataRow r) 
        {
            row = r;
        }
        public void read() 
        {
            // The command runs on the shared project connection, and the table name comes from
            // table.projectInformation rather than this instance.
            using (var conn = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                conn.CommandText = "select * from " + table.projectInformation.TableName;
                var reader = conn.ExecuteReader();
                this.dt = new DataTable();
                this.dt.Load(reader);
                // An empty project table makes Rows[0] throw. Only the first row is kept.
                this.row = this.dt.Rows[0];
            }
        }

        /// <summary>
        /// Skipped while saves are deferred or nothing is marked dirty. A failed update is logged and
        /// isDirty is set again, so the next save retries it.
        /// </summary>
        public void save()
        {
            if (isDeferredSave) return;

            if (!isDirty) return;

            // Cleared before the update, so a successful run leaves the object clean.
            isDirty = false;

            try
            {
                using (var conn = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {


                    // There is no WHERE clause, so every row in the project table receives these
                    // values, while read() only looks at the first. Columns outside this list,
                    // such as occupancy or the contractor fields, reach the database only through
                    // their writeNow setters.
                    conn.CommandText = "update " + table.projectInformation.TableName
                                  + " set name =:name,"
                                  + "location =:location,"
                                  + "drawing_no =:drawing_no,"
                                  + "date =:date,"
                                  + "demand =:demand,"
                                  + "velocitypressure =:velocitypressure,"
                                  + "calctype =:calctype,"
                                  + "fixedflows =:fixedflows,"
                                  + "exclude_pump =:exclude_pump,"
                                  + "check_valve =:check_valve,"
                                  + "active_check_valve =:active_check_valve,"

                                  + "density =:density,"
                                  + "viscosity= :viscosity,"
                                  + "fittingStandard= :fittingStandard,"
                                  + "reverse_input= :reverse_input,"

                                  + "revit= :revit,"

                                  + "gid= :gid,"
                                  + "project_path= :project_path,"

                                  + "calculation_iterations= :calculation_iterations"


                                  + "";

                    // Parameters bind by name, so their order need not match the SQL. Each of the
                    // nineteen placeholders above has one Add here.
                    conn.Parameters.Add("name", DbType.String).Value = this.ProjectName;
                    conn.Parameters.Add("location", DbType.String).Value = this.Location;
                    conn.Parameters.Add("date", DbType.String).Value = this.Date;
                    conn.Parameters.Add("drawing_no", DbType.String).Value = this.DrawingNo;

                    conn.Parameters.Add("demand", DbType.Int32).Value = this.Demand;
                    conn.Parameters.Add("velocitypressure", DbType.Int32).Value = this.Velocitypressure;
                    conn.Parameters.Add("calctype", DbType.Int32).Value = this.CalcMethod;
                    conn.Parameters.Add("fixedflows", DbType.Int32).Value = this.Fixedflows;
                    conn.Parameters.Add("exclude_pump", DbType.Int32).Value = this.Exclude_pump;
                    conn.Parameters.Add("check_valve", DbType.Int32).Value = this.CheckValve;
                    conn.Parameters.Add("active_check_valve", DbType.Int32).Value = this.ActiveCheckValve;
                    // The Density getter returns kg/m³, so the value is converted back to the
                    // stored lb/ft³ form before binding.
                    conn.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.KgM3ToLbF3(this.Density);
                    conn.Parameters.Add("viscosity", DbType.Double).Value = this.Viscosity;
                    conn.Parameters.Add("fittingStandard", DbType.String).Value = FittingStandard;

                    conn.Parameters.Add("reverse_input", DbType.Int32).Value = this.ReverseInput;

                    conn.Parameters.Add("calculation_iterations", DbType.Int32).Value = this.CalculationIterations;

                    conn.Parameters.Add("revit", DbType.Int32).Value = this.Revit;

                    conn.Parameters.Add("gid", DbType.String).Value = this.ProjectId;
                    conn.Parameters.Add("project_path", DbType.String).Value = this.ProjectFilePath;

                    conn.ExecuteNonQuery();

                }
            }
            catch (Exception ex)
            {
                isDirty = true;
                // Logged as fatal with the exception message. The exception is not rethrown, so
                // the caller sees a normal return.
                log.fatal(log.eApp.vCalc, "project save() error:" + ex.Message, true);
            }

        }

        public int validate_density_viscosity()
        {
            int err = 0;
            // Only Darcy-Weisbach needs fluid properties. For Hazen-Williams the method always
            // returns 0.
            if (isDarcy)
            {
                // Checks the converted getter values. A zero or negative value in either one logs
                // eDarcyWiesbachDensity against this table and sets the result to 1.
                if (this.Density <= 0 || this.Viscosity <= 0)
                {
                    table.messages.log(Messages.eNumber.eDarcyWiesbachDensity, TableName, -1, "", "", 0);
                    err = 1;
                }
            }
            return err;
        }

        public bool isDarcy
        {
            // CalcMethod reads calctype, so this is true when calctype equals 1, the DarcyWeisbach
            // value.
            get { return this.CalcMethod == (int)eCalcMethod.DarcyWeisbach; }
        }
    }
}
