/*
 * Exposes the single project row of a SQLite project database as typed properties, converting the
 * stored imperial values to the active unit system on read and back on write. read() loads the
 * table and binds its first row, and init() fills in defaults for a new project and then saves the
 * whole row. Setters follow one of three paths. NW and NoWrite setters change only the in-memory
 * row. writeNow persists one column at once through utils.saveNow. write marks the row dirty and,
 * for calculation settings, runs save(), raises configChangedEvent and marks the hydraulic
 * calculation out of date. The str* properties supply localized labels and composed result lines.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;

using BelsaVia;
using ZenbeRel;
using vMerge;
using System.Windows;

namespace vCalcData
{
    public class ProjectInformation
    {
        /// <summary>
        /// The bound project row. Every property reads and writes through it, so setRow() or read()
        /// must run before any property is used.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// Holds the table loaded by read(); only its first row is bound to the properties.
        /// </summary>
        public DataTable dt;
        public readonly string TableName = "project";
        public string ProjectName
        {
            get { return (string)row["name"]; }
            set { writeNow("name", value); }
        }
        /// <summary>
        /// NW setters change only the in-memory row and persist nothing. Every column they touch is
        /// part of the full update in save(), so the value reaches the database at the next save().
        /// </summary>
        public string ProjectNameNW
        {
            get { return (string)row["name"]; }
            set { row["name"] = value; }
        }
        
        /// <summary>
        /// Creates a GUID on first read when gid is null, DBNull or empty, and stores it only in
        /// the row. save() reads this property, so a generated id is persisted with the next full
        /// update.
        /// </summary>
        public string ProjectId
        {
            get
            {
                string projectGuid;
                
                object guidO = row["gid"];
                
                projectGuid = guidO == DBNull.Value || guidO == null ? string.Empty : (string)guidO;
                if (string.IsNullOrEmpty(projectGuid))
                {
                    projectGuid = Guid.NewGuid().ToString();
                    row["gid"] = projectGuid;
                }

                return projectGuid;
            }
            set { row["gid"] = value; }
        }

        public string ProjectFilePath
        {
            get
            {
                // A null or DBNull project_path reads as an empty string, so ProjectFileName below
                // yields an empty name instead of throwing.
                object path = row["project_path"];
                if (path != DBNull.Value && path != null)
                    return (string)path;
                return string.Empty;
            }
            set { row["project_path"] = value; }
        }

        public string ProjectFileName
        {
            get
            {
                return Path.GetFileNameWithoutExtension(ProjectFilePath);
            }
        }
        /// <summary>
        /// A short tag taken from the id; for example, an id ending in "a1b2" gives "A1B2".
        /// </summary>
        public string ProjectIdEnd
        {
            get
            {
                try
                {
                    // take the last 4 characters of projectGuid and convert to uppercase
                    string s = ProjectId.Trim();

                    return s[^4..].ToUpper();
                }
                catch
                {
                    // if projectGuid does not have 4 characters, return "Unknown"
                    return "Unknown";
                }
            }
        }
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
        /// <summary>
        /// The calculation settings below go through write(), which saves the full row and flags
        /// the calculation out of date when the value changes.
        /// </summary>
        public long Demand
        {
            get { return (long)row["demand"]; }
            set { write("demand", value); }
        }
        public long Velocitypressure
        {
            get { return (long)row["velocitypressure"]; }
            set { write("velocitypressure", value); }
        }
        public long CalcMethod
        {
            get { return (long)row["calctype"]; }
            set { write("calctype", value); }
        }
        public long Fixedflows
        {
            get { return (long)row["fixedflows"]; }
            set { write("fixedflows", value); }
        }
        public long Exclude_pump
        {
            get { return (long)row["exclude_pump"]; }
            set { write("exclude_pump", value); }
        }
        public long CheckValve
        {
            get { return (long)row["check_valve"]; }
            set { write("check_valve", value); }
        }
        public long ActiveCheckValve
        {
            get { return (long)row["active_check_valve"]; }
            set { write("active_check_valve", value); }
        }
        /// <summary>
        /// Stored in lb/ft3 and exposed in kg/m3. The setter converts back before calling write(),
        /// so the row keeps the imperial value.
        /// </summary>
        public double Density
        {
            get { return ConvertMetricImperial.LbF3ToKgM3((double)row["density"]); }
            set { write("density", ConvertMetricImperial.KgM3ToLbF3(value)); }
        }

        /// <summary>
        /// Raw stored value, with no conversion and no persistence; init() seeds 62.4 here for a
        /// new project.
        /// </summary>
        public double DensityNoWrite
        {
            get { return (double)row["density"]; }
            set { row["density"] = value; }
        }
        public double Viscosity
        {
            get { return ConvertMetricImperial.cPtompas((double)row["viscosity"], true); }
            set { write("viscosity", ConvertMetricImperial.mpasTocP(value, true)); }
        }
        /// <summary>
        /// Raw stored value, with no conversion; init() seeds 1.0 here for a new project.
        /// </summary>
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
        public long ReverseInput
        {
            get { return (long)row["reverse_input"]; }
            set { write("reverse_input", value); }
        }

        /// <summary>
        /// True only when reverse_input holds exactly 1; any other stored number reads as false.
        /// </summary>
        public bool isReverseInput
        {
            get { return ReverseInput == 1L; }
        }

        public long ReverseInputNW
        {
            get { return (long)row["reverse_input"]; }
            set { row["reverse_input"] = value; }
        }

        /// <summary>
        /// The 500 to 20000 range is enforced in write() and checked again in init().
        /// </summary>
        public long CalculationIterations
        {
            get { return (long)row["calculation_iterations"]; }
            set { write("calculation_iterations", value); }
        }
        public long CalculationIterationsNW
        {
            get { return (long)row["calculation_iterations"]; }
            set { row["calculation_iterations"] = value; }
        }

        /// <summary>
        /// Persisted at once through the long writeNow overload; the mass-system event handler
        /// below also sets it.
        /// </summary>
        public long MassSystem
        {
            get { return (long)row["mass_system"]; }
            set { writeNow("mass_system", value); }
        }

        public string RemoteAreaLocation
        {
            get { return (string)row["remote_area_location"]; }
            set { writeNow("remote_area_location", value); }
        }
        public string Occupancy
        {
            get { return (string)row["occupancy"]; }
            set { writeNow("occupancy", value); }
        }
        /// <summary>
        /// Stored as text in imperial units. Text that does not parse leaves val at 0, which reads
        /// back as 0; the setter converts to gpm/ft2 before persisting.
        /// </summary>
        public double SprinklerDensity
        {
            get
            {
                double.TryParse((string)row["sprinkler_density"], out var val);
                return ConvertMetricImperial.gpm_f2_to_mm_min(val, true);
            }
            set { writeNow("sprinkler_density", ConvertMetricImperial.mm_min_to_gpm_f2(value, true)); }
        }
        /// <summary>
        /// The stored square-foot text is converted and rounded to two decimals; unparseable text
        /// reads as 0.
        /// </summary>
        public double Area
        {
            get
            {
                double.TryParse((string)row["area"], out var val);
                return Math.Round(ConvertMetricImperial.F2toM2(val), 2);
            }
            set { writeNow("area", ConvertMetricImperial.M2toF2(value)); }
        }
        public double Coverage
        {
            get
            {
                double.TryParse((string)row["coverage"], out var val);
                return Math.Round(ConvertMetricImperial.F2toM2(val), 2);
            }
            set { writeNow("coverage", ConvertMetricImperial.M2toF2(value)); }
        }
        public string SprinklerType
        {
            get { return (string)row["sprinkler_type"]; }
            set { writeNow("sprinkler_type", value); }
        }
        /// <summary>
        /// Reports the sprinkler table's row count as text; any exception while reading it yields
        /// "0".
        /// </summary>
        public string SprinklerCount
        {
            get
            {
                try
                {
                    int count = table.sprinklers.dt.Rows.Count;
                    return count.ToString();
                }
                catch
                {
                    return "0";
                }
            }
        }
        public string InRackDemand
        {
            get { return (string)row["in_rack_demand"]; }
            set { writeNow("in_rack_demand", value); }
        }
        public string HoseStreams
        {
            // Read-only, taken from the calculation results; any exception yields "0".
            get
            {
                try
                {
                    return table.results.strHoseAllowance;
                }
                catch
                {
                    return "0";
                }
            }
        }
        public string SystemType
        {
            get { return (string)row["system_type"]; }
            set { writeNow("system_type", value); }
        }
        /// <summary>
        /// The getter returns the fixed token %DRYVOLUME% rather than the stored column, while the
        /// setter persists volume_dry.
        /// </summary>
        public string VolumeDry
        {
            get { return "%DRYVOLUME%"; }
            set { writeNow("volume_dry", value); }
        }
        public string WaterDate
        {
            get { return (string)row["water_date"]; }
            set { writeNow("water_date", value); }
        }
        public string WaterLocation
        {
            get { return (string)row["water_location"]; }
            set { writeNow("water_location", value); }
        }
        public string WaterSource
        {
            get { return (string)row["water_source"]; }
            set { writeNow("water_source", value); }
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
        public long CheckedProjectInformation
        {
            get { return (long)row["checked_project_information"]; }
            set { writeNow("checked_project_information", value); }
        }
        public long CheckedDesignInformation
        {
            get { return (long)row["checked_design_information"]; }
            set { writeNow("checked_design_information", value); }
        }
        public long CheckedWaterSupplyInformation
        {
            get { return (long)row["checked_water_supply_information"]; }
            set { writeNow("checked_water_supply_information", value); }
        }
        public long CheckedContactInformation
        {
            get { return (long)row["checked_contact_information"]; }
            set { writeNow("checked_contact_information", value); }
        }
        public long CheckedNotes
        {
            get { return (long)row["checked_notes"]; }
            set { writeNow("checked_notes", value); }
        }
        public long CheckedFlowTestSummary
        {
            get { return (long)row["checked_flow_test_summary"]; }
            set { writeNow("checked_flow_test_summary", value); }
        }
        public long CheckedSupplyAnalysis
        {
            get { return (long)row["checked_supply_analysis"]; }
            set { writeNow("checked_supply_analysis", value); }
        }
        public long CheckedFullPipeTable
        {
            get { return (long)row["checked_full_pipe_table"]; }
            set { writeNow("checked_full_pipe_table", value); }
        }
        public long CheckedSimplePipeTable
        {
            get { return (long)row["checked_simple_pipe_table"]; }
            set { writeNow("checked_simple_pipe_table", value); }
        }
        public long CheckedEqlDetails
        {
            get { return (long)row["checked_eql_details"]; }
            set { writeNow("checked_eql_details", value); }
        }
        public long CheckedCurveDetails
        {
            get { return (long)row["checked_curve_details"]; }
            set { writeNow("checked_curve_details", value); }
        }
        /// <summary>
        /// True only when the market column holds 2.
        /// </summary>
        public bool isEMEA
        {
            get { return (int)row["market"] == 2; }
        }
        /// <summary>
        /// Set by init() to 1 when appInfo.isRevit is true, otherwise 0.
        /// </summary>
        public long Revit
        {
            get { return (long)row["revit"]; }
            set { writeNow("revit", value); }
        }
        public long RevitNW
        {
            get { return (long)row["revit"]; }
            set { row["revit"] = value; }
        }

        /// <summary>
        /// Stored in feet and shown in metres. The setter converts to feet, and the double writeNow
        /// overload rejects values outside 1 to 100 feet.
        /// </summary>
        public double ShiftDistance
        {
            get { return ConvertMetricImperial.FtoM((double)row["shift_distance"], false); }
            set { writeNow("shift_distance", ConvertMetricImperial.MtoF(value, true)); }
        }
        /// <summary>
        /// The str* properties return localized labels through res.Str, and unit strings from
        /// ConvertMetricImperial.
        /// </summary>
        public string strProjectName
        {
            get { return res.Str("Project name"); }
        }
        public string strLocation
        {
            get { return res.Str("Location"); }
        }
        public string strDrawingNo
        {
            get { return res.Str("Drawing No."); }
        }
        public string strDate
        {
            get { return res.Str("Date"); }
        }
        public string strRemoteAreaName
        {
            get { return res.Str("Remote area name"); }
        }
        public string strRemoteAreaLocation
        {
            get { return res.Str("Remote Area Location"); }
        }
        public string strOccupancy
        {
            get { return res.Str("Occupancy classification"); }
        }
        public string strSprinklerDensity
        {
            get { return res.Str("Density"); }
        }
        public string strSprinklerDensityUnits
        {
            get { return ConvertMetricImperial.strGpmFt2; }
        }
        public string strArea
        {
            get { return res.Str("Area of application"); }
        }
        public string strAreaUnits
        {
            get { return ConvertMetricImperial.strFeet2; }
        }
        public string strCoverage
        {
            get { return res.Str("Coverage per sprinkler"); }
        }
        public string strCoverageUnits
        {
            get { return ConvertMetricImperial.strFeet2; }
        }
        public string strSprinklerType
        {
            get { return res.Str("Type of sprinklers calculated"); }
        }
        public string strSprinklerCount
        {
            get { return res.Str("No. of sprinklers calculated"); }
        }
        public string strInRackDemand
        {
            get { return res.Str("In rack demand"); }
        }
        public string strHoseStreams
        {
            get { return res.Str("Hose streams"); }
        }
        public string strSystemType
        {
            get { return res.Str("Type of system"); }
        }
        public string strVolumeDry
        {
            get { return res.Str("Volume of dry or preaction system"); }
        }
        public string strVolumeDryUnits
        {
            get { return ConvertMetricImperial.strGallons; }
        }
        public string strWaterDate
        {
            get { return res.Str("Date"); }
        }
        public string strWaterLocation
        {
            get { return res.Str("Location"); }
        }
        public string strWaterSource
        {
            get { return res.Str("Source"); }
        }
        public string strContractorName
        {
            get { return res.Str("Contractor"); }
        }
        public string strContractorAddress
        {
            get { return res.Str("Address"); }
        }
        public string strContractorPhone
        {
            get { return res.Str("Phone"); }
        }
        public string strDesignerName
        {
            get { return res.Str("Name of designer"); }
        }
        public string strAuthority
        {
            get { return res.Str("Authority having jurisdiction"); }
        }
        public string strGeneralNotes
        {
            get { return res.Str("Notes (include peaking inform or gridded systems here.)"); }
        }
        public string strChartNotes
        {
            get { return res.Str("Notes (chart notes)"); }
        }
        public string strTotalWater
        {
            // Builds one line from the label, the total demand and the system pressure in the
            // current results, joined as "label demand @ pressure".
            get { return res.Str("Total water required (including hose streams)") + " " + table.results.strTotalDemand + " @ " + table.results.strSystemPressure; }
        }
        public string strSupplyTotalPsi
        {
            get { return res.Str("Supply w/ Hose") + " " + table.results.strSourcePsiTotal; }
        }
        public string strSupplyPsi
        {
            get { return res.Str("Supply ") + " " + table.results.strSourcePsi; }
        }

        public string strSafety
        {
            get { return res.Str("Safety Margin ") + " " + table.results.strSafeTyMargin; }
        }
        public string strSafetyHose
        {
            get { return res.Str("Safety margin /w hose ") + table.results.strSafeTyMarginHose; }
        }

        /// <summary>
        /// The enum ordinals match the stored codes in the lookup dictionaries below: Supply 0 and
        /// Demand 1, Hazen-Williams 0 and Darcy-Weisbach 1, Remove Pipe Section 0 and Pressure
        /// Based 1.
        /// </summary>
        public enum eCalcType
        {
            Supply,
            Demand
        }

        public enum eCalcMethod
        {
            HazenWilliams,
            DarcyWeisbach
        }

        public enum eCheckValveLossMethod
        {
            RemovePipeSection,
            PressureBased
        }
        /// <summary>
        /// Static, so subscribers hear changes from any instance. The argument names the changed
        /// setting: a column name from write(), or "enableCalcs".
        /// </summary>
        static public event configChangedEventDelegate configChangedEvent;
        public delegate void configChangedEventDelegate(string configName);
        /// <summary>
        /// Compares the calctype column with the Darcy-Weisbach code 1.
        /// </summary>
        public bool isDarcy
        {
            get { return CalcMethod == (long)eCalcMethod.DarcyWeisbach; }
        }
        /// <summary>
        /// Each pair maps display names to stored codes and back, so both directions must be
        /// changed together when a value is added.
        /// </summary>
        public Dictionary<string, long> dCalcType = new Dictionary<string, long>()
        {
            { "Demand",1 }, { "Supply", 0 }
        };
        public Dictionary<long, string> d2CalcType = new Dictionary<long, string>()
        {
            {1, "Demand" }, { 0 ,"Supply" }
        };
        public Dictionary<string, long> dCalcMethod = new Dictionary<string, long>()
        {
            { "Darcy Weisbach", 1 }, { "Hazen Williams", 0 }
        };
        public Dictionary<long, string> d2CalcMethod = new Dictionary<long, string>()
        {
            { 1, "Darcy Weisbach" }, { 0, "Hazen Williams" }
        };
        public Dictionary<string, long> dCheckValveLossMethod = new Dictionary<string, long>()
        {
            { "Remove Pipe Section", 0 }, { "Pressure Based",1 }
        };
        public Dictionary<long, string> d2CheckValveLossMethod = new Dictionary<long, string>()
        {
            { 0, "Remove Pipe Section" }, { 1, "Pressure Based" }
        };
        /// <summary>
        /// While set, save() returns without writing. init() holds it during setup so the NW
        /// defaults are written in one update.
        /// </summary>
        public bool isDeferredSave { get; internal set; }
        /// <summary>
        /// Set by write() and init(); save() clears it before the update and sets it again if the
        /// update fails.
        /// </summary>
        public bool isDirty { get; internal set; }
        /// <summary>
        /// Set when a shift distance is rejected and cleared when one is accepted; no other column
        /// changes it.
        /// </summary>
        public bool validationErrors { get; private set; }

        private bool enableCalcs = true;
        /// <summary>
        /// Acts only on a real change. Disabling clears the pipe and simple-pipe results, and a
        /// change in either direction raises configChangedEvent and marks the hydraulic calculation
        /// out of date.
        /// </summary>
        public bool EnableCalcs
        {
            get { return enableCalcs; }
            set
            {
                if (value != enableCalcs)
                {
                    enableCalcs = value;
                    if (!enableCalcs)
                    {
                        table.pipes.resetResults();
                        table.simplePipes.resetResults();
                    }
                    configChangedEvent?.Invoke("enableCalcs");
                    vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
                }
            }
        }
        /// <summary>
        /// Subscribes to the static mass-system event so the stored unit choice follows the global
        /// setting.
        /// </summary>
        public ProjectInformation()
        {
            ConvertMetricImperial.massSystemChangedEvent += ConvertMetricImperial_massSystemChangedEvent;
        }

       
        /// <summary>
        /// Ignores the event argument and copies the configured mass system; MassSystem's setter
        /// persists it only when it differs from the stored value.
        /// </summary>
        private void ConvertMetricImperial_massSystemChangedEvent(long newMassSystem)
        {
            MassSystem = configNameSpace.configHA.massSystem;
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Loads the whole project table and binds its first row. An empty table makes Rows[0]
        /// throw, which leaves row unchanged.
        /// </summary>
        public void read()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select * from " + table.projectInformation.TableName;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
                row = dt.Rows[0];
            }
        }

        /// <summary>
        /// Persists one column immediately, and skips the write when the stored value already
        /// equals the new one. isDeferredSave and isDirty play no part here.
        /// </summary>
        public void writeNow(string index, object newVal)
        {
            if (row[index].Equals(newVal))
                return;

            // The value is cast to string, so this overload serves the string properties; numeric
            // values go through the typed overloads below.
            row[index] = (string)newVal;
            utils.saveNow(TableName, index, (string)newVal);

        }
        /// <summary>
        /// Follows the same compare-then-persist path. Equals matches only when the stored boxed
        /// value is also a long with the same value.
        /// </summary>
        public void writeNow(string index, long newVal)
        {
            if (row[index].Equals(newVal))
                return;

            row[index] = newVal;
            utils.saveNow(TableName, index, newVal);


        }
        public void writeNow(string index, double newVal)
        {
            if (row[index].Equals(newVal))
                return;
            // The shift distance arrives in feet and is truncated before the range check: 0.9
            // becomes 0 and is rejected, while 100.7 becomes 100 and is accepted.
            if (index == "shift_distance")
            {
                long idist = (long)newVal;
                if (idist < 1 || idist > 100)
                {
                    // The message shows the 1 and 100 bounds passed through FtoM, formatted to two
                    // decimals.
                    BelsaVia.MsgBox.Show(string.Format(res.Str("Shift distance must be between {0} and {1} {2}"),
                        ConvertMetricImperial.FtoM(1.0, false).ToString("N2"),
                        ConvertMetricImperial.FtoM(100.0, false).ToString("N2"),
                        ConvertMetricImperial.strFeet
                        ),
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Error
                        );
                    // The rejected value is neither stored nor saved, and the flag stays set until
                    // a valid shift distance arrives.
                    validationErrors = true;
                    return;

                }
                validationErrors = false;
            }


            row[index] = newVal;
            utils.saveNow(TableName, index, newVal);


        }

        /// <summary>
        /// The deferred-write path: it updates the row and marks it dirty, and only the columns
        /// named in the switch trigger an immediate save().
        /// </summary>
        public void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
                return;

            // Out-of-range iteration counts are refused with a message before the row changes; for
            // example, 300 or 25000 is refused, while 500 and 20000 pass.
            if (index == "calculation_iterations")
            {
                long val = (long)newVal;
                if (val < 500 || val > 20000)
                {
                    BelsaVia.MsgBox.Show(res.Str("Iterations must be between 500 and 20000."), System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }
            }
            row[index] = newVal;
            isDirty = true;
            string rowName = index;
            // fittingStandard saves without notifying anyone. The calculation settings also raise
            // configChangedEvent with the column name and invalidate the last calculation. Other
            // columns stay dirty until a later save().
            switch (rowName)
            {
                case "fittingStandard":
                    save();
                    break;
                case "calculation_iterations":
                case "reverse_input":
                case "demand":
                case "velocitypressure":
                case "calctype":
                case "fixedflows":
                case "exclude_pump":
                case "check_valve":
                case "active_check_valve":
                case "density":
                case "viscosity":
                    save();
                    configChangedEvent?.Invoke(rowName);
                    vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Prepares the bound row for use. For a new project it turns calculations off and seeds
        /// defaults from configuration, plus a fresh GUID, through the NW setters. For any project
        /// it then records the file path, applies the configured unit system and clamps the
        /// iteration count before one full save().
        /// </summary>
        internal void init(bool newProject, string prjFileName)
        {
            isDeferredSave = true;
            if (newProject)
            {
                vCalc.Calculations.hydraulicCalculation.disableCalcs = true;
                table.projectInformation.FittingStandardNW = configNameSpace.configHA.fittingStandard;
                table.projectInformation.ReverseInputNW = configNameSpace.configHA.reverseInput;
                table.projectInformation.DateNW = DateTime.Now.ToShortDateString();
                ViscosityNoWrite = 1.0;
                DensityNoWrite = 62.4;
                table.projectInformation.CalculationIterationsNW = configNameSpace.configHA.calculationIterations;
                table.projectInformation.ProjectId = Guid.NewGuid().ToString();
            }
            table.projectInformation.ProjectFilePath = prjFileName;
            BelsaVia.ConvertMetricImperial.setImperialMetric(configNameSpace.configHA.massSystem == 1, false);
            // First falls back to the configured count; if that is also out of range, the second
            // check forces 500. For example, a stored 100 with a configured 50 ends at 500, and a
            // stored 100 with a configured 1000 ends at 1000.
            if (table.projectInformation.CalculationIterations < 500 || table.projectInformation.CalculationIterations > 20000)
            {
                table.projectInformation.CalculationIterationsNW = configNameSpace.configHA.calculationIterations;
            }
            if (table.projectInformation.CalculationIterations < 500 || table.projectInformation.CalculationIterations > 20000)
            {
                table.projectInformation.CalculationIterationsNW = 500;
            }
            // Revit goes through writeNow, which persists at once even while isDeferredSave is
            // set.
            table.projectInformation.Revit = (DalsaVia.appInfo.isRevit) ? 1 : 0;
            // Deferral ends and isDirty is forced, so the save() below writes the whole row,
            // including the NW defaults.
            isDeferredSave = false;
            isDirty = true;
            save();
            // restore the default of allow calcs event if it was set true
            vCalc.Calculations.hydraulicCalculation.setDisableCalcsNoEvent(false);

        }
        /// <summary>
        /// Does nothing while deferred or clean; a failed write is logged and isDirty is set again,
        /// so the next save() retries it.
        /// </summary>
        public void save()
        {
            if (isDeferredSave)
                return;

            if (!isDirty)
                return;

            // Cleared before the update so that a successful write leaves the row clean.
            isDirty = false;
            try
            {
                using (SQLiteCommand commandProjectInformation = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The statement has no WHERE clause, so it updates every row of the table;
                    // read() binds only the first.
                    commandProjectInformation.CommandText =
                    "update " + table.projectInformation.TableName + " set " +
                    "name =:name," +
                    "location =:location," +
                    "drawing_no =:drawing_no," +
                    "date =:date," +
                    "demand =:demand," +
                    "velocitypressure =:velocitypressure," +
                    "calctype =:calctype," +
                    "fixedflows =:fixedflows," +
                    "exclude_pump =:exclude_pump," +
                    "check_valve =:check_valve," +
                    "active_check_valve =:active_check_valve," +
                    "density =:density," +
                    "viscosity= :viscosity," +
                    "fittingStandard= :fittingStandard," +
                    "reverse_input= :reverse_input," +
                    "revit= :revit," + "gid= :gid," + "project_path= :project_path," +
                    "calculation_iterations= :calculation_iterations"
                    ;

                    commandProjectInformation.Parameters.Add("name", DbType.String).Value = ProjectName;
                    commandProjectInformation.Parameters.Add("location", DbType.String).Value = Location;
                    commandProjectInformation.Parameters.Add("date", DbType.String).Value = Date;
                    commandProjectInformation.Parameters.Add("drawing_no", DbType.String).Value = DrawingNo;
                    commandProjectInformation.Parameters.Add("demand", DbType.Int32).Value = Demand;
                    commandProjectInformation.Parameters.Add("velocitypressure", DbType.Int32).Value = Velocitypressure;
                    commandProjectInformation.Parameters.Add("calctype", DbType.Int32).Value = CalcMethod;
                    commandProjectInformation.Parameters.Add("fixedflows", DbType.Int32).Value = Fixedflows;
                    commandProjectInformation.Parameters.Add("exclude_pump", DbType.Int32).Value = Exclude_pump;
                    commandProjectInformation.Parameters.Add("check_valve", DbType.Int32).Value = CheckValve;
                    commandProjectInformation.Parameters.Add("active_check_valve", DbType.Int32).Value = ActiveCheckValve;
                    // Density returns kg/m3, so it is converted back to the stored lb/ft3 before
                    // saving.
                    commandProjectInformation.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.KgM3ToLbF3(Density);
                    commandProjectInformation.Parameters.Add("viscosity", DbType.Double).Value = Viscosity;
                    commandProjectInformation.Parameters.Add("fittingStandard", DbType.String).Value = FittingStandard;
                    commandProjectInformation.Parameters.Add("reverse_input", DbType.Int32).Value = ReverseInput;
                    commandProjectInformation.Parameters.Add("calculation_iterations", DbType.Int32).Value = CalculationIterations;
                    commandProjectInformation.Parameters.Add("revit", DbType.Int32).Value = Revit;
                    // Reading ProjectId here generates a GUID if the row still lacks one, so it is
                    // persisted by this update.
                    commandProjectInformation.Parameters.Add("gid", DbType.String).Value = ProjectId;
                    commandProjectInformation.Parameters.Add("project_path", DbType.String).Value = ProjectFilePath;
                    commandProjectInformation.ExecuteNonQuery();

                }
            }
            catch (Exception ex)
            {
                isDirty = true;
                log.fatal(log.eApp.vCalc, "project save() error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Returns 1 and logs a Darcy-Weisbach density message when Darcy-Weisbach is selected and
        /// density or viscosity is zero or negative. Returns 0 otherwise, including under
        /// Hazen-Williams whatever the values.
        /// </summary>
        public int validate_density_viscosity()
        {
            if (isDarcy)
            {
                if (Density <= 0 || Viscosity <= 0)
                {
                    table.messages.log(Messages.eNumber.eDarcyWiesbachDensity, TableName, -1);
                    return 1;
                }
            }
            return 0;
        }
    }
}
