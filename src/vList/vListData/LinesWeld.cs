/*
 * Builds the welded-pipe variant of line storage. It points the line, piece and outlet table names
 * at the weld tables and turns one traced pipe piece into a batch of SQL insert statements for its
 * outlets. createOutletsFromTrace does not run anything itself. It walks the traced outlets in
 * list order, numbers each row, and joins every insert into one string for the caller to execute.
 * When make-on flanges are configured it first adds a flange row. It always ends with a closing
 * row, whose gid is handed back through lastGid. getDefaults copies the weld settings from config,
 * and hasOutlets checks the outlet table for real fittings on a line.
 */
namespace vListData
{
    using RevitTraceInterface;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SQLite;
    using System.Linq;
    using System.Windows.Forms;
    using BelsaVia;
    using vListUtils;

    /// <summary>
    /// Overrides the three table-name properties, so members that use TableName, TableNamePieces
    /// and TableNameOutlet read and write the weld tables.
    /// </summary>
    public class LinesWeld : Lines
    {
        public override string TableName { get; set; } = "WeldLines";
        public override string TableNamePieces { get; set; } = "WeldPieces";


        public override string TableNameOutlet { get; set; } = "WeldOutlets";



        /// <summary>
        /// Returns a semicolon-separated batch of inserts for the piece identified by gidPiece and
        /// pieceId; pipeDiameter is in feet. Worked example: with WeldMakeOnFlange "Y" and two
        /// traced outlets, the flange gets outlet_id 1, the outlets 2 and 3, and the closing row 4.
        /// Without the flange, the outlets get 1 and 2 and the closing row 3.
        /// </summary>
        public override string createOutletsFromTrace(InterfacePipeLine pieces, double pipeDiameter, string gidPiece, long pieceId, string lineName, out string lastGid)
        {
            //outlet_id=6                       =outlet count=+1 or 0.
            //fitting_pos=0.0                    
            //element_id=912743                 revit element_id of outlet
            //pipe_element_id=660353            
            //diameter_id=13
            //d1=13
            //d2=0
            //component_gid=EAAB1CF2-F217-43D4-9212-3EC49BC8DECC
            //component_part_gid=1B57BBC8-7678-44DE-9BB7-DFEF348EF697
            //center_length=4.876192
            //run_length=0               cum length of total pipe piece (along axis of pipe)

            string sqlOut = "";
            // Incremented before each insert, so numbering starts at 1 and follows the order of
            // the rows in the batch.
            int outletCount = 0;
            // Keeps the run length of the last outlet processed, which the closing row uses.
            // Example: pipe length 20 and last outlet at run 14.5 give the closing row a center
            // length of 5.5. With no outlets it stays 0, so the closing row spans the full length.
            double lastRunLength = 0;
            string gidPart;
            // Default fitting for the closing row; it is replaced by the flange below when a
            // make-on flange was added.
            string componentGid = table.components.getNoFittingGID();
            string gidPartReducer;
            string gidSocketReducing = "";
            string intSocketReducingPartGid = "";
            // The outlets' diameter columns hold size ids; the pipe's diameter is in feet.
            long pipeDiameterId = table.sizes.getSizeIdFromRevitDiameter(pipeDiameter * 12);

            //start socket  and end rate will follow this outlet create code, 
            //we use a reducing socket for make on. so we have the correct label for this pipe, may be different for other manufactuers
            if (table.config.WeldMakeOnFlange == "Y")
            {
                gidSocketReducing = table.config.WeldMakeOnFlangeType;
                // The flange part is looked up with the pipe diameter at both ends, since it sits
                // on the run itself.
                intSocketReducingPartGid = table.components.getPart(table.config.WeldMakeOnFlangeType, new List<double> { pipeDiameter, pipeDiameter });
                outletCount++;
                //insert start socket outlet reduced
                sqlOut = sqlOut +
                    "insert into " + this.TableNameOutlet + "  (gid,weld_piece_gid,piece_id,outlet_id,diameter_id,d1,component_gid,component_part_gid,fitting_pos,  " +
                    $"center_length,run_length,make_on)" +
                    $" values ('{Guid.NewGuid().ToString()}','{gidPiece}','{pieceId.ToString()}','{outletCount.ToString()}','{pipeDiameterId}','{pipeDiameterId}','{gidSocketReducing}','{intSocketReducingPartGid}','-1','{"0"}','{"0"}','Y'); ";

            }

            foreach (InterfaceOutlets outlet in pieces.outlets)
            {
                string noteOutLet = "";

                string outLetGid = Guid.NewGuid().ToString();
                // Outlet diameters arrive in feet and are converted to inches (times 12) before
                // the size lookup.
                long diameterId = table.sizes.getSizeIdFromRevitDiameter(outlet.Diameter * 12, 0);
                // Part lookup key: the run diameter first, then the branch diameter.
                List<double> diameterOutLet = new List<double> { pipeDiameter, outlet.Diameter };

                outletCount++;
                // Starts from the configured weld outlet fitting. Outlet types the switch does not
                // list keep this value.
                gidPartReducer = table.config.WeldOutlet;
                switch (outlet.OutletType)
                {
                    case RevitTraceInterface.eOutletTypes.NO_OUTLET:
                    case eOutletTypes.NOT_SET:
                        gidPartReducer = table.config.WeldOutlet;
                        break;
                    case eOutletTypes.MECHTEE:
                        gidPartReducer = "5bb72f4c-9b42-40b6-ac2d-f7944e25c95c";
                        break;
                    case eOutletTypes.ISP:
                        gidPartReducer = "dcc58f2d-d5e6-44fd-a910-bc5e6a177378";
                        break;
                    case eOutletTypes.GOL:
                        // GOL and POL each choose between two component gids depending on whether
                        // the vList UseImp setting is "on".
                        gidPartReducer = configNameSpace.config_vList.UseImp == "on" ? "a2be667b-31d4-4bf5-8c43-04044003801f" : "303c6f13-9bd0-4aae-b91b-f3a757c243ad";
                        break;
                    case eOutletTypes.POL:
                        gidPartReducer = configNameSpace.config_vList.UseImp == "on" ? "dae39fb1-7287-47e1-99b5-ab68823d8e78" : "9ea76a6e-79dc-4d17-a96f-fa5d786b460b";
                        break;
                }
                gidPart = table.components.getPart(gidPartReducer, diameterOutLet);
                // A size with no matching part is not skipped. The row is still inserted with an
                // empty part gid, and a note names the fitting and size, so the problem stays
                // visible in the grid.
                if ((gidPart == null) || (gidPart == ""))
                {
                    noteOutLet = $"{table.components.getFittingName(gidPartReducer)} {table.sizes.getSizeString(diameterOutLet)} is not a valid fiitting/size";
                }

                // d1 carries the run size id and d2 the branch size id. make_on 'N' marks a
                // regular outlet, which is the kind hasOutlets counts.
                sqlOut = sqlOut +
                    $"insert into {TableNameOutlet} " +
                    $" (gid,weld_piece_gid,piece_id,outlet_id,diameter_id,d1,d2,component_gid,fitting_pos,  center_length,run_length,element_id,pipe_element_id,component_part_gid,notes,make_on)" +
                    $" values ( '{outLetGid}','{gidPiece}','{pieceId.ToString()}','{outletCount.ToString()}','{pipeDiameterId}','{pipeDiameterId}','{diameterId.ToString()}','{gidPartReducer}','{outlet.FittingPos}','{outlet.CenterLength.ToString()}','{outlet.RunLength.ToString()}','{outlet.ElementId.ToString()}','{outlet.PipeElementId.ToString()}','{gidPart}' ,'{noteOutLet}','N'); ";

                // A GOL outlet also gets a grooved coupling loose part at the outlet size,
                // appended to the same batch.
                if (outlet.OutletType == eOutletTypes.GOL)
                {
                    sqlOut = sqlOut + table.looseParts.insertFromRevitSql(gidPiece, lineName, "Grooved Coupling", "Grooved Coupling", outlet.ElementId, table.sizes.getName(diameterId));
                }
                lastRunLength = outlet.RunLength;
            }

            //write end perp
            gidPart = "";
            // The closing row reuses the make-on flange fitting and part when one was created.
            // Otherwise it keeps the no-fitting gid with an empty part.
            if (gidSocketReducing != "")
            {
                componentGid = gidSocketReducing;
                gidPart = intSocketReducingPartGid;
            }

            string outletGidEndSocket = Guid.NewGuid().ToString();
            outletCount++;
            long pipeElementId = 0;
            // pipe_element_id is the Revit element of the last pipe object in the trace, or 0 when
            // the trace has none.
            if (pieces.pipeObjects.Count > 0)
            {
                pipeElementId = pieces.pipeObjects[pieces.pipeObjects.Count - 1].element_id;
            }
            // center_length is the pipe length left after the last outlet; run_length is the full
            // pipe length. make_on takes the configured WeldMakeOn value.
            sqlOut = sqlOut +
                $"insert into {this.TableNameOutlet}  " +
                $" (gid,weld_piece_gid,piece_id,outlet_id,diameter_id,d1,component_gid,component_part_gid,fitting_pos,  center_length,run_length,element_id,pipe_element_id,make_on)" +
                $" values ('{outletGidEndSocket}','{gidPiece}','{pieceId.ToString()}','{outletCount.ToString()}','{pipeDiameter.ToString()}','{pipeDiameter.ToString()}','{componentGid}','{gidPart}','','{(pieces.Length - lastRunLength).ToString()}','{pieces.Length.ToString()}','{0}','{pipeElementId}','{table.config.WeldMakeOn}');   ";
            // Passes the closing row's gid back, so the caller can refer to the end of the piece.
            lastGid = outletGidEndSocket;

            return sqlOut;
        }


        /// <summary>
        /// Fills the new-line defaults from the weld config values; isWeld is set true for this
        /// variant.
        /// </summary>
        public override void getDefaults(out string defaultPipeComponent, out long diameterId, out string defaultEndPrep, out string defaultColor, out string defaultMakeOn, out bool isWeld)
        {
            defaultPipeComponent = table.config.WeldPipeCom;
            diameterId = table.config.WeldDiameter;
            defaultEndPrep = table.config.WeldEndPrep;
            defaultColor = table.config.WeldColor;
            defaultMakeOn = table.config.WeldMakeOn;
            isWeld = true;
        }


        /// <summary>
        /// True when the line has at least one non-deleted outlet with make_on 'N' whose component
        /// is neither of the two configured no-fitting gids. This excludes the make-on flange row
        /// and closing rows without a fitting. Only the row count is used; the selected column is
        /// just a label.
        /// </summary>
        internal bool hasOutlets(string lineGid)
        {
            DataTable dt = SqlUtils.read(
                $"select wo.gid as make_on from {TableNameOutlet} wo \n" +
                $" join {TableNamePieces} wp on wp.gid=wo.weld_piece_gid \n" +
                $" where wo.deleted_at is null \n" +
                $" and (wo.make_on='N' and ( wo.component_gid!='{configNameSpace.config_vList.ODINoFitting}' and wo.component_gid!='{configNameSpace.config_vList.OINoFitting}' ) )\n" +
                $" and line_gid='{lineGid}';\n");
            return dt.Rows.Count != 0;
        }
    }
}
