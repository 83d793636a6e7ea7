/*
 * Wraps one container row from the design-manager database, exposing each column as a typed
 * property beside a localized caption property, and keeps the shared container selection in step
 * with the rest of the application. The constructor subscribes instance handlers to static events
 * from the file manager, plant, room, configuration and rack code. Every handler ends in
 * table.flask.readDv, most of them through changeSelectedContainerEvent, so any of those changes
 * reloads the shared container data. Derived classes supply the agent-specific parts: read,
 * readDv, fill limits, container limits and regulators, for which the base members are stubs. A
 * row must be loaded by read or setRow before the row-backed properties are used, because they all
 * index into row.
 */
using System.Data;
using System.Data.SQLite;

namespace xDesignManagerData
{
    public class FlaskData
    {
        /// <summary>
        /// The current record, null until setRow or read assigns it; every row-backed property
        /// below dereferences it and throws on null.
        /// </summary>
        public DataRow row;
        /// <summary>
        /// Getters unbox with an exact cast, so the column must hold a 64-bit integer; a DBNull or
        /// another numeric type throws InvalidCastException, and the same holds for the double and
        /// string properties below.
        /// </summary>
        public Int64 ArtNr { get { return (Int64)row["ArtNr"]; } set { row["ArtNr"] = value; } }
        /// <summary>
        /// Virtual, so a subclass may compute the value instead of reading the column.
        /// </summary>
        public virtual double Volumen { get { return (double)row["Volumen"]; } set { row["Volumen"] = value; } }
        public virtual double Druck { get { return (double)row["Druck"]; } set { row["Druck"] = value; } }
        public virtual double Volumen_us { get { return (double)row["Volumen_us"]; } set { row["Volumen_us"] = value; } }
        /// <summary>
        /// The column is spelled nomFuellmenge; DataRow lookup by name falls back to a
        /// case-insensitive match when there is no exact one.
        /// </summary>
        public virtual double NomFuellmenge { get { return (double)row["nomFuellmenge"]; } set { row["nomFuellmenge"] = value; } }
        /// <summary>
        /// Has no column behind it and yields 0 unless a subclass overrides it.
        /// </summary>
        public virtual double FillVolume { get { return 0; } }
        public Int64 Geschweisst { get { return (Int64)row["Geschweisst"]; } set { row["Geschweisst"] = value; } }
        public virtual double Druck_us { get { return (double)row["Druck_us"]; } set { row["Druck_us"] = value; } }
        public virtual string Ventil { get { return (string)row["Ventil"]; } set { row["Ventil"] = value; } }
        public Int64 Ventiltyp { get { return (Int64)row["Ventiltyp"]; } set { row["Ventiltyp"] = value; } }
        public string VentilBezeichnung { get { return (string)row["VentilBezeichnung"]; } set { row["VentilBezeichnung"] = value; } }
        public Int64 Steigrohrdurchmesser { get { return (Int64)row["Steigrohrdurchmesser"]; } set { row["Steigrohrdurchmesser"] = value; } }
        public Int64 Steigrohrhoehe { get { return (Int64)row["Steigrohrhoehe"]; } set { row["Steigrohrhoehe"] = value; } }
        public string Flasche { get { return (string)row["Flasche"]; } set { row["Flasche"] = value; } }
        public double LaengeVentil { get { return (double)row["LaengeVentil"]; } set { row["LaengeVentil"] = value; } }
        public double LaengeGesamt { get { return (double)row["LaengeGesamt"]; } set { row["LaengeGesamt"] = value; } }
        public virtual double LaengeFlasche { get { return (double)row["LaengeFlasche"]; } set { row["LaengeFlasche"] = value; } }
        /// <summary>
        /// Read-only here, unlike Durchmesser_us, so changing it means writing row directly.
        /// </summary>
        public virtual double Durchmesser { get { return (double)row["Durchmesser"]; } }
        public double Durchmesser_us { get { return (double)row["Durchmesser_us"]; } set { row["Durchmesser_us"] = value; } }

        public double Zuschlagmenge { get { return (double)row["Zuschlagmenge"]; } set { row["Zuschlagmenge"] = value; } }
        public string Zulassung { get { return (string)row["Zulassung"]; } set { row["Zulassung"] = value; } }
        public string Loeschmittel { get { return (string)row["Loeschmittel"]; } set { row["Loeschmittel"] = value; } }

        /// <summary>
        /// Each Str property returns the localized caption for its data property, looked up by
        /// English key through ZenbeRel.res.Str; none of them touch row, so they work before any
        /// record is loaded.
        /// </summary>
        public string ArtNrStr { get { return ZenbeRel.res.Str("Part Number"); } }
        public string VolumenStr { get { return ZenbeRel.res.Str("Volume"); } }
        public string DruckStr { get { return ZenbeRel.res.Str("Pressure"); } }
        public string Volumen_usStr { get { return ZenbeRel.res.Str("Volume US"); } }
        public string GeschweisstStr { get { return ZenbeRel.res.Str("welded"); } }
        public string Druck_usStr { get { return ZenbeRel.res.Str("Pressure US"); } }
        public string VentilStr { get { return ZenbeRel.res.Str("Valve"); } }
        public string VentiltypStr { get { return ZenbeRel.res.Str("Valve Type"); } }
        public string VentilBezeichnungStr { get { return ZenbeRel.res.Str("valve designation"); } }
        public string SteigrohrdurchmesserStr { get { return ZenbeRel.res.Str("Riser diameter"); } }
        public string SteigrohrhoeheStr { get { return ZenbeRel.res.Str("Riser height"); } }
        public string FlascheStr { get { return ZenbeRel.res.Str("Container"); } }
        public string LaengeVentilStr { get { return ZenbeRel.res.Str("Height"); } }
        public string LaengeGesamtStr { get { return ZenbeRel.res.Str("Total length"); } }
        public string LaengeFlascheStr { get { return ZenbeRel.res.Str("Container length"); } }
        public string DurchmesserStr { get { return ZenbeRel.res.Str("Diameter"); } }
        public string Durchmesser_usStr { get { return ZenbeRel.res.Str("Diameter US"); } }

        public string ZuschlagmengeStr { get { return ZenbeRel.res.Str("Residual Agent"); } }
        public string ZulassungStr { get { return ZenbeRel.res.Str("Model"); } }
        public string LoeschmittelStr { get { return ZenbeRel.res.Str("Agent"); } }

        /// <summary>
        /// Holds the result of the last read(tableName, ...) call and is replaced by a new table on
        /// each call, so rows fetched earlier keep pointing into the old table.
        /// </summary>
        public DataTable dtFlask = new DataTable();
        public DataTable dt = new DataTable();
        public DataTable dtView = new DataTable();

        public string containerConnectionType { get; set; } = "S"; // F=flexible, S=solid

        public FlaskData() 
        {
            // Subscribing here keeps each instance referenced by the static events until eventsOff
            // runs, and each subscribed instance triggers its own reload when an event fires.
            eventsOn();
        }

        public void eventsOn()
        {
            // Unsubscribing first makes eventsOn idempotent: calling it twice still leaves one
            // handler per event for this instance, because removing a handler that is not attached
            // does nothing.
            eventsOff();
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            table.velriRix.changeMaxContainerFillEvent += VelriRix_changeMaxContainerFillEvent;
            PlantData.changeSelectedContainerEvent += PlantData_changeSelectedContainerEvent;
            RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;
            PlantData.containerQtyValidateFillEvent += Plant_containerQtyValidateFillEvent;
            ConfigData.configChangedEvent += ConfigData_configChangedEvent;
            Configuration.agentChangedEvent += Configuration_agentChangedEvent;
            velriRix.containersChangedEvent += VelriRix_containersChangedEvent;

        }

        public void eventsOff()
        {
            CleanAgentAssistant.helpers.fileManager.projectChangedEvent -= FileManager_projectChangedEvent;
            table.velriRix.changeMaxContainerFillEvent -= VelriRix_changeMaxContainerFillEvent;
            PlantData.changeSelectedContainerEvent -= PlantData_changeSelectedContainerEvent;
            RoomData.volumeChangedEvent -= RoomData_volumeChangedEvent;
            PlantData.containerQtyValidateFillEvent -= Plant_containerQtyValidateFillEvent;
            ConfigData.configChangedEvent -= ConfigData_configChangedEvent;
            Configuration.agentChangedEvent -= Configuration_agentChangedEvent;
            velriRix.containersChangedEvent -= VelriRix_containersChangedEvent;
        }


        private void VelriRix_containersChangedEvent(string action)
        {           
            // clear the current container data
            changeSelectedContainerEvent(0L, 0L);
        }

        /// <summary>
        /// The only handler that passes a concrete part number and quantity instead of zeros, so a
        /// room volume change reloads with the given container.
        /// </summary>
        private void RoomData_volumeChangedEvent(long containerPartNumber, long containerQty)
        {
            changeSelectedContainerEvent(containerPartNumber, containerQty);
        }

        private void PlantData_changeSelectedContainerEvent()
        {
            changeSelectedContainerEvent(0L, 0L);
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // A project close is ignored; every other action string resets the selection.
            if (action == "close")
                return;
            // clear the current container data
            changeSelectedContainerEvent(0L, 0L);
        }

        private void Configuration_agentChangedEvent(long agent)
        {
            // clear the current container data
            changeSelectedContainerEvent(0L, 0L);
        }

        private void ConfigData_configChangedEvent(string actionName, long id)
        {
            // clear the current container data
            changeSelectedContainerEvent(0L, 0L);
        }
        /// <summary>
        /// Goes through the quantity-validation handler, which calls readDv directly rather than
        /// through changeSelectedContainerEvent; both paths end in readDv(0, 0).
        /// </summary>
        private void VelriRix_changeMaxContainerFillEvent()
        {
            // clear the current container data
            Plant_containerQtyValidateFillEvent();
        }
        public delegate void flaskChangedDelegate();
        /// <summary>
        /// Static, so subscribers hear changes from any instance; it can be raised only through
        /// flaskChangedEventInvoke, since a C# event can be invoked only inside its declaring
        /// class.
        /// </summary>
        public static event flaskChangedDelegate? flaskChangedEvent;

        /// <summary>
        /// An ordinary method despite its name: it reloads table.flask, the shared instance, and
        /// not this one, so handlers on any instance refresh the same data; callers pass zeros to
        /// clear the current container data.
        /// </summary>
        public void changeSelectedContainerEvent(long containerPartNumber = 0, long containerQty = 0)
        {
            table.flask.readDv(containerPartNumber, containerQty);
        }

        public void flaskChangedEventInvoke()
        {                
            // The null-conditional call skips raising when nothing is subscribed.
            flaskChangedEvent?.Invoke();
        }
        private void Plant_containerQtyValidateFillEvent()
        {
            // clear the current container data
            table.flask.readDv(0, 0);
        }

        /// <summary>
        /// Points the accessors at any row, for example while iterating a table, without touching
        /// the database.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Does nothing in the base; includeAllPressures is not used here.
        /// </summary>
        public virtual void readDv(long containerPartNumber = 0, long containerQty = 0L, bool includeAllPressures = false)
        {

        }

        /// <summary>
        /// Empty in the base, so callers see no valid containers unless a subclass overrides this.
        /// </summary>
        public virtual Dictionary<string, long> getValidContainers()
        {
            return new Dictionary<string, long>();
        }


        /// <summary>
        /// For 0 it substitutes the first entry of validArgonContainers80L or
        /// validNitrogenContainers80L according to the current agent; any other agent is only
        /// logged and read(0) is attempted. It then loads through the virtual read and copies the
        /// part number and both volumes into table.plant, returning 0 even when read reports
        /// failure.
        /// </summary>
        public int readFlask(long artNrIn)
        {
            if (artNrIn == 0)
            {
                switch (table.systemConfig.currentAgentInfo.Agent)
                {
                    case Configuration.eAgent.Argon:
                        artNrIn = SystemConfiguration.Containers.validArgonContainers80L[0];
                        break;
                    case Configuration.eAgent.Nitrogen:
                        artNrIn = SystemConfiguration.Containers.validNitrogenContainers80L[0];
                        break;
                    default:
                        BelsaVia.log.warn(BelsaVia.log.eApp.oxeo, "oxeo readFlask artNnIn=0 and unknown table.systemConfig.currentAgentInfo.Agent=" + table.systemConfig.currentAgentInfo.Agent);
                        break;
                }
            }

            read(artNrIn);
            // The volumes come from table.flask and not from this instance, so they match the
            // loaded container only when this object is table.flask.
            table.plant.FlaschenArtikelnummer = artNrIn;
            table.plant.Flaschenvolumen_us = table.flask.Volumen_us;
            table.plant.Flaschenvolumen = table.flask.Volumen;

            return 0;
        }
        /// <summary>
        /// Base stub: loads nothing and reports success.
        /// </summary>
        public virtual int read(long flaskNumber)
        {
            return 0;
        }

        /// <summary>
        /// Reads the single row whose ArtNr equals flaskNumber from the named table, which is
        /// wrapped in double quotes with embedded quotes doubled, the SQLite identifier escape,
        /// while the part number goes in as a parameter. Returns 1 when no row matches and 0 on
        /// success; more than one row, or a row whose ArtNr differs, throws
        /// InvalidOperationException.
        /// </summary>
        public int read(string tableName, long flaskNumber)
        {
            // Hiermit wird eine Zeile aus der DesignManager-Datenbank gelesen. 

            using (SQLiteCommand c = new SQLiteCommand(@"select * from """ + tableName.Replace("\"", "\"\"") + @""" where ArtNr=:ArtNr", table.dbDesignManager))
            {
                c.Parameters.Add("ArtNr", DbType.Int32).Value = flaskNumber;
                SQLiteDataReader sqlDr = c.ExecuteReader();

                // A fresh table on each call, so rows from an earlier read are not mixed in.
                dtFlask = new DataTable();
                dtFlask.Load(sqlDr);
                if (dtFlask.Rows.Count == 0) // If no rows were found, the db is bad!!!!
                    return 1;

                // this row contains the information for one specific flask number. load it into the FlaskData object
                row = dtFlask.Rows[0];

                // row is already assigned at this point, so it keeps the first row even when this
                // check or the next one throws.
                if (dtFlask.Rows.Count != 1)
                    throw new InvalidOperationException("Error reading flaschen: too many rows");

                // Compares through the ArtNr accessor, which reads the row just loaded.
                if (flaskNumber != ArtNr)
                    throw new InvalidOperationException("Error reading flaschen: Container part number is invalid");

            }
            return 0;
        }

        /// <summary>
        /// The base fill limits are 0.0 for any volume; subclasses supply real values.
        /// </summary>
        public virtual double get_min_fill(double volume)
        {
            return 0.0;
        }

        public virtual double get_max_fill(double volume)
        {
            return 0.0;
        }

        // Validate the container quantity against the max 
        // and set the max if fewer are allowed
        // return value 0=success, 1=failure
        public virtual int checkForMaxContainers(long containerQty)
        {
            // Throws in the base, so every subclass used for quantity checks must override it.
            throw new Exception("checkForMaxContainers");
        }


        // Find what is the maximum quantity of the selected container for the current agent concentration
        // return -1 if not found
        public virtual int maxContainers()
        {
            return -1;

        }       
        /// <summary>
        /// Both out parameters are set to empty strings, which satisfies C#'s rule that out
        /// parameters be assigned before return.
        /// </summary>
        public virtual void getRegulator(long flaskArtNum, out string ventil, out string regler)
        {

            ventil = "";
            regler = "";
        }
    }
}
