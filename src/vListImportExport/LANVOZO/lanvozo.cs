using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using ZenbeRel;
using vList.helpers;
using vListData;
using vListWizard;
using static BelsaVia.log;
using static vListData.table;

namespace LANVOZO
{
    /// <summary>
    /// The .lanvozo exchange file: an Access database, read and written through the ACE OLE DB
    /// provider. Import reads its tables into the lanvozo_* staging tables of a new project named
    /// after it, maps them and builds the project's lines; export writes an open project's lines
    /// into a new exchange file. Both return 0 on success, 1 on a cancelled mapping or a failed
    /// step, and 2 when the exchange file can't be opened, read or written.
    /// </summary>
    internal static class lanvozo
    {
        /// <summary>
        /// The exchange pipe types offered on the export's pipe mapping page: each type with the
        /// pipe it maps to.
        /// </summary>
        public static Dictionary<string, string> pipeTypes = new Dictionary<string, string>();

        /// <summary>
        /// The tables of an exchange file, as the exports write them.
        /// </summary>
        private static readonly Dictionary<string, string> tables = new Dictionary<string, string>
        {
            { "JobHeader", "[Project Number],[Project Name],[Project Date],[Area],[ListedBy],[CustomerId],[CustomerName],[ContractNumber],[PONumber],[ShipTo1],[ShipTo2],[ShipTo3],[ShipTo4],[SpecLoc1],[SpecLoc2],[ColorCode],[Packaging1],[Packaging2],[WhseCode],[BranchCode],[Office1],[Office2],[PageNote1],[PageNote2],[DiaInchWelds],[OutletCount],[CTMCount],[NumberXProc],[KeyField],[Extra2],[Project Main Units],[Project Units]" },
            { "MainHeader", "SectionId,NumDup,Coupling,CouplingEnd,Diameter,PipeType,EndPrep,ColorCode,Fitting,FittingPos,Class,Extra1,Extra2" },
            { "MainData", "SectionId,RefNum,BreakMark,Length,Fitting,FitSizes,FitPos,Diameter,ColorCode,PipeType,EndPrep,Coupling,CouplingEnd,NumDups,Extra1" },
            { "LineHeader", "SectionId,NumDups,Fitting,MakeOn,PipeType,EndPrep,ColorCode,DimType,Class,Extra1,Extra2" },
            { "LineData", "SectionId,RefNum,BreakMark,Quantity,Diameter,Length,Fitting,FitSizes,MakeOn,DimType,ColorCode,PipeType,EndPrep,NumDups,Extra1" },
            { "HangerHeader", "SectionId,NumDups,DimType,Code,ColorCode" },
            { "HangerData", "SectionId,RefNum,Quan,Code,[Size],Dim,DimType,NumDups,[Note],ColorCode,Extra1" },
            { "MiscHeader", "SectionId,NumDups" },
            { "MiscData", "SectionId,RefNum,Quan,NumDups,Nomenclature,AltPn,PN" },
        };

        private static string connectionString(string file)
        {
            return $"Provider=Microsoft.ACE.OLEDB.12.0;Data Source={file};Jet OLEDB:Database Password={"<db-password>"};";
        }

        public static void progressHandler(string text)
        {
            info(eApp.LANVOZO, text);
        }

        /// <summary>
        /// The exchange file is read before the project beside it is replaced, so a file that
        /// can't be read leaves an earlier import in place. textOut skips the mapping pages and
        /// writes the project's tables as JSON beside the file.
        /// </summary>
        public static int import(string lanvozoFile, bool textOut)
        {
            mainData main = new mainData();
            lineData line = new lineData();
            hangerData hanger = new hangerData();
            try
            {
                using (OleDbConnection conn = new OleDbConnection(connectionString(lanvozoFile)))
                {
                    conn.Open();
                    fileManager.prjFileName = Path.ChangeExtension(lanvozoFile, ".vlist");
                    File.Delete(fileManager.prjFileName);
                    File.Copy(configNameSpace.config_vList.vikingStockListingData + "empty.vdb", fileManager.prjFileName);
                    if (fileManager.initProject() != 0)
                        return 1;
                    project.created_at_utc = DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");
                    project.RevitProjectPath = Guid.NewGuid().ToString();
                    new jobHeader().import(conn);
                    main.import(conn);
                    line.import(conn);
                    hanger.import(conn);
                    new MiscData().import(conn);
                }
            }
            catch (Exception e)
            {
                fatal(eApp.LANVOZO, "lanvozo import " + lanvozoFile + ": " + e.Message, true);
                return 2;
            }

            if (!textOut)
            {
                // The conversion joins against the hanger, pipe type and part maps.
                vWizard.goToPage(vWizard.eWizardPage.p12_MapImportHangers, true, "lanvozo");
                if (Page12_MapImportHangers.isCancelled) return 1;
                vWizard.goToPage(vWizard.eWizardPage.p10_MapImportPipe, true, "lanvozo");
                if (Page10_MapImportPipe.isCancelled) return 1;
                vWizard.goToPage(vWizard.eWizardPage.p11_MapImportParts, true, new Page11_MapImportParts.Args(true, "lanvozo"));
                if (Page11_MapImportParts.isCancelled) return 1;
            }

            try
            {
                res.waitCursor();
                main.process();
                line.process();
                hanger.process();
                Validate.validateWeldLines();
                Validate.validateThreadLines();
                Validate.validateHangerLines();
                Validate.validateISPDropLines();
                if (textOut)
                {
                    object[] raw = { project.readRaw(), weldLines.readRaw(), weldOutlet.readPiecesRaw(), weldOutlet.readOutletsRaw(), threadLines.readRaw(), threadPieces.readPiecesRaw(), hangers.readRaw(), hangers.readPartsRaw(), messages.readRaw() };
                    File.WriteAllText(Path.ChangeExtension(lanvozoFile, ".json"), string.Concat(raw.Select(t => JsonConvert.SerializeObject(t, Formatting.Indented))));
                }
            }
            catch (Exception e)
            {
                fatal(eApp.LANVOZO, "lanvozo import " + e.Message, true);
                return 1;
            }
            finally
            {
                res.normalCursor(false);
            }
            return 0;
        }

        /// <summary>
        /// Writes the open project into a new exchange file at dest, or beside the project when no
        /// destination is given. textOut skips the mapping pages and writes the exchange tables as
        /// CSV beside the file.
        /// </summary>
        public static int export(string vlist, string dest, bool textOut)
        {
            if (string.IsNullOrEmpty(dest))
                dest = Path.ChangeExtension(vlist, ".lanvozo");

            if (!textOut)
            {
                pipeTypes = SqlUtils.read("select m.pipe_type, min(IIF(c.name is null,'',c.name)) as name from map_pipeType m left join components c on c.gid=m.component_gid where m.import_type='lanvozo' and m.pipe_type!='' group by m.pipe_type order by m.pipe_type;")
                    .AsEnumerable().ToDictionary(r => (string)r[0], r => (string)r[1]);
                vWizard.goToPage(vWizard.eWizardPage.p12_MapImportHangers, true, "export");
                if (Page12_MapImportHangers.isCancelled) return 1;
                vWizard.goToPage(vWizard.eWizardPage.p15_MapExportPipe, true);
                if (Page15_MapExportPipe.isCancelled) return 1;
                vWizard.goToPage(vWizard.eWizardPage.p11_MapImportParts, true, new Page11_MapImportParts.Args(false, "lanvozo"));
                if (Page11_MapImportParts.isCancelled) return 1;
            }

            int err = 0;
            try
            {
                File.Delete(dest);
                // The provider can't make a database file; the ADO catalog (ADOX) makes it.
                dynamic catalog = Activator.CreateInstance(Type.GetTypeFromProgID("ADOX.Catalog", true));
                catalog.Create(connectionString(dest) + "Jet OLEDB:Engine Type=5;");
                catalog.ActiveConnection.Close();
                using (OleDbConnection conn = new OleDbConnection(connectionString(dest)))
                {
                    conn.Open();
                    using (OleDbCommand cmd = new OleDbCommand("", conn))
                    {
                        foreach (KeyValuePair<string, string> t in tables)
                        {
                            cmd.CommandText = "CREATE TABLE " + t.Key + " (" + string.Join(",", t.Value.Split(',').Select(c => c + " TEXT(255)")) + ")";
                            cmd.ExecuteNonQuery();
                        }
                    }
                    new jobHeader().export(conn);
                    err |= new mainData().export(conn);
                    err |= new lineData().export(conn);
                    err |= new hangerData().export(conn);
                    new MiscData().export(conn);
                }
            }
            catch (Exception e)
            {
                fatal(eApp.LANVOZO, "lanvozo export " + dest + ": " + e.Message, true);
                return 2;
            }
            if (textOut)
                vList.Testing.tests.DumpAllTablesToCsv(dest);
            return err;
        }
    }
}
