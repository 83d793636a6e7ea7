/*
 * Loads a project's calculation error list from the SQLite project database into a DataTable. Each
 * row is annotated with a context label, an id text and a severity level. In a multi-zone project,
 * read first rebuilds the ErrorList table from the per-zone tables ErrorList_<zone>. The typed
 * properties read and write columns of whichever DataRow was last set through setRow or the read
 * loop, so they are only valid after one of those. read2 groups the rows into issues for a wizard
 * view, and getErrorCount summarises counts per zone.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;

namespace xDesignManagerData
{
	public class ErrorList
	{
		/// <summary>
		/// Bit flags combined in ErrContext; for example 5 means both CRaumteile and CRohrnetz.
		/// </summary>
		public enum Context
		{
			CNull = 0,
			CRaumteile = 1,
			CMengenauslegung = 2,
			CRohrnetz = 4,
			CHydraulik = 8,
			CDuesen = 0x10,
			CMisc = 0x20,
			CAll = 0xFF
		}

		private DataRow row;

		public DataTable dt;

		public DataTable dtWizard;

		public long Idx
		{
			get
			{
				return (long)row["Idx"];
			}
			set
			{
				row["Idx"] = value;
			}
		}

		public long ErrContext
		{
			get
			{
				return (long)row["ErrContext"];
			}
			set
			{
				row["ErrContext"] = value;
			}
		}

		public string ErrContextString
		{
			get
			{
				return (string)row["ErrContextString"];
			}
			set
			{
				row["ErrContextString"] = value;
			}
		}

		public long ErrId
		{
			get
			{
				return (long)row["ErrId"];
			}
			set
			{
				row["ErrId"] = value;
			}
		}

		public string ErrIdText
		{
			get
			{
				return (string)row["ErrIdText"];
			}
			set
			{
				row["ErrIdText"] = value;
			}
		}

		public string ErrText
		{
			get
			{
				return (string)row["ErrText"];
			}
			set
			{
				row["ErrText"] = value;
			}
		}

		public string ErrLevel
		{
			get
			{
				return (string)row["ErrLevel"];
			}
			set
			{
				row["ErrLevel"] = value;
			}
		}

		public void setRow(DataRow r)
		{
			row = r;
		}

		public void read(bool bShowMessage = true)
		{
			try
			{
				if (table.selneRix.isMultiZone)
				{
					using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
					{
						try
						{
							// The delete and every insert are joined into one command text and run
							// by a single ExecuteNonQuery.
							command.CommandText = "delete from ErrorList;";
							if (table.selneRix.CurrentZoneId == -1)
							{
								foreach (long key in table.selneRix.dAllZones.Keys)
								{
									if (key > 0)
									{
										// Each zone's Idx is multiplied by zone id times 100, so
										// row Idx 2 of zone 3 becomes 600.
										command.CommandText = command.CommandText + "insert into ErrorList select Idx*" + (key * 100).ToString() + ",ErrContext,ErrId,ErrText,ErrTyp from ErrorList_" + key.ToString() + ";";
									}
								}
							}
							else
							{
								command.CommandText = command.CommandText + "insert into ErrorList select * from ErrorList_" + table.selneRix.CurrentZoneId.ToString() + ";";
							}
							command.ExecuteNonQuery();
						}
						catch (System.Exception ex)
						{
							if (!ex.Message.Contains("no such table"))
							{
								log.warn(log.eApp.xDesignManager, "ErrorList read " + ex.Message);
							}
							// If the rebuild fails, for example because a zone table does not
							// exist, a single placeholder row is stored in its place. Its context
							// is 32 (CMisc, shown as "Project ") and its id is 10000, which
							// classifies as "Fatal".
							command.CommandText = "INSERT INTO 'ErrorList' ('Idx','ErrContext','ErrId','ErrText','ErrTyp') VALUES (0,32,10000,'Calculations have not been run',2);";
							command.ExecuteNonQuery();
						}
					}
				}
				using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
				{
					// Adds three empty text columns that the loop below fills in per row.
					command.CommandText = "select *,'' as 'ErrContextString','' as 'ErrIdText', '' as 'ErrLevel' from ErrorList ";
					SQLiteDataReader reader = command.ExecuteReader();
					dt = new DataTable();
					dt.Load(reader);
					foreach (DataRow row in dt.Rows)
					{
						// Points the typed properties at the current row, so the assignments below
						// write into dt.
						this.row = row;
						if ((table.errorList.ErrContext & (long)Context.CRaumteile) != 0)
						{
							ErrContextString += res.Str("Room ");
						}
						if ((table.errorList.ErrContext & (long)Context.CMengenauslegung) != 0)
						{
							ErrContextString += res.Str("Room ");
						}
						if ((table.errorList.ErrContext & (long)Context.CRohrnetz) != 0)
						{
							ErrContextString += res.Str("Pipe ");
						}
						if ((table.errorList.ErrContext & (long)Context.CHydraulik) != 0)
						{
							ErrContextString += res.Str("Nozzle ");
						}
						if ((table.errorList.ErrContext & (long)Context.CDuesen) != 0)
						{
							ErrContextString += res.Str("Nozzle ");
						}
						if ((table.errorList.ErrContext & (long)Context.CMisc) != 0)
						{
							ErrContextString += res.Str("Project ");
						}
						ErrIdText = ErrId.ToString();
						ErrLevel = "";
						// Ids above 10000 are warnings and ids from 1 to 10000 are fatal. Ids of 0
						// or below get an empty level and an empty id text, and they are not
						// logged.
						if (ErrId > 10000)
						{
							ErrLevel = "Warning";
						}
						else if (ErrId > 0)
						{
							ErrLevel = "Fatal";
						}
						if (ErrId < 1)
						{
							ErrIdText = "";
						}
						else
						{
							log.warn(log.eApp.xDesignManager, "ErrorList:" + ErrId.ToString(" ##### ") + ErrContextString + ErrText);
						}
					}
				}
			}
			catch (System.Exception ex)
			{
				log.fatal(log.eApp.xDesignManager, "errorlist read() error:" + ex.ToString(), true);
			}
		}

		public DataTable read2()
		{
			// Forces the all-zones rebuild for this read and then restores the caller's zone. read
			// catches its own exceptions, so the restore always runs.
			long currentZoneId = table.selneRix.CurrentZoneId;
			table.selneRix.CurrentZoneId = -1L;
			read();
			table.selneRix.CurrentZoneId = currentZoneId;
			dtWizard = new DataTable();
			if (dt == null)
			{
				return dtWizard;
			}
			dtWizard.Columns.Add("Issue Id", typeof(long));
			dtWizard.Columns.Add("Issue", typeof(string));
			DataRow issueRow = null;
			long lastContext = -1L;
			foreach (DataRow row in dt.Rows)
			{
				setRow(row);
				// A new issue starts when the context changes and the id is nonzero. Other rows
				// append their text to the current issue, and rows that come before the first
				// issue are dropped.
				if (ErrContext != lastContext && ErrId != 0)
				{
					issueRow = dtWizard.NewRow();
					string idTag = "(" + ErrId.ToString() + ")";
					issueRow["Issue Id"] = ErrId;
					int position = ErrText.IndexOf(idTag);
					string issueText = ErrText;
					// Strips the "(id)" tag, also at the very start of the text.
					if (position >= 0)
					{
						issueText = ErrText.Remove(position, idTag.Length);
					}
					issueRow["Issue"] = issueText;
					dtWizard.Rows.Add(issueRow);
					lastContext = ErrContext;
				}
				else if (issueRow != null)
				{
					issueRow["Issue"] = issueRow["Issue"]?.ToString() + ErrText + " ";
				}
			}
			return dtWizard;
		}

		public Dictionary<long, string> getErrorCount(bool includeNoErrors = true)
		{
			Dictionary<long, string> dictionary = new Dictionary<long, string>();
			try
			{
				using SQLiteCommand command = new SQLiteCommand(table.dbProject);
				if (table.selneRix.isMultiZone)
				{
					foreach (DataRow row in table.selneRix.dtZone.Rows)
					{
						long zoneId = (long)row["id"];
						try
						{
							command.CommandText = "select count() from ErrorList_" + zoneId.ToString();
							long errorCount = (long)command.ExecuteScalar();
							// Zones with zero errors are listed only when includeNoErrors is true;
							// zones with errors are always listed.
							if ((includeNoErrors && errorCount == 0L) || errorCount > 0)
							{
								dictionary[zoneId] = string.Format(res.Str("Zone {0} has {1}"), zoneId, errorCount);
							}
						}
						catch (System.Exception ex)
						{
							log.info(log.eApp.xDesignManager, "errorList getErrorCount " + ex.Message);
							// A zone whose table cannot be counted is reported as not calculated
							// instead of failing the whole summary.
							dictionary[zoneId] = res.Str("Not calculated (no error information)");
						}
					}
					return dictionary;
				}
				command.CommandText = "select count() from ErrorList";
				long totalCount = (long)command.ExecuteScalar();
				if ((includeNoErrors && totalCount == 0L) || totalCount > 0)
				{
					// Format argument {0} is an unused 0, so only the count, placed at {1},
					// appears in the text.
					dictionary[0L] = string.Format(res.Str("There are {1} errors"), 0L, totalCount);
				}
				return dictionary;
			}
			catch (System.Exception ex)
			{
				log.warn(log.eApp.xDesignManager, "errorlist read() error:" + ex.ToString());
				// On any failure, the exception text is returned under key 0 in place of a count
				// message.
				dictionary[0L] = ex.ToString();
				return dictionary;
			}
		}
	}
}
