/*
 * Wraps the single row of the Anlagendaten table in the open project database as typed properties.
 * read() loads the table into dtAnlagendaten and binds row to its first row, so it must run before
 * any row-backed property is used. Most setters go through write(), which updates row and saves
 * the column through Update.saveNow. For some columns write() then marks the design calculation
 * out of date, notifies the room, flask, nozzle, pipe or selneRix objects, or raises the container
 * events. A few methods run SQL updates straight against table.dbProject, which changes the
 * database but not row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using ZenbeRel;
using Calculations;
using SystemConfiguration;
using ConvertMetricImperialCAA;
using FenmeRia;
using CleanAgentAssistant.helpers;

namespace xDesignManagerData
{
	public class PlantData
	{
		const string TableName = "Anlagendaten";
		/// <summary>
		/// The first row of dtAnlagendaten after read(). Row-backed getters and write() need read()
		/// to have run first.
		/// </summary>
		public DataRow row;

		public double Ausbringzeit
		{
			get { return (double)row["Ausbringzeit"]; }
			set
			{
				write("Ausbringzeit", value);
			}
		}

		/// <summary>
		/// Converts the stored value with CtoF and cuts it to a whole number through fixTemp. The
		/// setter converts back with FtoC and adds 0.45 before truncating, so a converted 21.6 is
		/// stored as 22 and 21.5 as 21.
		/// </summary>
		public double Umgebungstemperatur
		{
			get { return fixTemp(convertMetricImperialCAA.CtoF((double)row["Umgebungstemperatur"], true)); }
			set
			{
				write("Umgebungstemperatur", (long)(convertMetricImperialCAA.FtoC(value) + 0.45));
			}
		}

		public double UmgebungstemperaturNoConvert
		{
			get { return (double)row["Umgebungstemperatur"];  }
			set
			{
				write("Umgebungstemperatur", value);
			}
		}

		/// <summary>
		/// 70 when imperial and 21 otherwise; normalTempNoConvert always gives the unconverted 21.
		/// </summary>
		public double normalTemp{get { return convertMetricImperialCAA.isImperial ? 70 : 21; }}
		public double normalTempNoConvert { get { return 21; } }

		/// <summary>
		/// Truncates, but in imperial mode maps exactly 69 to 70, the imperial normalTemp. The test
		/// runs on the unrounded value, so 69.8 becomes 69.
		/// </summary>
		private long fixTemp(double t)
		{
			if (convertMetricImperialCAA.isImperial && t == 69)
				return 70;
			return (long)t;
		}

		/// <summary>
		/// Kept only in memory, not in row or the database. An unchanged value is ignored;
		/// otherwise the setter stores it, calls Pressure.SetPressure, marks the calculation out of
		/// date and raises changeSelectedContainerEvent.
		/// </summary>
		double pressure;
		public double Pressure
		{
			get { return pressure; }
			set
			{
				if (pressure != value)
				{
					pressure = value;
					SystemConfiguration.Pressure.SetPressure();
					designManager.calcState = eCalcStatus.outofDate;
					changeSelectedContainerEvent?.Invoke();
				}
			}
		}


		public double Flaschendruck
		{
			get { return (double)row["Flaschendruck"]; }
			set
			{
				write("Flaschendruck", value);
			}
		}

		public double Flaschendruck_us
		{
			get { return (double)row["Flaschendruck_us"]; }
			set
			{
				write("Flaschendruck_us", value);
			}
		}

		public double Flaschenvolumen
		{
			get { return (double)row["Flaschenvolumen"]; }
			set
			{
				if ((double)row["Flaschenvolumen"] != value)
					write("Flaschenvolumen", value);
			}
		}

		public double Flaschenvolumen_us
		{
			get { return (double)row["Flaschenvolumen_us"]; }
			set
			{
				write("Flaschenvolumen_us", value);
			}
		}

		public string Behaelterventil
		{
			get { return (string)row["Behaelterventil"]; }
		}

		public int UpdateTempTables
		{
			get { return (int)row["UpdateTempTables"]; }
			set
			{
				row["UpdateTempTables"] = value;
			}
		}

		public long FlaschenArtikelnummer
		{
			get { return (long)row["FlaschenArtikelnummer"]; }
			set 
			{
				write("FlaschenArtikelnummer", value); 
			}
		}

		public long FlaschenAnzahl
		{
			// A DBNull column reads as 0 instead of failing the cast, so the == 1 checks in the
			// fixSingleContainer methods see 0 when no count is stored.
			get
			{
				if (row["FlaschenAnzahl"].GetType() != typeof(DBNull))
					return (long)row["FlaschenAnzahl"];
				return 0;
			}

			set
			{
				write("FlaschenAnzahl", value);
			}
		}

		public long Dueseneingabe_proz
		{
			get { return (long)row["Dueseneingabe_proz"]; }
			set
			{
				write("Dueseneingabe_proz", value);
			}
		}

		public string Ausrichtung
		{
			get { return (string)row["Ausrichtung"]; }
			set { write("Ausrichtung", value); }
		}

		/// <summary>
		/// True only for the exact text "horizontal"; the setter goes through setHorizontal, which
		/// stores "horizontal" or "vertikal".
		/// </summary>
		public Boolean bAusrichtung
		{
			get { return (Ausrichtung == "horizontal"); }
			set { setHorizontal(value); }
		}

		public double SchwundEntnahmezuschlag
		{
			get { return (double)row["SchwundEntnahmezuschlag"]; }
			set
			{
				write("SchwundEntnahmezuschlag", value);
			}
		}

		public double HoeheNN
		{
			get { return convertMetricImperialCAA.MtoF((double)row["HoeheNN"], true, false); }
			set
			{
				write("HoeheNN", convertMetricImperialCAA.FtoM(value, false));
			}
		}

		public double HoeheNNNoConvert
		{
			get { return (double)row["HoeheNN"]; }
			set
			{
				write("HoeheNN", value);
			}
		}

		public double Fuellmenge
		{
			get { return (double)row["Fuellmenge"]; }
			set
			{
				write("Fuellmenge", value);
			}
		}

		public double Fuellgrad
		{
			get { return (double)row["Fuellgrad"]; }
			set
			{
				write("Fuellgrad", value);
			}
		}

		public string Rohrqualitaet
		{
			get { return (string)row["Rohrqualitaet"]; }
			set
			{
				write("Rohrqualitaet", value);
			}
		}

		public string Rohrqualitaet_hd
		{
			get { return (string)row["Rohrqualitaet_hd"]; }
			set
			{
				write("Rohrqualitaet_hd", value);
			}
		}


		public string Duesenkatalog
		{
			get { return (string)row["Duesenkatalog"]; }
			set
			{
				write("Duesenkatalog", value);
			}
		}

		public double FaktorMengenauslegung
		{
			get { return (double)row["FaktorMengenauslegung"]; }
			set
			{
				write("FaktorMengenauslegung", value);
			}
		}

		public long DruckstufeHD
		{
			get { return (long)row["DruckstufeHD"]; }
			set
			{
				write("DruckstufeHD", value);
			}
		}

		public long DruckstufeD
		{
			get { return (long)row["DruckstufeD"]; }
			set
			{
				write("DruckstufeD", value);
			}
		}

		public long Sys_temp_min
		{
			get { return (long)row["Sys_temp_min"]; }
			set
			{
				write("Sys_temp_min", value);
			}
		}

		public long Sys_temp_max
		{
			get { return (long)row["Sys_temp_max"]; }
			set
			{
				write("Sys_temp_max", value);
			}
		}

		public long ConstantFlow
		{
			get { return (long)row["ConstantFlow"]; }
			set
			{
				write("ConstantFlow", value);
			}
		}

		public string Regler
		{
			get { return (string)row["Regler"]; }
			set
			{
				write("Regler", value);
			}
		}

		public string ScheduleD
		{
			get { return (string)row["ScheduleD"]; }
			set
			{
				write("ScheduleD", value);
				}
		}

		public string ScheduleHD
		{
			get { return (string)row["ScheduleHD"]; }
			set
			{
				write("ScheduleHD", value);
			}
		}

		public int SystemType
		{
			get { return (int)row["SystemType"]; }
			set
			{
				write("SystemType", value);
			}
		}

		public int ApplicationType
		{
			get { return (int)row["ApplicationType"]; }
			set
			{
				write("ApplicationType", value);
			}
		}



		//other
		public string UmgebungstemperaturStr { get{ return res.Str("Room Temperature"); } }
		public string RohrqualitaetStr { get { return "Pipe Type Down Stream"; } }
		public string Rohrqualitaet_hdStr { get { return res.Str("Pipe Type Up Stream");  }}
		public string AusbringzeitStr { get{ return res.Str("Discharge Time"); }}
		public string DuesenkatalogStr { get{ return res.Str("Nozzle Type"); }}
		public string ScheduleHDStr { get{ return res.Str("Pipe Schedule"); }}
		public string FlaschenArtikelnummerStr { get{ return res.Str("Container"); }}
		public string FlaschenAnzahlStr { get { return "Requested Containers"; } }
		public string HoeheNNStr { get { return res.Str("Altitude"); } }
		public string AusrichtungStr { get { return res.Str("Connection piece/horizontal orientation of hose"); } }
		public string Dueseneingabe_prozStr { get { return res.Str("Nozzle input"); } }


		public DataTable dtAnlagendaten = new DataTable();

		public Dictionary<string,int> pipeStandardItems = new Dictionary<string, int>() { { "ASTM", 0 } };
		public Dictionary<string, int> pressureUpItems = new Dictionary<string, int>() { { "Schedule 40", 0 }, { "Schedule 80", 1 } };
		public Dictionary<string, int> dNozzleType = new Dictionary<string, int>() { { "NCD/M_NPT/ANSI", 0 } };


		public Boolean isDirty{get; internal set;}

		public PlantData()
		{
		}

		public void read()
		{
			using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
			{
				cmd.CommandText = "select * from " + TableName;
				SQLiteDataReader reader = cmd.ExecuteReader();
				dtAnlagendaten.Clear();
				dtAnlagendaten.Load(reader);
			}
			
			row = dtAnlagendaten.Rows[0];
		}

		/// <summary>
		/// Marks the calculation out of date, then sets Ausrichtung through write(), which saves it
		/// and raises horizontalConnectionChangedEvent when the text changes. The update then
		/// writes the same text to every row of the table, even when write() returned early.
		/// </summary>
		internal void setHorizontal(bool bHorizontal)
		{
			designManager.calcState = eCalcStatus.outofDate;
			Ausrichtung = bHorizontal ? "horizontal" : "vertikal";
			using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
			{
				cmd.CommandText = "update " + TableName + " set Ausrichtung = :Ausrichtung";
				cmd.Parameters.Add("Ausrichtung", DbType.String).Value = Ausrichtung;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// changeSelectedContainerEvent and containerQtyValidateFillEvent are static, so all
		/// instances share their handlers; horizontalConnectionChangedEvent belongs to one
		/// instance.
		/// </summary>
		public delegate void changeSelectedContainerDelegate();
		public static event changeSelectedContainerDelegate changeSelectedContainerEvent;

		public delegate void containerQtyValidateFillDelegate();
		public static event containerQtyValidateFillDelegate containerQtyValidateFillEvent;

		public delegate void horizontalConnectionChangedDelegate();
		public event horizontalConnectionChangedDelegate horizontalConnectionChangedEvent;
		/// <summary>
		/// Does nothing while no file is open or when the column already equals newVal. Otherwise
		/// row is updated before the save and before the follow-up work below, so handlers already
		/// read the new value.
		/// </summary>
		public void write(string index, object newVal)
		{
			if (fileManager.isNotOpened)
				return;
			if (row[index].Equals(newVal))
				return;
			object oldVal = row[index];
			row[index] = newVal;
			Update.saveNow(TableName, index, newVal);
			switch (index)
			{
				case "HoeheNN":
					table.room.reTotal();
					table.flask.changeSelectedContainerEvent(0, 0);
					table.nozzle.RoomDataChanged();
					designManager.calcState = eCalcStatus.outofDate;
					break;
				// A value of 0 skips all follow-up. Replacing a nonzero container marks the
				// calculation out of date, but a first choice made from 0 does not. In both cases
				// the default pressure is reset, the regulator columns are written and selneRix
				// recalculates.
				case "FlaschenArtikelnummer":
					if ((long)newVal == 0)
						break;
					if ((long)oldVal != 0)
						designManager.calcState = eCalcStatus.outofDate;
					SystemConfiguration.Pressure.SetDefaultPressure(false);
					setRegulator((long)newVal);
					table.selneRix.reCalc(true);
					changeSelectedContainerEvent?.Invoke();
					break;
				case "FlaschenAnzahl":
					// oldVal is tested for DBNull first, which keeps the long cast from throwing.
					// For example, DBNull to 3 passes 3 to selneRix, zeroes the manifold length
					// and raises containerQtyValidateFillEvent, while 3 to 0 is only saved.
					if (((long)newVal != 0) && (oldVal is DBNull || (long)oldVal != (long)newVal))
					{
						designManager.calcState = eCalcStatus.outofDate;
						table.selneRix.setRequestedContainers((long)newVal);
						table.pipe.setManifoldLengthToZero();
						containerQtyValidateFillEvent?.Invoke();
					}
					break;
				case "Ausbringzeit":
				case "ScheduleHD":
					designManager.calcState = eCalcStatus.outofDate;
					break;
				case "FaktorMengenauslegung":
					{
						table.room.reTotal();
						table.flask.changeSelectedContainerEvent(0, 0);
						table.nozzle.RoomDataChanged();

						designManager.calcState = eCalcStatus.outofDate;
						designManager.calcState = eCalcStatus.outofDate;
						break;
					}
				case "Ausrichtung":
					if (horizontalConnectionChangedEvent != null)
						horizontalConnectionChangedEvent();
					break;

			}
		}

		public void containerQtyValidateFill()
		{
			containerQtyValidateFillEvent?.Invoke();
		}

		/// <summary>
		/// Gets the container's regulator article number and name from table.flask and turns any
		/// name containing "mueller", in any letter case, into "Mueller". It then writes both to
		/// every row of the database table but not to row. A null article number is stored as an
		/// empty string.
		/// </summary>
		private void setRegulator(long newVal)
		{
			string regulatorArticleNumber , regulator ;
			table.flask.getRegulator(newVal, out regulatorArticleNumber, out regulator);
			if (regulator.ToLower().Contains("mueller"))
				regulator = "Mueller";
			using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
			{
				cmd.CommandText = "update " + TableName + " set Behaelterventil = :Behaelterventil ,Regler = :Regler ;";
				cmd.Parameters.Add("Behaelterventil", DbType.String).Value = regulatorArticleNumber ?? string.Empty;
				cmd.Parameters.Add("Regler", DbType.String).Value = regulator;
				cmd.ExecuteNonQuery();
			}
		}


		/// <summary>
		/// Takes no new value: it saves the Dueseneingabe_proz that row already holds, as a 32-bit
		/// integer, and marks the calculation out of date.
		/// </summary>
		public void updateInputAgentMethod()
		{
			designManager.calcState = eCalcStatus.outofDate;
			using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
			{
				cmd.CommandText =
					"update " + TableName + " set Dueseneingabe_proz = :Dueseneingabe_proz";
				cmd.Parameters.Add("Dueseneingabe_proz", DbType.Int32).Value = Dueseneingabe_proz;
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Each setter goes through write() and Update.saveNow, and the transaction on
		/// table.dbProject is committed once after all six. It returns at once when no project
		/// database is open.
		/// </summary>
		internal void updatePipe(int druckstufeD, int druckstufeHD, string rohrqualitaet, string rohrqualitaet_hd, string scheduleD, string scheduleHD)
		{
			if (table.dbProject == null)
				return;
			using (SQLiteTransaction tr = table.dbProject.BeginTransaction())
			{
				DruckstufeD = druckstufeD;
				DruckstufeHD = druckstufeHD;
				Rohrqualitaet = rohrqualitaet;
				Rohrqualitaet_hd = rohrqualitaet_hd;
				ScheduleD = scheduleD;
				ScheduleHD = scheduleHD;
				tr.Commit();
			}
		}

		/// <summary>
		/// Copies Bar, Standard and Key of the dPipeQualityUp entry into DruckstufeHD,
		/// Rohrqualitaet_hd and ScheduleHD within one transaction.
		/// </summary>
		internal void updatePipeUp(string pipeTypeUp)
		{
			if (table.dbProject == null)
				return;
			PipeConfiguration.pipeInfo pi = PipeConfiguration.dPipeQualityUp[pipeTypeUp];

			using (SQLiteTransaction tr = table.dbProject.BeginTransaction())
			{
				DruckstufeHD = pi.Bar;
				Rohrqualitaet_hd = pi.Standard;
				ScheduleHD = pi.Key;
				tr.Commit();
			}
		}

		/// <summary>
		/// Looks up the entry the same way as updatePipeUp and applies it to DruckstufeD,
		/// Rohrqualitaet and ScheduleD.
		/// </summary>
		internal void updatePipeDn(string pipeTypeDn)
		{
			if (table.dbProject == null)
				return;
			PipeConfiguration.pipeInfo pi = PipeConfiguration.dPipeQualityUp[pipeTypeDn];

			using (SQLiteTransaction tr = table.dbProject.BeginTransaction())
			{
				DruckstufeD = pi.Bar;
				Rohrqualitaet = pi.Standard;
				ScheduleD = pi.Key;
				tr.Commit();
			}
		}

		/// <summary>
		/// Runs only for exactly one container with isOXEOPR set. One command sends two statements:
		/// ISO values for the Anlagendaten HD columns and for the Rohrnetz rows of the three listed
		/// SystemPart values. row is not changed.
		/// </summary>
		internal void fixSingleContainerPreCalc()
		{
			if ((FlaschenAnzahl == 1) && table.systemConfig.isOXEOPR)
			{
				using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
				{
					cmd.CommandText = "update Anlagendaten set scheduleHD='ISO300', Rohrqualitaet_hd='ISO';";
					cmd.CommandText += "update Rohrnetz set Quality='ISO', nomPressure='300' where SystemPart='905' or SystemPart='906' or SystemPart='901';";

					cmd.ExecuteNonQuery();
				}
			}
		}

		/// <summary>
		/// Has the same condition as fixSingleContainerPreCalc. It sets ASTM values on both
		/// Anlagendaten column pairs, on the three listed Rohrnetz parts and on all other Rohrnetz
		/// rows, and deletes one ErrorList entry, all in one command.
		/// </summary>
		internal void fixSingleContainerPostCalc()
		{
			if ((FlaschenAnzahl == 1) && table.systemConfig.isOXEOPR)
			{
				using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
				{
					cmd.CommandText = "update Anlagendaten set scheduleHD='ASTM160', Rohrqualitaet_hd='ASTM',";
					cmd.CommandText += "scheduleD='ASTM40', Rohrqualitaet='ASTM';";
					cmd.CommandText += "update Rohrnetz set Quality='ASTM160', nomPressure='300' where SystemPart='905' or SystemPart='906' or SystemPart='901';";
					cmd.CommandText += "update Rohrnetz set Quality='ASTM', nomPressure='60' where Not ( SystemPart='905' or SystemPart='906' or SystemPart='901');";
					cmd.CommandText += "delete from ErrorList where ErrId='10071';";

					cmd.ExecuteNonQuery();
				}
			}
		}
	}
}
