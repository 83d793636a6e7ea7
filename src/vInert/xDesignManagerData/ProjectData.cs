/*
 * Wraps the single row of the projekt table as typed properties plus localized label strings.
 * read() loads the table and binds row to its first row, then checks approval and guideline. An
 * approval that cannot be resolved is reset, with a log entry and a message box. A guideline that
 * cannot be resolved aborts with InvalidOperationException. Setters save through write(), which
 * updates row and calls Update.saveNow with no follow-up actions.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using SystemConfiguration;
using ZenbeRel;
using BelsaVia;
using CleanAgentAssistant.helpers;
using MessageBox = BelsaVia.MsgBox;
using System.Windows;
using System.Windows.Forms;
using ConvertMetricImperialCAA;

namespace xDesignManagerData
{
	public class ProjectData
	{
		public string TableName = "projekt";

		public DataRow row { get;  set; }

		/// <summary>
		/// Changes only row; unlike the other setters it does not call write(), so nothing is
		/// saved.
		/// </summary>
		public long Id
		{
			get { return (long)row["Id"]; }
			set
			{
				row["Id"] = value;
			}
		}

		public string Kunde
		{
			get
			{
				return (string)row["Kunde"];
			}
			set
			{
				write("Kunde", value);
			}
		}



		public string Projektname
		{
			get { return (string)row["Projektname"]; }
			set
			{
				write("Projektname", value);
			}
		}

		public string Datum
		{
			get { return (string)row["Datum"]; }
			set
			{
				write("Datum", value);
			}
		}

		public string Gebaeude
		{
			get { return (string)row["Gebaeude"]; }
			set
			{
				write("Gebaeude", value);
			}
		}

		public string Benutzer
		{
			get { return (string)row["Benutzer"]; }
			set
			{
				write("Benutzer", value);
			}
		}

		public string Projektnr
		{
			get { return (string)row["Projektnr"]; }
			set
			{
				write("Projektnr", value);
			}
		}

		public string Loeschbereich
		{
			get { return (string)row["Loeschbereich"]; }
			set
			{
				write("Loeschbereich", value);
			}
		}

		/// <summary>
		/// Any failure to read the column as long, such as DBNull or another stored type, is
		/// rethrown as an "Invalid database file." exception. global::System is needed because this
		/// property named System hides the namespace inside the class.
		/// </summary>
		public long System
		{
			get
			{
				try
				{
					return (long)row["System"];
				}
				catch
				{
					throw new global::System.Exception("Invalid database file.");
				}
			}
			set
			{
				write("System", value);

			}
		}

		public string Info_prj
		{
			get
			{
				return (string)row["Info_prj"];
			}
			set
			{
				write("Info_prj", value);
			}
		}

		public string Info_intern
		{
			get
			{
				return (string)row["Info_intern"];
			}
			set
			{
				write("Info_intern", value);
			}
		}

		public long Richtlinie
		{
			get { return (long)row["Richtlinie"]; }
			set
			{
				write("Richtlinie", value);
			}
		}
		public long MassSystem
		{
			get
			{
				return (long)row["MassSystem"];
			}
			set
			{
				write("MassSystem", value);
			}
		}

		public string Kernel_version
		{
			get { return (string)row["Kernel_version"]; }
		}

		public string Gui_version
		{
			get { return (string)row["Gui_version"]; }
		}

		public int Approval
		{
			get { return (int)row["Approval"]; }
			set
			{
				write("Approval", value);
			}
		}

		public int Hazard
		{
			get { return (int)row["Hazard"]; }
			set
			{
				write("Hazard", value);
			}
		}

		public int HazardScope
		{
			get { return (int)row["HazardScope"]; }
			set
			{
				write("HazardScope", value);
			}
		}

		public int HazardSpecialOption
		{
			get { return (int)row["HazardSpecialOption"]; }
			set
			{
				write("HazardSpecialOption", value);
			}
		}

		public int HazardApplication
		{
			get { return (int)row["HazardApplication"]; }
			set
			{
				write("HazardApplication", value);
			}
		}
		public string strKunde { get => res.Str("Customer"); }
		public string strProjektname { get => res.Str("Project Name"); }
		public string strDatum { get => res.Str("Date"); }
		public string strGebaeude { get => res.Str("Address"); }
		public string strBenutzer { get => res.Str("User"); }
		public string strProjektnr { get => res.Str("Project Number"); }
		public string strLoeschbereich { get => res.Str("Protected Area"); }
		public string strSystem { get => res.Str("Area"); }
		public string strInfo_prj { get => res.Str("Notes"); }
		public string strInfo_intern { get => res.Str("Project Information Internal"); }
		public string strRichtlinie { get => res.Str("Guideline"); }
		/// <summary>
		/// Falls back to the first guideline value when Richtlinie is not a key, so the result is
		/// null only if the stored entry is null. An empty dGuideline makes First() throw, which
		/// read() turns into the unsupported-guideline error.
		/// </summary>
		public string valRichtlinie { get => table.systemConfig.dGuideline.ContainsKey((int)Richtlinie) ? table.systemConfig.dGuideline[(int)Richtlinie] : table.systemConfig.dGuideline.Values.First(); }//always return one
		public string strMassSystem { get => res.Str("System of units"); }
		public string strApproval { get => res.Str("Approval"); }
		/// <summary>
		/// Picks the entry whose Key equals Approval; read() handles a no-match result through
		/// either its null check or its catch.
		/// </summary>
		public string valApproval { get => table.systemConfig.dApproval().FirstOrDefault(x => x.Key == Approval).Value; }
		public string strHazard { get => res.Str("Hazard"); }
		public string strHazardScope { get => res.Str("System Type"); }
		public string strHazardSpecialOption { get => res.Str("Hazard Option"); }
		public string strHazardApplication { get => res.Str("Hazard Applicaton"); }
		public string strAgent { get => res.Str("Agent"); }
		/// <summary>
		/// Int view of System; the setter widens back to long and saves through System's setter.
		/// </summary>
		public int agent { get => (int)System; set => System = value; }
		public string strSystemOfUnits { get => res.Str("System of units"); }
		public string systemOfUnits { get => convertMetricImperialCAA.isImperial ? "US Imperial" : "Metric"; }

		public Boolean isDirty{get; internal set;}

		public void read()
		{


			using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
			{
				cmd.CommandText = "select * from projekt";
				SQLiteDataReader reader = cmd.ExecuteReader();

				DataTable dtProject = new DataTable();
				dtProject.Load(reader);
				// Rows[0] throws on an empty table before any check below runs.
				row = dtProject.Rows[0];
			}

			try
			{
				if (valApproval == null)
				{
					// Chooses 502 when table.config.isAmericas and 503 otherwise, sets it through
					// table.project's Approval setter, then logs it and tells the user.
					table.project.Approval = (table.config.isAmericas) ? 502 : 503 ;
					log.warn(log.eApp.Configuration, "Project Approval has been set to " + table.project.Approval );
					MessageBox.Show("Project Approval has been set to " + table.project.Approval + ". Please check the approval code and check your configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
			}
			catch
			{
				table.project.Approval = (table.config.isAmericas) ? 502 : 503;
				log.warn(log.eApp.Configuration, "Project aproval has been set to " + table.project.Approval);
				MessageBox.Show("Project aproval has been set to " + table.project.Approval + ". Please check the approval code and check your configuration", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}

			// A null guideline and any exception while resolving it end in the same
			// InvalidOperationException, which propagates to the caller.
			try
			{
				if (valRichtlinie == null)//Only NFPA supported
				{
					throw new InvalidOperationException(res.Str("The project you are trying to open has a guideline value that is not supported. Only 'NFPA' is supported"));
				}
			}
			catch
			{
				throw new InvalidOperationException(res.Str("The project you are trying to open has a guideline value that is not supported. Only 'NFPA' is supported"));
			}
		}

		/// <summary>
		/// Skips unchanged values, then updates row before saving through Update.saveNow. Unlike
		/// PlantData.write, it neither checks for an open file nor triggers follow-up work.
		/// </summary>
		public void write(string index,object newVal)
		{
			if (row[index].Equals(newVal))
				return;
			row[index] = newVal;
			Update.saveNow(TableName, index, newVal);
		}
	}
}
