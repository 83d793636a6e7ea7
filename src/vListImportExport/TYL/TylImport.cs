/*
 * Imports a TYL text export into a new project file. import copies the empty template next to the
 * source with a .vlist extension, initialises it and stamps metadata. createTylTables then loads
 * each Table: section into a tyl_-prefixed staging table and normalises some columns. Outside test
 * mode, a jobs section is required and the hanger, pipe and part mapping pages run, stopping on
 * cancel. The hanger, job, loose, threaded and welded processors then run in that order, followed
 * by tracking and validation. Test runs also dump tables to a .json file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Transactions;
using System.Windows.Forms;
using DalsaVia;
using BelsaVia;
using BelsaVia.Network;
using ZenbeRel;
using vList.helpers;
using vListData;
using vListWizard;
using static BelsaVia.log;
using static vListData.table;


namespace TYL
{
    internal class tyl
    {
        public static int import(string tylFileName, bool isTest)
        {
            fileManager.prjFileName = Path.ChangeExtension(tylFileName, ".vlist");

            try
            {
                // Any existing project file of that name is removed so the template copy can take
                // its place. A failure here, such as a locked file, is shown and ends the import.
                File.Delete(fileManager.prjFileName);
            }
            catch (Exception e)
            {
                MsgBox.Show(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return 1;
            }
            File.Copy(configNameSpace.config_vList.vikingStockListingData + "empty.vdb", fileManager.prjFileName);

            if (vList.helpers.fileManager.initProject() != 0)
            {
                return 1;
            }

            table.project.ProjectSource = "vList_TYL_import";
            // The creation time is UTC at minute precision in yyyy-MM-ddTHH:mmZ form.
            // RevitProjectPath gets a new random GUID.
            table.project.created_at_utc = DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");
            table.project.RevitProjectPath = Guid.NewGuid().ToString();
            // createTylTables fills this with the row count of each non-empty section, keyed by
            // the section name as written in the file.
            Dictionary<string, int> itemsFound = new Dictionary<string, int>();
            if (createTylTables(tylFileName, ref itemsFound) != 0)
                return 1;
            if (!isTest)
            {
                // Sections with no data rows never get a key, so a jobs header with no rows fails
                // the same way as a missing jobs section.
                if (!itemsFound.TryGetValue(Tyl.TableNames[Tyl.eTable.Jobs], out int jobsCount) || jobsCount == 0)
                {
                    fatal(eApp.vList, "TYL import no " + Tyl.TableNames[Tyl.eTable.Jobs] + " table?", true);
                    return 1;
                }

                // The mapping pages run before any processor, and the import returns 1 as soon as
                // the user cancels one.
                vWizard.goToPage(vWizard.eWizardPage.p12_MapImportHangers, true, "tyl");
                if (Page12_MapImportHangers.isCancelled) return 1;
                vWizard.goToPage(vWizard.eWizardPage.p10_MapImportPipe, true, "tyl");
                if (Page10_MapImportPipe.isCancelled) return 1;

                vWizard.goToPage(vWizard.eWizardPage.p11_MapImportParts, true, new Page11_MapImportParts.Args(true, "tyl"));
                if (Page11_MapImportParts.isCancelled) return 1;
            }

            try
            {
                // The finally block restores the cursor on every exit from this block, including
                // the early returns.
                res.waitCursor();

                // Each processor that returns above 0 ends the import with 1 at that point, and
                // the later processors don't run.
                Hanger hanger = new Hanger();
                if (hanger.processHanger() > 0)
                    return 1;

                Job job = new Job();
                if (job.processJob() > 0)
                    return 1;

                Loose loose = new Loose();
                if (loose.processLoose() > 0)
                    return 1;

                Thread thread = new Thread();
                if (thread.processThread() > 0)
                    return 1;

                Weld weld = new Weld();
                if (weld.processWeld() > 0)
                    return 1;
                // Four tracking events report the counts of hangers, thread lines, weld lines and
                // loose parts, tagged D on desktop and R otherwise.
                new Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "TYL-Import-H", vListData.table.hangers.count.ToString(), appInfo.rt.getProjectPath());
                new Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "TYL-Import-T", vListData.table.threadLines.count.ToString(), appInfo.rt.getProjectPath());
                new Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "TYL-Import-W", vListData.table.weldLines.count.ToString(), appInfo.rt.getProjectPath());
                new Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "TYL-Import-L", vListData.table.looseParts.count.ToString(), appInfo.rt.getProjectPath());

                Validate.validateWeldLines();
                Validate.validateThreadLines();
                Validate.validateHangerLines();
                Validate.validateISPDropLines();

                if (isTest)
                {

                    // The test output path is also assigned to fileManager.prjFileName. The file
                    // holds the serialized tables back to back rather than one JSON document.
                    string path2 = fileManager.prjFileName = Path.ChangeExtension(tylFileName, ".json");
                    string outtext = JsonConvert.SerializeObject(project.readRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(weldLines.readRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(weldOutlet.readPiecesRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(weldOutlet.readOutletsRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(threadLines.readRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(threadPieces.readPiecesRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(hangers.readRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(hangers.readPartsRaw(), Formatting.Indented)
                            + JsonConvert.SerializeObject(messages.readRaw(), Formatting.Indented);
                    File.WriteAllText(path2, outtext);
                }
            }
            catch (Exception e)
            {
                fatal(eApp.vList, "lanvozo import " + e.Message, true);
                return 1;
            }
            finally
            {
                res.normalCursor(false);
            }
            return 0;
        }

        private static int createTylTables(string tylFileName, ref Dictionary<string, int> itemsFound)
        {
            try
            {
                // The staging tables are dropped and recreated first, so rows from an earlier
                // import never mix in. A failure returns 2.
                if (buildtables() != 0)
                    return 2;

                // The expected layout is a line starting Table: with the section name, a line of
                // pipe-separated field names, and then one pipe-separated line per row until the
                // next line starting Table or the end of the file.
                string[] lines = File.ReadLines(tylFileName, Encoding.Default).ToArray();
                int idx = 0;
                string line = lines[idx++];
                while (idx < lines.Count())
                {
                    if (line.StartsWith("Table"))
                    {
                        string tableName = line.Substring("Table:".Length).Trim();
                        // Unknown sections are logged and skipped. This loop then reads their rows
                        // one at a time and ignores them, because they don't start with Table.
                        if (!Tyl.TableNames.Values.Contains(tableName))
                        {
                            warn(eApp.vList, "createTylTables unknown table:" + tableName);
                        }
                        else
                            idx = create(tableName, lines, idx, ref itemsFound);
                    }
                    if (idx >= lines.Count())
                        break;
                    // create returns the index one before the line where it stopped, so this read
                    // moves onto the next section header.
                    line = lines[idx++];
                }
            }
            catch (Exception e)
            {
                fatal(eApp.vList, "createTylTables:" + e.Message, true);
                return 2;
            }

            // Empty fitting descriptions become NULL so the threaded pass treats them as no
            // fitting and its map_parts joins match nothing.
            SqlUtils.executeNonQuery("update tyl_piping set FitDescr1= null where FitDescr1=='';update tyl_piping set FitDescr2= null where FitDescr2=='';");

            if (!SqlUtils.isEmpty("tyl_pipefabpipecodesize"))
            {
                // pipe_length is the length for the matching code and size, rounded to 2 places.
                // The threaded pass uses it in its Sch pipe-type lookup.
                SqlUtils.executeNonQuery("update tyl_piping set pipe_length= ROUND(p.Length,2) from tyl_pipefabpipecodesize p where p.PipeCode=tyl_piping.PipeCode and p.Size=tyl_piping.Size;");
            }


            // Rows whose ThreadedNo has no threaded-piping entry go to tyl_piping_weld. That table
            // is recreated from this query rather than from the buildtables definition.
            SqlUtils.executeNonQuery("drop table if exists tyl_piping_weld;"
                + "create table tyl_piping_weld as select * FROM tyl_piping p where p.ThreadedNo not in (select ThreadedNo from tyl_threadedpiping group by ThreadedNo );");
            // For example, LineNo L5 with rows of Qty 1, 2 and 4 gives L5-2 and L5-4 for the last
            // two, while the Qty 1 rows keep L5. Lines that already contain a dash, or whose rows
            // all share one Qty, are left alone.
            SqlUtils.executeNonQuery(@"
                UPDATE tyl_piping_weld
                SET LineNo = LineNo || '-' || Qty
                WHERE Qty > 1
                  AND LineNo IS NOT NULL AND LineNo <> ''
                  AND LineNo NOT LIKE '%-%'
                  AND LineNo IN (
                      SELECT LineNo
                      FROM tyl_piping_weld
                      GROUP BY LineNo
                      HAVING COUNT(DISTINCT Qty) > 1
                  );");

            // Blank fitting descriptions become the connection code plus -Unknown, such as
            // T-Unknown. The second update then sets any Connection H row to Drill Hole plus the
            // size, such as Drill Hole 2, overriding the first.
            SqlUtils.executeNonQuery("update tyl_outlets set FitDescr=Connection||'-Unknown' where FitDescr='';"
                + "update tyl_outlets set FitDescr='Drill Hole '||Size where Connection='H';");
            return 0;
        }

        private static int buildtables()
        {
            // Most columns are declared without a type and default to an empty string. Qty is
            // integer and the size and length columns are double, defaulting to 0.
            string ddl =
@"BEGIN TRANSACTION;
DROP TABLE IF EXISTS 'tyl_jobs';
CREATE TABLE 'tyl_jobs' ( 'JobNo' DEFAULT '', 'JobName' DEFAULT '', 'Address1' DEFAULT '', 'Address2' DEFAULT '', 'City' DEFAULT '', 'State' DEFAULT '', 'Zip' DEFAULT '', 'Country' DEFAULT '', 'Salesman' ); 
DROP TABLE IF EXISTS 'tyl_lists'; 
CREATE TABLE 'tyl_lists' 
( 'ListNumber' DEFAULT '', 'Listname' DEFAULT '', 'UseCutLength' DEFAULT '', 'JobNo' DEFAULT '', 'FabPlantCode' DEFAULT '', 'Contract' DEFAULT '', 'ShopOrder' DEFAULT '', 'CustomerPO' DEFAULT '', 'Lister' DEFAULT '', 'ListerPhone' DEFAULT '', 'ListedDate' DEFAULT '', 'ReqDate' DEFAULT '', 'Designer' DEFAULT '', 'ListDescr' DEFAULT '', 'ShipAddress1' DEFAULT '', 'ShipAddress2' DEFAULT '', 'ShipCity' DEFAULT '', 'ShipState' DEFAULT '', 'ShipZip' DEFAULT '', 'ShipCountry' DEFAULT '', 'ShipVia' DEFAULT '', 'Notify' DEFAULT '', 'Phone' DEFAULT '', 
'Fax' DEFAULT '', 'NoofSketches' DEFAULT '', 'SketchMailDate' DEFAULT '', 'Instructions' DEFAULT '', 'Freight' DEFAULT '', 'Status' DEFAULT '', 'LastChgDate' DEFAULT '', 'LastChgBy' DEFAULT '', 'MaxNippleLength' DEFAULT '', 'NippleLengthDelta' DEFAULT '', 'OptimizeWelded' DEFAULT '', 'OptimizeThreaded' DEFAULT '', 'NippleTTOnly' DEFAULT '', 'UnitFitInch' DEFAULT '', 'UnitName' DEFAULT '', 'UnitMult' DEFAULT '', 'TakeoutSet' DEFAULT '', 
'Color' DEFAULT '', 'OutletDelta' DEFAULT '', 'LongPipeLength' DEFAULT '', 'MTax' DEFAULT '', 'LTax' DEFAULT '', 'MaxShortPipeLength' DEFAULT '', 'LinePerRack' DEFAULT '', 'NippleInDB' DEFAULT '', 'MaterialMarkUp' DEFAULT '', 'ThreadedRunDim' DEFAULT '', 'GEM_PriceStructure' DEFAULT '', 'GEM_LocationNo' DEFAULT '', 'GEM_OrderType' DEFAULT '', 'GEM_QuoteNo' DEFAULT '', 'GEM_ContactName' DEFAULT '', 'GEM_CustomerID' DEFAULT '', 'GEM_CustomerTaxable' DEFAULT '', 'ContractorName' DEFAULT '', 'ContractorAddress' DEFAULT '', 'ContractorCity' DEFAULT '', 'ContractorState' DEFAULT '', 'ContractorZip' DEFAULT '', 'ContractorFax' DEFAULT '', 'ContractorPhone' ); 
DROP TABLE IF EXISTS 'tyl_loose';
CREATE TABLE 'tyl_loose' ( 'ItemNo' DEFAULT '', 'CategoryID' DEFAULT '', 'PartNo' DEFAULT '', 'Qty' integer DEFAULT 0, 'Color' DEFAULT '', 'LineNo' DEFAULT '', 'HangerType' DEFAULT '', 'HangerLength' DEFAULT '', 'HangerTakeout' DEFAULT '', 'HangerPipeSize' DEFAULT '', 'Descr' DEFAULT '', 'CSCPartNo' DEFAULT '', 'Length' ); 
DROP TABLE IF EXISTS 'tyl_outlets';
CREATE TABLE 'tyl_outlets' ( 'ItemNo' DEFAULT '', 'OutletNo' DEFAULT '', 'RunDim' DEFAULT '', 'Orient' DEFAULT '', 'Connection' DEFAULT '', 'FitPartNo' DEFAULT '', 'FitMO' DEFAULT '', 'CutDim' DEFAULT '', 'Size' DEFAULT '', 'PrevRunDim' DEFAULT '', 'CrossSize' DEFAULT '', 'FitDescr' DEFAULT '', 'CSCPartNo' ); 
DROP TABLE IF EXISTS 'tyl_pipefabpipecodesize';
CREATE TABLE 'tyl_pipefabpipecodesize' ( 'PipeCode' DEFAULT '', 'Size' DEFAULT '', 'Length' double DEFAULT 0, 'PartNo' DEFAULT '', 'FabNippleCode' ); 
DROP TABLE IF EXISTS 'tyl_piping';
CREATE TABLE 'tyl_piping' ( 'ItemNo' DEFAULT '', 'Color' DEFAULT '', 'LineNo' DEFAULT '', 'Qty' integer DEFAULT 0, 'Size' double DEFAULT 0, 'Length' double DEFAULT 0, 'EndPrep1' DEFAULT '', 'EndPrep2' DEFAULT '', 'PipeCode' DEFAULT '', 'PartNo' DEFAULT '', 'ThreadedNo' INTEGER DEFAULT '', 'FitPartNo1' DEFAULT '', 'FitMO1' DEFAULT '', 'FitPartNo2' DEFAULT '', 'FitMO2' DEFAULT '', 'CategoryID' DEFAULT '', 'Optimize' DEFAULT '', 'Takeout1' DEFAULT '', 'Takeout2' DEFAULT '', 
'FitPartNo3' DEFAULT '', 'FitMO3' DEFAULT '', 'FitDescr1' DEFAULT '', 'FitDescr2' DEFAULT '', 'FitDescr3' DEFAULT '', 'Note' DEFAULT '', 'FitOrient1' DEFAULT '', 'CSCPartNo' DEFAULT '', 'CSCPartNo1' DEFAULT '', 'CSCPartNo2' DEFAULT '', 'CSCPartNo3' ,'pipe_length' DOUBLE DEFAULT 0.0); 
DROP TABLE IF EXISTS 'tyl_piping_weld';
CREATE TABLE 'tyl_piping_weld' 
(
'ItemNo' ,'Color' ,'LineNo' ,'Qty' INT,'Size' REAL,'Length' REAL,'EndPrep1' ,'EndPrep2' ,'PipeCode' ,'PartNo' ,'ThreadedNo' INT,'FitPartNo1' ,'FitMO1' ,'FitPartNo2' ,'FitMO2' ,'CategoryID' ,'Optimize' ,'Takeout1' ,'Takeout2' ,'FitPartNo3' ,'FitMO3' ,'FitDescr1' ,'FitDescr2' ,'FitDescr3' ,'Note' ,'FitOrient1' ,'CSCPartNo' ,'CSCPartNo1' ,'CSCPartNo2' ,'CSCPartNo3' ,'pipe_length' REAL); 
DROP TABLE IF EXISTS 'tyl_threadedpiping';
CREATE TABLE 'tyl_threadedpiping' ( 'ThreadedNo' INTEGER DEFAULT '', 'CategoryID' DEFAULT '', 'Color' DEFAULT '', 'LineNo' DEFAULT '', 'Qty' integer DEFAULT 0, 'PipeCode' DEFAULT '', 'Optimize' ); 
COMMIT;";
            SqlUtils.executeNonQuery(ddl);
            return 0;
        }

        private static int create(string tableName, string[] lines, int idx, ref Dictionary<string, int> itemsFound)
        {
            // Field names lose their double quotes and have single quotes doubled. The table name
            // becomes tyl_ plus the lower-cased section name, so Piping gives tyl_piping.
            string[] fieldNames = lines[idx++].Replace("\"", "").Split('|');
            string table = "tyl_" + tableName;
            table = table.ToLower();
            char[] trimChars = new char[] { '"' };
            string flds = "('" + string.Join("','", fieldNames.Select(name => name.Replace("'", "''"))) + "')";
            int count = 0;

            // is there any content?
            idx = idx++;
            // idx is the first line after the field-name header here. End of file, or a Table:
            // line right away, means the section has no rows and no count is recorded.
            if (idx >= lines.Count())
            {
                return idx;
            }
            string line = lines[idx];
            if (line.Contains("Table:"))
            {
                // Returning the header's index makes the caller reread that header line and then
                // reach the next section.
                return idx = idx - 1;
            }

            string ddl = "begin transaction;";
            do
            {
                string[] fields = line.Split('|');
                string[] values = new string[fields.Length];
                int valuesIdx = 0;
                foreach (string value in fields)
                {
                    // Single quotes are doubled for SQL, doubled double quotes collapse to one,
                    // and the outer quotes are trimmed, so "2"" PIPE" becomes 2" PIPE.
                    values[valuesIdx++] = value.Replace("'", "''").Replace("\"\"", "\"").TrimStart(trimChars).TrimEnd(trimChars);
                }
                string vals = "('" + string.Join("','", values) + "')";
                // All rows of a section build up in one string and run as a single transaction.
                ddl += "insert into " + table + " " + flds + " values " + vals + ";";
                count++;
                //  end of file
                idx++;
                if (idx >= lines.Count())
                {
                    break;
                }
                line = lines[idx];
            } while (!line.StartsWith("Table"));
            ddl += "commit;";
            SqlUtils.executeNonQuery(ddl);
            itemsFound[tableName] = count;
            // Returning one before the stopping line pairs with the caller's read-then-increment.
            // At end of file this is the last line, which the caller rereads before its loop ends.
            return idx = idx - 1;
        }
    }
}
