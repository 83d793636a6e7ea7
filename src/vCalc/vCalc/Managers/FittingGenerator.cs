/*
 * Places fitting components on the pipe network by walking it outward from the supply node, behind
 * a confirmation window with a progress bar. When Create is clicked, every pipe row is indexed by
 * its start and end node ids. Each pipe with a component string has three component identifiers
 * passed to setQtyIdx with -99. The walk then visits each reachable pipe once, layer by layer, and
 * at each far node compares the travel direction with the outward directions of the other pipes
 * there. That comparison picks the component keyed C, E or T and the pipe row that receives it.
 * The shared static hydraulicCalculation.disableCalcs flag is held true during the run and
 * restored on every exit path.
 */
using ControlLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using ZenbeRel;
using vCalc.Calculations;

namespace vCalc.Managers
{
    /// <summary>
    /// Interaction logic for FittingGenerator.xaml
    /// </summary>
    public partial class FittingGenerator : Window
    {
        public FittingGenerator()
        {
            InitializeComponent();
            this.Icon = res.imageSourceIcon("viking1");

            btnCancel.Click += BtnCancel_Click;
            btnCreate.Click += BtnCreate_Click;

            localize();
        }

        private void BtnCreate_Click(object sender, EventArgs e)
        {
            // One tick per pipe row in the indexing loop plus at most one per pipe visited in the
            // walk, since processedIds lets each pipe id through once; 10 rows give a maximum of
            // 20.
            progress.Maximum = vCalcData.table.pipes.dt.Rows.Count * 2;

            // Calculations stay suspended while quantities are changed row by row; the previous
            // value is restored before each return and at the end.
            bool prevDisableCalcs = hydraulicCalculation.disableCalcs;
            if (!prevDisableCalcs) hydraulicCalculation.disableCalcs = true;

            // Component identifiers looked up by key when a fitting is assigned; the same three
            // are passed with -99 in the indexing loop.
            Dictionary<string, string> dictComp = new Dictionary<string, string>() {
                { "C","cab4c7c5-d0e7-40b0-82f8-a5b43314caa4" },
                { "E","ec57ddb3-f9b6-4232-b286-1715e51f4fc4" },
                { "T","b00d973f-69a6-453d-9c39-0e2d53439e6c" }
            };

            // A branch whose outward direction is not one of these six axis strings gets no
            // fitting.
            List<string> directionsGrid = new List<string> { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };

            // fromLut maps a start node id to the pipes starting there, toLut an end node id to
            // the pipes ending there; together they give every pipe touching a node.
            Dictionary<long, List<DataRow>> fromLut = new Dictionary<long, List<DataRow>>();
            Dictionary<long, List<DataRow>> toLut = new Dictionary<long, List<DataRow>>();

            for (int i = 0; i < vCalcData.table.pipes.dt.Rows.Count; i++)
            {
                // setRow makes this row current, so StartId, EndId, Diameter, ComponentStr and
                // getRow below all read it.
                vCalcData.table.pipes.setRow(vCalcData.table.pipes.dt.Rows[i]);

                if (!fromLut.ContainsKey(vCalcData.table.pipes.StartId))
                {
                    fromLut[vCalcData.table.pipes.StartId] = new List<DataRow>();
                }
                // A key is created for every row, but only pipes with positive node ids at both
                // ends and a positive diameter are listed under it.
                if (vCalcData.table.pipes.StartId > 0 && vCalcData.table.pipes.EndId > 0 && vCalcData.table.pipes.Diameter > 0.0)
                {
                    fromLut[vCalcData.table.pipes.StartId].Add(vCalcData.table.pipes.getRow());
                }


                if (!toLut.ContainsKey(vCalcData.table.pipes.EndId))
                {
                    toLut[vCalcData.table.pipes.EndId] = new List<DataRow>();
                }
                if (vCalcData.table.pipes.StartId > 0 && vCalcData.table.pipes.EndId > 0 && vCalcData.table.pipes.Diameter > 0.0)
                {
                    toLut[vCalcData.table.pipes.EndId].Add(vCalcData.table.pipes.getRow());
                }

                // origOid is not read afterwards; the loop runs setQtyIdx with -99 for each of the
                // three identifiers on the current pipe.
                if (vCalcData.table.pipes.ComponentStr != "")
                {
                    string origOid = vCalcData.table.pipes.ComponentStr;
                    foreach (var c in dictComp)
                    {
                        vCalcData.table.pipes.setQtyIdx(-99, c.Value, false, true);
                    }
                }

                // Advances the progress bar through the window's dispatcher at ContextIdle
                // priority.
                Dispatcher.Invoke(() => { progress.Value++; }, DispatcherPriority.ContextIdle);

            }

            // Every row adds a key to both maps, so both are empty only when the pipes table has
            // no rows.
            if (toLut.Count == 0 && fromLut.Count == 0)
            {
                hydraulicCalculation.disableCalcs = prevDisableCalcs;
                return;
            }

            // The current layer of the walk: each entry pairs a pipe row with the node the walk
            // enters it from.
            List<PipeProcess> l = new List<PipeProcess>();

            List<long> processedIds = new List<long>();
            // Pipe ids that have already received the T component, so no pipe gets it twice from
            // different branches or layers.
            List<long> upsized = new List<long>();

            //
            // First handle all the pipes connection to the supply nodes. We do a walk down list creation algorithm since
            // pipes connected to the supply will already have a known flow direction and makes our life easier in that 
            // regard.
            //
            foreach (DataRow r in vCalcData.table.supply.dt.Rows)
            {
                vCalcData.table.supply.setRow(r);
                if (vCalcData.table.supply.NodeId != -1)
                {
                    if (fromLut.ContainsKey(vCalcData.table.supply.NodeId) && fromLut[vCalcData.table.supply.NodeId].Count > 0)
                    {
                        foreach (DataRow child in fromLut[vCalcData.table.supply.NodeId])
                        {
                            // A pipe starting at the supply is entered from its start node, so its
                            // stored direction is the travel direction.
                            l.Add(new PipeProcess((long)child["start"], child));
                        }
                    }
                    if (toLut.ContainsKey(vCalcData.table.supply.NodeId) && toLut[vCalcData.table.supply.NodeId].Count > 0)
                    {
                        foreach (DataRow child in toLut[vCalcData.table.supply.NodeId])
                        {
                            // A pipe ending at the supply is entered from its end node, so its
                            // direction is reversed when it is processed.
                            l.Add(new PipeProcess((long)child["end"], child));
                        }
                    }
                    // Only the first supply row with a node id seeds the walk.
                    break;
                }
            }

            // NodeId is read from the supply accessor's current row; when no row had a node id
            // this is the last row loaded, still -1.
            if (l.Count == 0 || vCalcData.table.supply.NodeId == -1)
            {
                hydraulicCalculation.disableCalcs = prevDisableCalcs;
                return; //no source
            }

            // Breadth-first walk: each pass handles one layer and builds the next from the
            // unprocessed pipes at the far nodes, ending when a layer adds nothing.
            while (l.Count > 0)
            {
                List<PipeProcess> nextLayer = new List<PipeProcess>();
                foreach (PipeProcess pp in l)
                {
                    long currId = (long)pp.r["id"];
                    // A pipe can be queued several times, from several neighbours in one layer;
                    // this check lets only its first entry be handled.
                    if (!processedIds.Contains((long)pp.r["id"]))
                    {
                        processedIds.Add((long)pp.r["id"]);


                        // connId is the node at the far end from where the walk entered; e.g. a
                        // pipe from node 5 to node 9 entered from 9 gives connId 5.
                        long connId = (long)pp.r["start"] == pp.from ? (long)pp.r["end"] : (long)pp.r["start"];
                        // Stored directions point from start to end, so entering from the end
                        // flips it; the 5-to-9 pipe stored as +X and entered from 9 travels -X.
                        string currDir = (long)pp.r["start"] == pp.from ? (string)pp.r["direction"] : getOppositeDirection((string)pp.r["direction"]);

                        List<DataRow> dr = new List<DataRow>();      //pipes that are connecting to the fitting
                        List<string> dirs = new List<string>();      //directions of pipes that are connecting to the fitting

                        if (fromLut.ContainsKey(connId))
                        {
                            foreach (DataRow ctry in fromLut[connId])
                            {
                                if ((long)pp.r["id"] != (long)ctry["id"])
                                {
                                    string dir = (string)ctry["direction"];
                                    dirs.Add(dir);
                                    // Pipes already processed still add their direction to dirs,
                                    // so they count when looking for straight or opposite runs,
                                    // but are neither queued nor fitted.
                                    if (!processedIds.Contains((long)ctry["id"]))
                                    {
                                        nextLayer.Add(new PipeProcess(connId, ctry));
                                        // A pipe leaving in the travel direction continues the run
                                        // straight and needs no fitting of its own.
                                        if (dir != currDir)
                                        {
                                            dr.Add(ctry);
                                        }
                                    }
                                }
                            }
                        }

                        if (toLut.ContainsKey(connId))
                        {
                            foreach (DataRow ctry in toLut[connId])
                            {
                                if ((long)pp.r["id"] != (long)ctry["id"])
                                {
                                    // A pipe ending at this node points toward it, so its
                                    // direction is reversed to give its outward direction from the
                                    // node.
                                    string dir = getOppositeDirection((string)ctry["direction"]);        //backwards
                                    dirs.Add(dir);
                                    if (!processedIds.Contains((long)ctry["id"]))
                                    {
                                        nextLayer.Add(new PipeProcess(connId, ctry));
                                        if (dir != currDir)
                                        {
                                            dr.Add(ctry);
                                        }
                                    }
                                }
                            }
                        }



                        // Outward directions already covered at this node, so the second pipe of
                        // an opposite pair is skipped after its partner got the fitting.
                        List<string> ndirs = new List<string>();
                        foreach (DataRow row in dr)
                        {
                            string ndir = (string)row["direction"];
                            // Recomputes the outward direction from connId for the candidate,
                            // matching what was added to dirs.
                            if ((long)row["end"] == connId)
                            {
                                ndir = getOppositeDirection(ndir);
                            }
                            if (directionsGrid.Contains(ndir))
                            {
                                if (!ndirs.Contains(ndir))
                                {
                                    vCalcData.table.pipes.setRow(row);
                                    // No pipe leaves opposite this branch: a side branch off a
                                    // straight run takes T, otherwise the turn takes E.
                                    if (!hasOppositeDirection(ndir, ref dirs))
                                    {
                                        // A pipe continues straight on past the node, so this
                                        // branch comes off a through run.
                                        if (hasContiguousDirection(currDir, ref dirs))
                                        {
                                            if (!upsized.Contains(vCalcData.table.pipes.Id))
                                            {
                                                upsized.Add(vCalcData.table.pipes.Id);
                                                vCalcData.table.pipes.setQtyIdx(1, dictComp["T"], false, true);
                                            }
                                        }
                                        else
                                        {
                                            // The fitting goes to the incoming pipe when the
                                            // branch is larger by more than 0.001: incoming 2.0
                                            // and branch 2.5 give -0.5, so the incoming row
                                            // becomes current.
                                            if (((double)pp.r["diameter"] - (double)row["diameter"]) < -0.001)
                                            {
                                                vCalcData.table.pipes.setRow(pp.r);
                                            }
                                            vCalcData.table.pipes.setQtyIdx(1, dictComp["E"], false, true);
                                        }
                                    }
                                    else
                                    {
                                        // Another pipe leaves opposite this branch; with a
                                        // straight continuation as well, the branch takes C and
                                        // its opposite is marked done.
                                        if (hasContiguousDirection(currDir, ref dirs))
                                        {
                                            ndirs.Add(getOppositeDirection(ndir));
                                            // C is not checked against upsized, so a pipe can
                                            // receive it from each node where it forms such a
                                            // junction.
                                            vCalcData.table.pipes.setQtyIdx(1, dictComp["C"], false, true);
                                        }
                                        else
                                        {
                                            // Opposite branches with no straight continuation take
                                            // T, placed on the incoming pipe when it is the
                                            // smaller one.
                                            if (((double)pp.r["diameter"] - (double)row["diameter"]) < -0.001)
                                            {
                                                vCalcData.table.pipes.setRow(pp.r);
                                                if (!upsized.Contains(vCalcData.table.pipes.Id))
                                                {
                                                    upsized.Add(vCalcData.table.pipes.Id);
                                                    ndirs.Add(getOppositeDirection(ndir));
                                                    vCalcData.table.pipes.setQtyIdx(1, dictComp["T"], false, true);
                                                }
                                            }
                                            else
                                            {
                                                // The branch row from setRow(row) is still current
                                                // here, so it receives the T.
                                                if (!upsized.Contains(vCalcData.table.pipes.Id))
                                                {
                                                    upsized.Add(vCalcData.table.pipes.Id);
                                                    ndirs.Add(getOppositeDirection(ndir));
                                                    vCalcData.table.pipes.setQtyIdx(1, dictComp["T"], false, true);
                                                }
                                                
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // One tick per pipe processed, the second half of the progress range.
                        Dispatcher.Invoke(() => { progress.Value++; }, DispatcherPriority.ContextIdle);
                    }
                }
                l = nextLayer;
            }
            hydraulicCalculation.disableCalcs = prevDisableCalcs;
            // Runs the NoPeak calculation only when calculations had been enabled before the run.
            if (!prevDisableCalcs) hydraulicCalculation.run(eCalcType.NoPeak);
            this.Close();
        }

        /// <summary>
        /// True when some pipe at the node leaves in this exact direction.
        /// </summary>
        private bool hasContiguousDirection(string dir, ref List<string> dirs)
        {
            return dirs.Contains(dir);
        }

        /// <summary>
        /// Returns false for a direction outside the six axis strings, since its opposite is empty.
        /// </summary>
        private bool hasOppositeDirection(string dir, ref List<string> dirs)
        {
            string oppdir = getOppositeDirection(dir);
            if (oppdir == "") return false;

            return dirs.Contains(oppdir);
        }

        /// <summary>
        /// Maps each signed axis to its reverse, e.g. "+Y" to "-Y"; any other string yields an
        /// empty string.
        /// </summary>
        private string getOppositeDirection(string dir)
        {
            switch (dir)
            {
                case "+X": return "-X";
                case "-X": return "+X";
                case "+Y": return "-Y";
                case "-Y": return "+Y";
                case "+Z": return "-Z";
                case "-Z": return "+Z";
            }

            return "";

        }

        private void BtnCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        public void localize(string name = "")
        {
            this.Title = res.Str("Fitting Generator");
            label1.Text = res.Str("Running the fitting generator will clear all current NFPA fittings from the pipe network and insert Tees, Elbows, and Crosses in all applicable spots. Are you sure you want to proceed?");
            runWarning.Text = res.Str("Running this will reset all NFPA elbows, tees, and crosses! Accuracy cannot be guaranteed on gridded systems.");
            btnCancel.Text = res.Str("Cancel");
            btnCreate.Text = res.Str("Create");
        }
    }

    /// <summary>
    /// Work item for the network walk: a pipe row together with the node the walk entered it from.
    /// </summary>
    public class PipeProcess
    {
        /// <summary>
        /// Node id at the entry end of the pipe; compared with the row's start column to find the
        /// far node and the travel direction.
        /// </summary>
        public long from;
        public DataRow r;

        public PipeProcess(long from, DataRow r)
        {
            this.from = from;
            this.r = r;
        }
    }

}
