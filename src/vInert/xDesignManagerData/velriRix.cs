/*
 * Exposes the single settings row of the SQLite table viking as typed properties. read loads the
 * whole table into dt and keeps its first row; if loading or the check on fire_class fails, create
 * drops and rebuilds the table with one default row, and the load is retried. Getters cast the
 * row's cells, and some fall back to a default when the lookup or cast throws. Setters pass
 * through write, which skips unchanged values, raises the events tied to a few columns and then
 * hands the column and value to Update.saveNow. read must run before any row-backed property is
 * used, since row stays null until then.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.CompilerServices;
using System.Data.SQLite;
using System.ComponentModel;
using static BelsaVia.Network.RDG;
using BelsaVia;
using Autodesk.Revit.UI;

namespace xDesignManagerData
{
    public class velriRix
    {
        /// <summary>
        /// Passed to Update.saveNow on each write; the SQL in read and create spells the same table
        /// name out directly, so the two must change together.
        /// </summary>
        private const string TableName = "viking";
        /// <summary>
        /// First row of dt, set by read and null until read succeeds, so getters without a try
        /// block throw before then while those with one return their fallback.
        /// </summary>
        private DataRow row;
        public DataTable dt;

        public string ProjectId
        {
            get
            {
                // Any failure, such as a null row, a missing column or a DBNull cell that cannot
                // be cast to string, yields "Unknown".
                try
                {
                    return (string)row["projectId"];
                }
                catch (Exception)
                {
                    return "Unknown";
                }
            }
            // read assigns a fresh GUID string here when newProject is true.
            set => write("projectId", value, true);
        }

        public string ProjectIdEnd
        {
            get
            {
                try
                {
                    var projId = ((string)row["projectId"]).Trim();
                    // Keeps the last four characters, upper-cased: "3f2a-7c1d" gives "7C1D"; an id
                    // shorter than four characters makes Substring throw, which the catch turns
                    // into "Unknown".
                    return projId.Substring(projId.Length-4).ToUpper();
                }
                catch (Exception)
                {
                    return "Unknown";
                }

            }
        }

        /// <summary>
        /// Holds "noPath" after create until a caller sets a real path.
        /// </summary>
        public string RevitProjectPath
        {
            get
            {
                try
                {
                    return (string)row["projectPath"];
                }
                catch (Exception)
                {
                    return "Unknown";
                }
            }

            set =>
                write("projectPath", value, true);
        }

        public string ScheduleName
        {
            get
            {
                try
                {
                    return (string)row["scheduleName"];
                }
                catch (Exception)
                {
                    // Returns an empty string rather than "Unknown" when unreadable, unlike the
                    // project fields above.
                    return "";
                }
            }
            set =>
                write("scheduleName", value, true);
        }

        public string OBNENIA2x1PartNumber
        {
            get
            {
                try
                {
                    return (string)row["OBNENIA2x1PartNumber"];
                }
                catch (Exception)
                {
                    return "";
                }
            }
            set =>
                write("OBNENIA2x1PartNumber", value, true);
        }

        public string OBNENIA2x1Desc
        {
            get
            {
                try
                {
                    return (string)row["OBNENIA2x1Desc"];
                }
                catch (Exception)
                {
                    return "";
                }
            }
            set =>
                write("OBNENIA2x1Desc", value, true);
        }

        /// <summary>
        /// Backing values for ProjectName and ProjectPath live only in memory and are never written
        /// to the row or saved.
        /// </summary>
        string projectPath { get; set; }
        string projectName { get; set; }

        public string ProjectName { get => getProjectName(); set { projectName = value; NotifyPropertyChanged(ProjectName); } }
        /// <summary>
        /// Setting the path also assigns it to ProjectName, but the ProjectName getter ignores that
        /// stored value and derives the name from projectPath instead.
        /// </summary>
        public string ProjectPath { get => (projectPath); set { projectPath = value; ProjectName = value; NotifyPropertyChanged(ProjectPath); } }
        public string NewProjectName { get; set; }

        private string getProjectName()
        {
            // "C:\Jobs\Plant.rvt" gives "Plant"; a null path gives null.
            return Path.GetFileNameWithoutExtension(projectPath);
        }

        public double VentSafteyFactor
        {
            get
            {
                try
                {
                    return (Double)row["VentSafteyFactor"];
                }
                catch (Exception)
                {
                    // Falls back to 1, while create seeds the column with 1.1.
                    return 1;
                }
            }
            set => write("VentSafteyFactor", value, true);
        }

        public double AgentQty
        {
            // No fallback: throws if row is null or the cell holds DBNull.
            get => (double)row["AgentQty"];
            set => write("AgentQty", value, true);
        }

        public Calculations.eCalcStatus CalculationState
        {
            // SQLite INTEGER cells arrive as long, so the value is unboxed as long before
            // converting to the enum.
            get => (Calculations.eCalcStatus)(long)row["CalculationState"];
            set => write("CalculationState", value, true);
        }
        /// <summary>
        /// Same column as CalculationState; setting through here still saves the value but keeps
        /// calculationStateChangedEvent silent.
        /// </summary>
        public Calculations.eCalcStatus CalculationStateNoEvent
        {
            get => (Calculations.eCalcStatus)(long)row["CalculationState"];
            set => write("CalculationState", value, false);
        }

        public double maxContainerFill
        {
            get => (double)row["maxContainerFill"];
            set =>
                write("maxContainerFill", value, true);
        }
        public double maxContainerFillValue
        {
            get
            {
                // Turns the fill percentage into the unused fraction: the default 85 gives (100 -
                // 85) * .01 = 0.15, and 100 or more gives 0.
                if (this.maxContainerFill < 100)
                    return (100 - this.maxContainerFill) * .01;
                else
                    return 0;
            }
        }
        public long CheckedImage1
        {
            get => (long)row["checked_image1"];
            set => write("checked_image1", value, true);
        }
        public long CheckedImage2
        {
            get => (long)row["checked_image2"];
            set => write("checked_image2", value, true);
        }
        public long CheckedImage3
        {
            get => (long)row["checked_image3"];
            set => write("checked_image3", value, true);
        }
        public long CheckedImage4
        {
            get => (long)row["checked_image4"];
            set => write("checked_image4", value, true);
        }
        public long CheckedImage5
        {
            get => (long)row["checked_image5"];
            set => write("checked_image5", value, true);
        }
        public long CheckedImage6
        {
            get => (long)row["checked_image6"];
            set => write("checked_image6", value, true);
        }

        public long BomZones
        {
            get => (long)row["bom_zones"];
            set => write("bom_zones", value, true);
        }
        public long BOMLockOutValve
        {
            get => (long)row["bom_lockout_valve"];
            set => write("bom_lockout_valve", value, true);
        }

        public long BOMManualRelease
        {
            get => (long)row["bom_manual_release"];
            set => write("bom_manual_release", value, true);
        }


        public long BOMSafetyKit
        {
            get => (long)row["bom_safety_kit"];
            set => write("bom_safety_kit", value, true);
        }

        public long BOMCanadaTanks
        {
            get => (long)row["bom_canada_tanks"];
            set => write("bom_canada_tanks", value, true);
        }
        
        public long BOMReserve
        {
            get => (long)row["bom_reserve"];
            set => write("bom_reserve", value, true);
        }

        public long BOMDetection_Count
        {
            get => (long)row["bom_detection_count"];
            set => write("bom_detection_count", value, true);
        }

        public long BOMDetection_Type
        {
            get => (long)row["bom_detection_type"];
            set => write("bom_detection_type", value, true);
        }

        public long BOMDetection_Airflow
        {
            get => (long)row["bom_detection_airflow"];
            set => write("bom_detection_airflow", value, true);
        }

        public long BOMDetection_Bells
        {
            get => (long)row["bom_detection_bells"];
            set => write("bom_detection_bells", value, true);
        }

        public long SignsEng
        {
            get => (long)row["signs_eng"];
            set => write("signs_eng", value, true);
        }

        public long SignsFra
        {
            get => (long)row["signs_fra"];
            set => write("signs_fra", value, true);
        }

        public long SignsEsp
        {
            get => (long)row["signs_esp"];
            set => write("signs_esp", value, true);
        }

        public long NoRack
        {
            get => (long)row["no_rack"];
            set => write("no_rack", value, true);
        }

        public long CFManifold
        {
            get => (long)row["cf_manifold"];
            set => write("cf_manifold", value, true);
        }

        /// <summary>
        /// read touches this getter, so a table lacking a castable fire_class cell counts as a
        /// failed load and is rebuilt.
        /// </summary>
        public long FireClass
        {
            get => (long)row["fire_class"];
            set => write("fire_class", value, true);
        }
        public string Customer
        {
            // Stored on table.project rather than in the row, so it bypasses write with its save
            // and events.
            get { return table.project.Kunde; }
            set { table.project.Kunde = value; }
        }
        public string FirstName {
            get
            {
                // A non-empty stored value is replaced by the one from rdgResponse; an empty one
                // is returned as is.
                if ((string)row["first_name"] != "")
                    return rdgResponse.firstName;
                else
                    return (string)row["first_name"];
            }
            set => write("first_name", value, true);
        }

        public string LastName
        {
            get
            {
                // Same rule as FirstName, using rdgResponse.lastName.
                if ((string)row["last_name"] != "")
                    return rdgResponse.lastName;
                else
                    return (string)row["last_name"];
            }
            set => write("last_name", value, true);
        }

        public string Email
        {
            get
            {
                // Same rule as FirstName, using rdgResponse.email.
                if ((string)row["email"] != "")
                    return rdgResponse.email;
                else
                    return (string)row["email"];
            }
            set => write("email", value, true);
        }


        public string Company
        {
            get
            {
                // Same rule as FirstName, using rdgResponse.company.
                if ((string)row["company"] != "")
                    return rdgResponse.company;
                else
                    return (string)row["company"];

            }
            set => write("company", value, true);
        }

        public string PhoneNumber
        {
            get => (string)row["phone"];
            set => write("phone", value, true);
        }

        /// <summary>
        /// Static, so every subscriber hears tank-visibility changes from any instance; the
        /// argument names the property that changed.
        /// </summary>
        public static event containersChangedDelegate? containersChangedEvent;
        public delegate void containersChangedDelegate(string action);
        public long show140LTanks
        {
            get => (long)row["show140LTanks"];
            set
            {
                // DataRow finds column names case-insensitively when no exact match exists, so
                // "show140LTanks" reaches the show140Ltanks column that create defines.
                write("show140LTanks", value, true);
                // Raised after write even when write returned early because the value was
                // unchanged.
                containersChangedEvent?.Invoke("show140LTanks");
            }
        }

        public long show30LTanks
        {
            get => (long)row["show30LTanks"];
            set
            {
                write("show30LTanks", value, true);
                containersChangedEvent?.Invoke("show30LTanks");

            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills propertyName with the calling member's name when no argument is
        /// given.
        /// </summary>
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public velriRix()
        {
        }

        public void read(bool newProject)
        {
            bool success = false;
            // Retries until a load succeeds; an exception thrown by create itself is not caught
            // and leaves the method.
            while (!success)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "select * from viking";

                    try
                    {
                        SQLiteDataReader reader = cmd.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(reader);
                        // An empty table makes this throw as well, so it is rebuilt with its
                        // default row.
                        row = dt.Rows[0];
                        _ = FireClass;
                        success = true;
                    }
                    catch (Exception)
                    {
                        // Drops and recreates the table, discarding whatever it held, and then the
                        // loop tries the load again.
                        create();
                    }
                }
            }
            
            if (newProject)
            {
                // Goes through write, so the new id is saved at once and replaces the one create
                // generated.
                this.ProjectId = Guid.NewGuid().ToString();
            }
            
        }
        public void create()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                // The DROP and CREATE statements share one command text, and SQLite runs them in
                // sequence within a single ExecuteNonQuery.
                cmd.CommandText = "DROP TABLE IF EXISTS viking;";

                cmd.CommandText += "create table viking (Projekt_Id INTEGER," +
                    "RevitQuid varchar(40)," +
                    "VentSafteyFactor double," +
                    "AgentQty double," +
                    "maxContainerFill double," +
                    "projectId varchar(40)," +
                    "projectPath TEXT," +
                    "scheduleName varchar(40)," +
                    "OBNENIA2x1PartNumber varchar(20)," +
                    "OBNENIA2x1Desc varchar(60), " +
                    "CalculationState INTEGER," +
                    "bom_zones INTEGER default 1," +
                    "bom_lockout_valve INTEGER default 0," +
                    "bom_manual_release INTEGER default 0," +
                    "bom_safety_kit INTEGER default 1," +
                    "bom_conventional_panel INTEGER default 1," +
                    "bom_canada_tanks INTEGER default 0," +
                    "signs_eng INTEGER default 1," +
                    "signs_fra INTEGER default 0, "+
                    "signs_esp INTEGER default 0, "+
                    "no_rack INTEGER default 0, "+
                    "cf_manifold INTEGER default 1,"+
                    "fire_class INTEGER default 0,"+
                    "bom_reserve	INTEGER DEFAULT 0," +
                    "bom_detection_count	INTEGER DEFAULT 0," +
                    "bom_detection_type	INTEGER DEFAULT 0," +
                    "bom_detection_airflow	INTEGER DEFAULT 0," +
                    "bom_detection_bells	INTEGER DEFAULT 0," +
                    "show30Ltanks	INTEGER DEFAULT 1," +
                    "show140Ltanks	INTEGER DEFAULT 1," +
                    "PRIMARY KEY(Projekt_Id))";

                cmd.ExecuteNonQuery();
                // Seeds the single row with Projekt_Id 0; columns not listed take the defaults
                // declared above, e.g. bom_zones 1 and signs_fra 0.
                cmd.CommandText = "insert into viking (Projekt_Id,RevitQuid,VentSafteyFactor,AgentQty,maxContainerFill,projectId,projectPath,scheduleName,OBNENIA2x1PartNumber,OBNENIA2x1Desc,CalculationState) values(0,'',1.1,0,85,:projectId,:projectPath,'','','',0) ";
                // Named parameters bind to the :projectId and :projectPath placeholders in the
                // insert.
                cmd.Parameters.Add("projectId", DbType.String).Value = Guid.NewGuid().ToString();
                cmd.Parameters.Add("projectPath", DbType.String).Value = "noPath";
                cmd.ExecuteNonQuery();
            }
        }

        public delegate void changeMaxContainerFillDelegate();
        public event changeMaxContainerFillDelegate changeMaxContainerFillEvent;

        public delegate void ventSafteyFactorDelegate();
        public event ventSafteyFactorDelegate ventSafteyFactorEvent;

        public delegate void calculationStateChangedDelegate();
        /// <summary>
        /// Static, unlike the two events above, so it is shared by all instances.
        /// </summary>
        public static event calculationStateChangedDelegate calculationStateChangedEvent;
        public void write(string index, object newVal, bool bEvent=true)
        {
            // Uses Object.Equals on the boxed cell, so an equal value leaves the row untouched,
            // raises nothing and saves nothing; boxed values of different types, such as a long
            // cell and an int argument, never compare equal and always proceed.
            if (row[index].Equals(newVal)) return;

            // DataRow converts the value to the column's type here and throws if it cannot, before
            // any event or save.
            row[index] = newVal;

            // fire events:
            switch (index) {
                case "maxContainerFill":
                    changeMaxContainerFillEvent?.Invoke();
                    break;
                case "VentSafteyFactor":
                    ventSafteyFactorEvent?.Invoke();
                    break;
                case "CalculationState":

                    if(bEvent)
                        calculationStateChangedEvent?.Invoke();
                    break;
                case "AgentQty":
                    break;
                default:
                    break;
            }
            // Runs for every changed value, after any event handlers have returned.
            Update.saveNow(TableName, index, newVal);
        }

        public bool isDirty { get; internal set; }
        public string Branch => CYNOTORBranch.Branch;
    }
}
