/*
 * Assigns tee, elbow and cross fitting quantities on the pipe network by walking outward from the
 * first supply node and reading the pipe directions met at each node. BtnCreate_Click first
 * indexes each valid pipe by its start node and its end node. It then runs a breadth-first walk in
 * which each PipeProcess carries a pipe row and the node it was entered from. At the far node of
 * each pipe, the outgoing directions of the other pipes decide which fitting is set on which row
 * through table.pipes. Hydraulic calculations are held off during the work and run once afterwards
 * if they were enabled before.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using BelsaVia;
using ZenbeRel;
using vCalcData;
using System.Data;

namespace vCalc.Managers;

public partial class FittingGenerator : Window
{
    public FittingGenerator()
    {
        InitializeComponent();
        Icon = res.imageSourceIcon(nameof(eImageSource.viking1));

        btnCancel.Click += BtnCancel_Click;
        btnCreate.Click += BtnCreate_Click;
        localize();
    }

    private void BtnCreate_Click(object sender, EventArgs e)
    {
        // There are two progress ticks per pipe: one while indexing and one when the walk first
        // processes the pipe.
        progress.Maximum = table.pipes.dt.Rows.Count * 2;
        // The caller's setting is saved so that each exit path below can restore it.
        bool passToDisable = vCalc.Calculations.hydraulicCalculation.disableCalcs;

        if (!passToDisable)
            vCalc.Calculations.hydraulicCalculation.disableCalcs = true;

        Dictionary<string, string> fittingGid = new()
        {
            { "C", "cab4c7c5-d0e7-40b0-82f8-a5b43314caa4" },
            { "E", "ec57ddb3-f9b6-4232-b286-1715e51f4fc4" },
            { "T", "b00d973f-69a6-453d-9c39-0e2d53439e6c" }
        };
        List<string> sides = ["+X", "-X", "+Y", "-Y", "+Z", "-Z"];

        // dict where a node id maps to a pipe where the a side is connected
        var pipesFromDict = new Dictionary<long, List<DataRow>>();

        // dict where a node id maps to a pipe where the b side is connected
        var pipesToDict = new Dictionary<long, List<DataRow>>();

        // assign the dicts above
        for (int i = 0; i < table.pipes.dt.Rows.Count; i++)
        {
            table.pipes.setRow(table.pipes.dt.Rows[i]);

            // A key is created for every node id, even when the pipe itself is skipped below, so
            // the dictionaries are empty only when there are no pipe rows at all.
            if (!pipesFromDict.ContainsKey(table.pipes.StartId))
                pipesFromDict[table.pipes.StartId] = [];

            // Only pipes with both ends set and a positive diameter take part in the walk.
            if (table.pipes.StartId > 0 && table.pipes.EndId > 0 && table.pipes.Diameter > 0)
                pipesFromDict[table.pipes.StartId].Add(table.pipes.getRow());

            if (!pipesToDict.ContainsKey(table.pipes.EndId))
                pipesToDict[table.pipes.EndId] = [];

            if (table.pipes.StartId > 0 && table.pipes.EndId > 0 && table.pipes.Diameter > 0)
                pipesToDict[table.pipes.EndId].Add(table.pipes.getRow());

            // Each pipe that names a component gets setQtyIdx(-99, ...) for all three fitting gids
            // before any fitting is placed.
            if (table.pipes.ComponentStr != "")
            {
                string gidStr = table.pipes.ComponentStr;

                foreach (var gid in fittingGid)
                    table.pipes.setQtyIdx(-99, gid.Value, false, true);
            }

            Dispatcher.Invoke(() => progress.Value += 1, DispatcherPriority.ContextIdle);
        }

        if (pipesToDict.Count == 0 && pipesFromDict.Count == 0)
        {
            vCalc.Calculations.hydraulicCalculation.disableCalcs = passToDisable;
            return;
        }

        // empty list of pipe processed
        List<PipeProcess> pipes = [];

        // list of pipe changed
        List<long> pipesRun = [];

        List<long> pipesCompleted = [];

        // Only the first supply row whose node id is not -1 seeds the walk. Pipes that start there
        // are entered from their start, and pipes that end there are entered from their end.
        foreach (DataRow r in table.supply.dt.Rows)
        {
            table.supply.setRow(r);

            if (table.supply.NodeId != -1)
            {
                if (pipesFromDict.ContainsKey(table.supply.NodeId) &&
                    pipesFromDict[table.supply.NodeId].Count > 0)
                {
                    foreach (var pipe in pipesFromDict[table.supply.NodeId])
                        pipes.Add(new PipeProcess((long)pipe["start"], pipe));
                }

                if (pipesToDict.ContainsKey(table.supply.NodeId) &&
                    pipesToDict[table.supply.NodeId].Count > 0)
                {
                    foreach (var pipe in pipesToDict[table.supply.NodeId])
                        pipes.Add(new PipeProcess((long)pipe["end"], pipe));
                }

                break;
            }
        }

        // table.supply still holds the last row set in the loop, so a NodeId of -1 here means no
        // supply row had a node.
        if (!(pipes.Count > 0 && table.supply.NodeId != -1))
        {
            vCalc.Calculations.hydraulicCalculation.disableCalcs = passToDisable;
            return;
        }


        // Each pass handles one ring of pipes, and the next ring is every neighbour found in this
        // one. Duplicates in a ring are dropped by the pipesRun check.
        while (pipes.Count > 0)
        {
            var newPipesList = new List<PipeProcess>();

            foreach (var p in pipes)
            {
                var pipeId = (long)p.r["id"];


                if (pipesRun.Contains((long)p.r["id"]))
                    continue;

                pipesRun.Add((long)p.r["id"]);

                // checkNode is the far end of the pipe and pDir is the direction of travel. A pipe
                // stored as +X from node 5 to node 6 and entered from 6 gives checkNode 5 and pDir
                // -X.
                long checkNode = (long)p.r["start"] == p.from ? (long)p.r["end"] : (long)p.r["start"];
                string pDir = (long)p.r["start"] == p.from ? (string)p.r["direction"] : getOppositeDirection((string)p.r["direction"]);

                var tempList = new List<DataRow>();
                var directionList = new List<string>();

                // get from connected pipes
                if (pipesFromDict.ContainsKey(checkNode))
                {
                    // A pipe that starts at checkNode leaves it in its stored direction. Every
                    // other pipe's direction is recorded, even for a pipe already run, but only
                    // unrun pipes are queued, and only those that do not carry straight on become
                    // fitting candidates.
                    foreach (var tr in pipesFromDict[checkNode])
                    {
                        if ((long)p.r["id"] == (long)tr["id"])
                            continue;

                        string dir = (string)tr["direction"];

                        directionList.Add(dir);

                        if (!pipesRun.Contains((long)tr["id"]))
                        {
                            newPipesList.Add(new PipeProcess(checkNode, tr));

                            if (dir != pDir)
                                tempList.Add(tr);
                        }
                    }
                }

                if (pipesToDict.ContainsKey(checkNode))
                {
                    foreach (var tr in pipesToDict[checkNode])
                    {
                        if ((long)p.r["id"] == (long)tr["id"])
                            continue;

                        // A pipe that ends at checkNode leaves it in the opposite of its stored
                        // direction.
                        string dir = getOppositeDirection((string)tr["direction"]);

                        directionList.Add(dir);

                        if (!pipesRun.Contains((long)tr["id"]))
                        {
                            newPipesList.Add(new PipeProcess(checkNode, tr));

                            if (dir != pDir)
                                tempList.Add(tr);
                        }                        
                    }
                }
                

                // processedDir skips a second branch in a direction already given a tee or cross at
                // this node.
                List<string> processedDir = new();

                foreach (DataRow tpp in tempList)
                {
                    string dst = (string)tpp["direction"];

                    // Recomputes the candidate's outgoing direction from checkNode. A direction
                    // outside the six sides is skipped.
                    if ((long)tpp["end"] == checkNode)
                        dst = getOppositeDirection(dst);

                    if (!sides.Contains(dst))
                        continue;

                    if (processedDir.Contains(dst))
                        continue;

                    table.pipes.setRow(tpp);
                    // When no pipe leaves opposite the candidate, the node gets a tee if some pipe
                    // carries straight on and an elbow otherwise.
                    if (!hasOppositeDirection(dst, ref directionList))
                    {
                    
                        if (hasContiguousDirection(pDir, ref directionList))
                        {
                            // pipesCompleted lets each pipe row receive at most one tee.
                            if (!pipesCompleted.Contains(table.pipes.Id))
                            {
                                pipesCompleted.Add(table.pipes.Id);
                                table.pipes.setQtyIdx(1, fittingGid["T"]);
                            }
                        }
                        else
                        {
                            // The elbow goes on the wider pipe. With p at 2.0 and the candidate at
                            // 2.5, 2.0 - 2.5 = -0.5 is below -0.001, so the row switches to p; the
                            // tolerance treats near-equal diameters as equal.
                            if ((double)p.r["diameter"] - (double)tpp["diameter"] < -0.001)
                                table.pipes.setRow(p.r);

                            table.pipes.setQtyIdx(1, fittingGid["E"]);

                        }
                    }
                    else if (hasContiguousDirection(pDir, ref directionList))
                    {
                        // With a pipe opposite the candidate and another carrying straight on, the
                        // node gets a cross. Marking the opposite side keeps that branch from
                        // getting a second fitting.
                        processedDir.Add(getOppositeDirection(dst));
                        table.pipes.setQtyIdx(1, fittingGid["C"]);
                    }
                    else
                    {
                        // Opposite branches with no straight run form a tee. It is placed on p
                        // when the candidate is wider and on the candidate otherwise.
                        if ((double)p.r["diameter"] - (double)tpp["diameter"] < -0.001)
                        {
                            table.pipes.setRow(p.r);

                            if (!pipesCompleted.Contains(table.pipes.Id))
                            {
                                pipesCompleted.Add(table.pipes.Id);
                                processedDir.Add(getOppositeDirection(dst));
                                table.pipes.setQtyIdx(1, fittingGid["T"]);
                            }
                        }
                        else
                        {
                            if (!pipesCompleted.Contains(table.pipes.Id))
                            {
                                pipesCompleted.Add(table.pipes.Id);
                                processedDir.Add(getOppositeDirection(dst));
                                table.pipes.setQtyIdx(1, fittingGid["T"]);
                            }
                        }
                    }
                }

                Dispatcher.Invoke(() => progress.Value += 1, DispatcherPriority.ContextIdle);
            }

            pipes = newPipesList;
        }


        // Restores the saved flag and runs a NoPeak calculation only if calculations were enabled
        // when the button was pressed.
        vCalc.Calculations.hydraulicCalculation.disableCalcs = passToDisable;
        if (!passToDisable)
            vCalc.Calculations.hydraulicCalculation.run(vCalc.Calculations.eCalcType.NoPeak);

        // The window closes only after a finished walk; the early returns above leave it open.
        Close();
    }

    private bool hasContiguousDirection(string dir, ref List<string> dirs)
    {
        // Checks whether any pipe at the node leaves in exactly this direction.
        return dirs.Contains(dir);
    }

    private bool hasOppositeDirection(string dir, ref List<string> dirs)
    {
        // An unknown direction has no opposite and counts as not found.
        string oppDir = getOppositeDirection(dir);

        if (oppDir == "")
            return false;

        return dirs.Contains(oppDir);
    }


    /// <summary>
    /// Maps each of the six axis directions to its reverse, and anything else, null included, to an
    /// empty string.
    /// </summary>
    private string getOppositeDirection(string dir)
    {
        switch (dir)
        {
            case "+X":
                return "-X";
            case "-X":
                return "+X";
            case "+Y":
                return "-Y";
            case "-Y":
                return "+Y";
            case "+Z":
                return "-Z";
            case "-Z":
                return "+Z";
            default:
                return "";
        }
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
/// One unit of the walk. r is the pipe row and from is the node id it was entered at, which sets
/// the direction of travel and the far node.
/// </summary>
public class PipeProcess
{
    public long from;
    public DataRow r;

    public PipeProcess(long from, DataRow r)
    {
        this.from = from;
        this.r = r;
    }
}
