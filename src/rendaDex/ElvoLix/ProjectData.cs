/*
 * Reads the project header from the projekt table and exposes each column as a property. Each
 * property has a localised caption property (str...), and two helpers turn the guideline and
 * approval codes into short labels. read() must run first: it sets the private row to the first
 * result row, or to null when there are none.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    /// <summary>
    /// Project header from the first row of the projekt table. With no row, text getters return ""
    /// and numeric ones return 0, except System, which returns the value last set. A database
    /// null in an existing row makes the cast throw.
    /// </summary>
    public class ProjectData
    {
        private const string TableName = "projekt";
        private DataRow _row;
        /// <summary>
        /// Backing value for System and agent. The setters write it, and so does every read of
        /// System while a row exists.
        /// </summary>
        private long _system;
        public DataTable dt;

        /// <summary>
        /// Read-only view of the current row; only read() changes it.
        /// </summary>
        public DataRow row
        {
            get
            {
                return _row;
            }
        }

        /// <summary>
        /// Each text getter unboxes its column with a string cast, so a numeric column throws as
        /// well as a database null.
        /// </summary>
        public string Kunde
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Kunde"];
                }
                else
                {
                    return "";
                }
            }
        }

        public string Projektname
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Projektname"];
                }
                else
                {
                    return "";
                }
            }
        }

        public string Datum
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Datum"];
                }
                else
                {
                    return "";
                }
            }
        }

        public string Gebaeude
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Gebaeude"];
                }
                else
                {
                    return "";
                }
            }
        }

        public string Benutzer
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Benutzer"];
                }
                else
                {
                    return "";
                }
            }
        }

        public string Projektnr
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Projektnr"];
                }
                else
                {
                    return "";
                }
            }
        }

        public string Loeschbereich
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Loeschbereich"];
                }
                else
                {
                    return "";
                }
            }
        }

        public string Info_prj
        {
            get
            {
                if (_row != null)
                {
                    return (string)_row["Info_prj"];
                }
                else
                {
                    return "";
                }
            }
        }

        public long Richtlinie
        {
            get
            {
                if (_row != null)
                {
                    // The (long) cast unboxes, so the column must hold an Int64; an Int32 value
                    // throws.
                    return (long)_row["Richtlinie"];
                }
                else
                {
                    return 0;
                }
            }
        }

        public int Approval
        {
            get
            {
                if (_row != null)
                {
                    // The (int) cast unboxes, so the column must hold an Int32.
                    return (int)_row["Approval"];
                }
                else
                {
                    return 0;
                }
            }
        }

        public long System
        {
            get
            {
                if (_row != null)
                {
                    // Reading System while a row exists copies the row value into _system, so a
                    // value set earlier is lost on the next read. For example, after setting 5
                    // with a row holding 3, the getter returns 3 and _system becomes 3. A set
                    // value survives only while there is no row.
                    return _system = (long)_row["System"];
                }
                else
                {
                    return _system;
                }
            }
            set
            {
                _system = value;
            }
        }

        /// <summary>
        /// Alias of System. Its getter goes through System, so reading agent also refreshes _system
        /// from the row.
        /// </summary>
        public long agent
        {
            get
            {
                return System;
            }
            set
            {
                _system = value;
            }
        }

        /// <summary>
        /// Localised captions matching the data properties above. They do not read the row, so they
        /// work before read().
        /// </summary>
        public string strKunde
        {
            get
            {
                return res.Str("Customer");
            }
        }

        public string strProjektname
        {
            get
            {
                return res.Str("Project Name");
            }
        }

        public string strDatum
        {
            get
            {
                return res.Str("Date");
            }
        }

        public string strGebaeude
        {
            get
            {
                return res.Str("Address");
            }
        }

        public string strBenutzer
        {
            get
            {
                return res.Str("User");
            }
        }

        public string strProjektnr
        {
            get
            {
                return res.Str("Project Number");
            }
        }

        public string strLoeschbereich
        {
            get
            {
                return res.Str("Protected Area");
            }
        }

        public string strInfo_prj
        {
            get
            {
                return res.Str("Notes");
            }
        }

        public string strAgent
        {
            get
            {
                return res.Str("Agent");
            }
        }

        public string strRichtlinie
        {
            get
            {
                return res.Str("Guideline");
            }
        }

        public string strApproval
        {
            get
            {
                return res.Str("Approval");
            }
        }

        public string valRichtlinie
        {
            get
            {
                // Built on each call. Codes 10, 20, 30 and 40 have labels. Any other code,
                // including 0 from a missing row, falls back to the first value the dictionary
                // enumerates rather than to an empty string.
                var d = new Dictionary<int, string>
        {
          { 10, "NFPA" },
          { 20, "VdS" },
          { 30, "FM" },
          { 40, "ISO" }
        };
                int rich = (int)Richtlinie;
                return (d.ContainsKey(rich)) ? d[rich] : d.Values.FirstOrDefault() ?? "";
            }
        }

        public string valApproval
        {
            get
            {
                var d = new Dictionary<int, string>
        {
          { 501, "UL" },
          { 502, "FM" },
          { 503, "VdS" },
          { 0, "CE" },
        };

                // Code 0 has its own entry, so a project without a row, whose Approval reads 0,
                // still gets a non-empty label. Unknown codes such as 999 give "".
                return (d.ContainsKey(Approval)) ? d[Approval] : "";
            }
        }

        /// <summary>
        /// On error, the previous _row and dt are kept and the failure is logged as fatal.
        /// </summary>
        public void read()
        {
            try
            {
                string sql = $@"SELECT * FROM projekt";

                dt = SqlUtils.read(sql);
                // An empty table sets _row to null, so the getters switch to their no-row
                // defaults.
                _row = (dt != null && dt.Rows.Count > 0) ? dt.Rows[0] : null;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.ElvoLix, "ProjectData.read error:" + e.Message, true);
            }
        }
    }
}
