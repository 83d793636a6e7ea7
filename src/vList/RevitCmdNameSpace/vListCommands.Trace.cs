/*
 * Traces a pipe run between two points picked in the open Revit document, turns the resolved pipe
 * lines into InterfacePaths records, and saves them as JSON to a trace file and to a SQLite trace
 * table. tracePipeActual resets the shared JALTATORData and Interface.paths state and takes the
 * two picks. It then resolves lines either directly between the picks or through AutoList paths,
 * and passes each line to createInterfacePaths, which fills in pieces, outlets, fittings and
 * hangers. When 3D extraction is enabled, element groups are put on a concurrent queue and one
 * background task drains it; queuePopulatingDone tells that task that nothing more will be added.
 * processLines only colours lines and writes them to Trace output, and
 * GeneratePerpendicularDirections supplies the axes used to classify outlet directions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Newtonsoft.Json;
using RevitTraceInterface;
using BelsaVia;
using FenmeRia;
using static FenmeRia.ConnectedPipeUtils;
using DorsaNor;
using vList.Managers;
using static RevitCmdNameSpace.StockList;
using static RevitCmdNameSpace.vListCommands;
using static BelsaVia.log;

namespace RevitCmdNameSpace
{
    /// <summary>
    /// All state is shared through static fields such as JALTATORData, Interface.paths and
    /// queuePopulatingDone, so a second trace started while one runs would overwrite the first
    /// one's data.
    /// </summary>
    static class vListCommandsTrace
    {
        /// <summary>
        /// When oneLine is true, both picks are free and the lines come from PickBetween. Otherwise
        /// the start element is passed to the second pick and the lines come from AutoList paths.
        /// Any exception is logged as fatal, the queue signal is set and StockList.Processing is
        /// cleared.
        /// </summary>
        public static void tracePipeActual(bool oneLine)
        {
            try
            {
                UIApplication uiapp = DalsaVia.appInfo.rt.uiapp;
                UIDocument uidoc = DalsaVia.appInfo.rt.uidoc;
                Document doc = DalsaVia.appInfo.rt.doc;

                // Replaced on every run; keys are the running index values, starting at 0.
                Interface.paths = new Dictionary<long, InterfacePaths>();

                // Used and stop elements are loaded from the vList tables before anything is
                // picked or resolved.
                JALTATORData.UsedElements = vListData.Lines.getAllElementIds();
                JALTATORData.StopElements = vListData.table.stops.getAllStops();
                JALTATORData.doc = doc;


                SLAMGR jaltator = new SLAMGR();


                PickUtils.PointPickElement startPick = PickUtils.PickPipePoint(uidoc, null);
                // In the multi-path mode the start element is passed to the second pick; in
                // oneLine mode neither pick is restricted.
                PickUtils.PointPickElement end = oneLine ? PickUtils.PickPipePoint(uidoc, null) : PickUtils.PickPipePoint(uidoc, startPick.element);

                // Cleared so that resolutions from an earlier trace do not carry over into this
                // one.
                JALTATORData.resolved.Clear();

                List<Task> tasks = new List<Task>();
                if (JALTATORData.Enable3DExtraction)
                {
                    // The queue and both geometry bags are created only in this branch, so every
                    // Enqueue call elsewhere is guarded by the same Enable3DExtraction flag.
                    JALTATORData.Queue = new ConcurrentQueue<ConnectedElementGroup>();
                    JALTATORData.extractedGeometries = new ConcurrentBag<ExtractedGeometry>();
                    JALTATORData.duplicatedGeometries = new ConcurrentBag<SimpleDuplicatedGeometry>();

                    // A fresh unset event keeps the consumer running until every line and extra
                    // group has been enqueued and the event is set after the extra-element loop.
                    queuePopulatingDone = new ManualResetEventSlim(false);
                    // The loop bound of 1 starts exactly one consumer task.
                    for (int i = 0; i < 1; i++)
                    {
                        var task = Task.Run(() =>
                        {
                            // The loop ends only when the signal is set and the queue is also
                            // empty, so items enqueued just before the signal are still drained.
                            // When the queue is empty the loop keeps polling without waiting.
                            while (!queuePopulatingDone.IsSet || !JALTATORData.Queue.IsEmpty)
                            {
                                if (JALTATORData.Queue.TryDequeue(out var element))
                                {
                                    JALTATORData.ExistingData.Add(element);
                                }
                            }
                        });
                        tasks.Add(task);
                    }
                }

                // These indexes are rebuilt per run and are later chained to place extra element
                // groups on the right interface path.
                JALTATORData.ALClaimedElements = new HashSet<long>();
                JALTATORData.GlobalExtraElementsClaimed = new HashSet<long>();
                JALTATORData.GlobalExtraElements = new Dictionary<Guid?, List<ConnectedElementGroup>>();
                JALTATORData.RealClaimedIndex = new Dictionary<long, Guid>();
                JALTATORData.InterfaceIndex = new Dictionary<Guid, int>();
                JALTATORData.APToRealClaimedIndex = new Dictionary<Guid, long>();

                // A running counter shared by all paths. Because empty lines are skipped in the
                // AutoList branch, the Interface.paths keys stay contiguous, for example 0, 1, 2
                // even if a path yields an empty line.
                int index = 0;

                if (oneLine)
                {
                    var lines = jaltator.PickBetween(startPick, end);
                    foreach (var line in lines)
                    {
                        Interface.paths[index] = new InterfacePaths(index);
                        createInterfacePaths(line, Interface.paths[index]);
                        index += 1;
                    }
                }
                else
                {
                    AutoList autoList = new AutoList(startPick, end);

                    foreach (var path in autoList.Paths)
                    {
                        path.TryResolveOrphanedStartElements(false);

                        var lines = jaltator.Resolve(path);

                        // Extra connected elements are attached only to the first PipeLine of the
                        // first line, and only when both exist, so they reach the output through
                        // MaybeExtraElements.
                        if (path.ExtraConnectedElements.Count > 0 && lines.Count > 0 && lines.First().Count > 0)
                        {
                            lines.First().First().MaybeExtraElements.AddRange(path.ExtraConnectedElements);
                        }

                        // Maps the path to the index its first non-empty line will get. The entry
                        // is removed again if the path produced no usable line, so later lookups
                        // skip that path.
                        JALTATORData.InterfaceIndex[path.Guid] = index;
                        bool anyLine = false;
                        foreach (var line in lines)
                        {
                            if (line.Count == 0)
                                continue;

                            anyLine = true;

                            Interface.paths[index] = new InterfacePaths(index);
                            createInterfacePaths(line, Interface.paths[index]);
                            index += 1;
                        }

                        if (!anyLine)
                        {
                            JALTATORData.InterfaceIndex.Remove(path.Guid);
                        }
                    }
                }

                // Each group is resolved through the chain key Guid, then APToRealClaimedIndex (a
                // long), then RealClaimedIndex (a Guid), then InterfaceIndex (a path index). A
                // null key or any missing link skips the whole group.
                foreach (var extraElementsPair in JALTATORData.GlobalExtraElements)
                {
                    if (extraElementsPair.Key == null)
                        continue;
                    if (!JALTATORData.APToRealClaimedIndex.ContainsKey(extraElementsPair.Key.Value))
                        continue;

                    if (!JALTATORData.APToRealClaimedIndex.ContainsKey(extraElementsPair.Key.Value))
                        continue;
                    var realClaimedGuid = JALTATORData.APToRealClaimedIndex[extraElementsPair.Key.Value];

                    if (!JALTATORData.RealClaimedIndex.ContainsKey(realClaimedGuid))
                        continue;
                    var realClaimedId = JALTATORData.RealClaimedIndex[realClaimedGuid];

                    if (!JALTATORData.InterfaceIndex.ContainsKey(realClaimedId))
                        continue;

                    var value = extraElementsPair.Value;
                    foreach (var extraElementGroup in value)
                    {
                        if (JALTATORData.Enable3DExtraction)
                        {
                            JALTATORData.Queue.Enqueue(extraElementGroup);
                        }

                        // Diameters are set before the group is copied into InterfaceFittings.
                        extraElementGroup.SetSimpleDiameters();
                            
                        // The group is added both to the target path's element list and to its
                        // extra fittings.
                        Interface.paths[JALTATORData.InterfaceIndex[realClaimedId]].AllElements.Add(extraElementGroup.Id());
                            
                        Interface.paths[JALTATORData.InterfaceIndex[realClaimedId]].ExtraElements.Add(new InterfaceFittings(extraElementGroup.Id(), extraElementGroup.FamilyName, extraElementGroup.TypeName, extraElementGroup.FittingInfo, extraElementGroup.Type,extraElementGroup.FlexLength,extraElementGroup.PartNumber));

                    }
                }

                if (JALTATORData.Enable3DExtraction)
                {
                    // Set only after every enqueue above, so the consumer can finish draining and
                    // exit. WaitAll then blocks this thread until it has done so.
                    queuePopulatingDone.Set();
                    BelsaVia.log.info(BelsaVia.log.eApp.vList, "Mesh queue is full");

                    // Wait for all consumer tasks to complete
                    if (tasks.Count > 0)
                    {
                        Task.WaitAll(tasks.ToArray());
                        BelsaVia.log.info(BelsaVia.log.eApp.vList, "Mesh queue is done");
                    }
                    else
                    {
                        BelsaVia.log.info(BelsaVia.log.eApp.vList, "Tasks list was empty");
                    }

                    // Runs only after the consumer has finished, so both bags are complete when
                    // they are written in bulk.
                    vListData.table.geometry.bulkInsert(JALTATORData.extractedGeometries, JALTATORData.duplicatedGeometries);
                    BelsaVia.log.info(BelsaVia.log.eApp.vList, "Mesh data is inserted");
                }

                // The indented JSON goes to the configured trace file; a compact serialization is
                // stored in the database below.
                string path1 = JsonConvert.SerializeObject(Interface.paths, Formatting.Indented);

                System.IO.File.WriteAllText(configNameSpace.config_vList.traceFilePath ,path1);

                // SQLite accepts the colon-prefixed named parameters that are bound below.
                string sqlSteel = "insert into trace (date_time,type,trace) values (:date_time,:type,:trace);";


                // A failed insert is only logged as a warning; the trace file has already been
                // written by then.
                try
                {
                    path1 = JsonConvert.SerializeObject(Interface.paths, Formatting.None);
                    using (SQLiteCommand cmdSteel = new SQLiteCommand(vListData.table.vListComponentSqlConnections[0]))
                    {
                        cmdSteel.CommandText = sqlSteel;

                        // Add parameters to the command
                        cmdSteel.Parameters.Add("date_time", DbType.String).Value = DateTime.Now.ToString("s");
                        // Records which mode produced the trace: "L" when oneLine is true, "S"
                        // otherwise.
                        cmdSteel.Parameters.Add("type", DbType.String).Value = oneLine ? "L" : "S";
                        cmdSteel.Parameters.Add("trace", DbType.String).Value = path1;

                        // Execute the insert command
                        cmdSteel.ExecuteScalar();
                    }

                }
                catch (Exception e)
                {
                    BelsaVia.log.warn(BelsaVia.log.eApp.vList, "pipe trace insert error:" + e.Message);
                }

            }
            catch (Exception ex)
            {
                // Setting the event here lets a consumer started by this run exit its loop after
                // the failure.
                BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "Pipe trace failed! " + ex.Message, true);
                queuePopulatingDone.Set();
                StockList.Processing = false;
            }
        }

        /// <summary>
        /// Starts unset; tracePipeActual replaces it with a new unset instance whenever 3D
        /// extraction is enabled.
        /// </summary>
        internal static ManualResetEventSlim queuePopulatingDone = new ManualResetEventSlim(false);

        /// <summary>
        /// Diagnostic helper that colours each line's elements through the resolver and writes its
        /// outlets and fittings to Trace output.
        /// </summary>
        public static void processLines(List<List<PipeLine>> lines, SLAMGR jaltator)
        {
            foreach (var line in lines)
            {
                // Collects the base element ids of every element in the line so the whole line is
                // coloured with one call.
                var colorElements = line.SelectMany(element => element.Elements).Select(e => e.base_element.Id);

                jaltator.setColor(colorElements.ToList(), false, false);

                Trace.WriteLine("New Line ---------------------------------");
                foreach (var element in line)
                {
                    Trace.WriteLine(element);

                    double lastDistance = 0;

                    foreach (var outletPair in element.Outlets)
                    {
                        outletPair.Value.ForEach(outlet =>
                        {
                            Trace.WriteLine($"Total Distance  - {outlet.Distance} | Incremental Distance  - {outlet.Distance - lastDistance} | Direction - {outlet.Direction?.ToString()} | Type - {outlet.connected_name}");
                        });

                        // The incremental distance is measured from the first outlet of the
                        // previous group. For example, with groups at 3 and 7 the second group
                        // prints an incremental distance of 4.
                        lastDistance = outletPair.Value.First().Distance;
                    }

                    // FittingElements holds indexes into Elements, not the elements themselves.
                    foreach (var fittingIndex in element.FittingElements)
                    {
                        Trace.WriteLine(element.Elements[fittingIndex].Name());
                    }
                }
            }
        }

        /// <summary>
        /// Each PipeLine becomes one InterfacePipeLine piece appended to pipeLine. The target's
        /// lists are appended to and never cleared, so several calls can fill the same
        /// InterfacePaths.
        /// </summary>
        public static void createInterfacePaths(List<PipeLine> lines, InterfacePaths pipeLine)
        {
            // The rounding step is looked up in the configured table using the configured rounding
            // key.
            double accuracy = configNameSpace.config_vList.dLengthRevitRoundTo[configNameSpace.config_vList.revitLengthRoundTo];

            foreach (var element in lines)
            {
                var baseElement = element.BaseElement;

                // Only Elements, BeginningElements and MaybeExtraElements are queued for geometry
                // extraction; ExtraElements and StartElements are not.
                if (JALTATORData.Enable3DExtraction)
                {
                    foreach (var item in element.Elements)
                    {
                        JALTATORData.Queue.Enqueue(item);
                    }
                    foreach (var item in element.BeginningElements)
                    {
                        JALTATORData.Queue.Enqueue(item);
                    }
                    foreach (var item in element.MaybeExtraElements)
                    {
                        JALTATORData.Queue.Enqueue(item);
                    }
                }

                // The order of AllElements matters: an outlet's parentId is the entry just before
                // it. Elements come first, then ExtraElements, MaybeExtraElements and
                // BeginningElements, with hanger ids added after the outlets.
                element.Elements.ForEach(element => pipeLine.AllElements.Add(element.Id()));
                element.ExtraElements.ForEach(element => pipeLine.AllElements.Add(element.Id()));
                element.MaybeExtraElements.ForEach(element =>
                {
                    pipeLine.AllElements.Add(element.Id());
                    element.SetSimpleDiameters();
                    pipeLine.ExtraElements.Add(new InterfaceFittings(element.Id(), element.FamilyName, element.TypeName, element.FittingInfo, element.Type, element.FlexLength, element.PartNumber));

                });
                element.BeginningElements.ForEach(element =>
                {
                    pipeLine.AllElements.Add(element.Id());
                    element.SetSimpleDiameters();
                    pipeLine.ExtraElements.Add(new InterfaceFittings(element.Id(), element.FamilyName, element.TypeName, element.FittingInfo, element.Type, element.FlexLength, element.PartNumber));
                });
                // Start elements are recorded as fittings but are not added to AllElements.
                element.StartElements.ForEach(element =>
                {
                    element.SetSimpleDiameters();
                    pipeLine.StartElements.Add(new InterfaceFittings(element.Id(), element.FamilyName, element.TypeName, element.FittingInfo, element.Type, element.FlexLength, element.PartNumber));
                });

                // The length is rounded through its formatted string and then parsed back, so the
                // numeric run length matches the displayed text exactly.
                string spoolRunLenth = GetFormatOptions.getFormattedLength(DalsaVia.appInfo.rt.doc, element.Length, accuracy);
                double runLengthFeet = GetFormatOptions.getRevitLength(DalsaVia.appInfo.rt.doc, spoolRunLenth);

                long pipeMapId = FenmeRia.GetElementId.getElementId(element.BaseElement.Id);

                // One PipeMap entry per type name; the first piece of each type supplies the id.
                if (!pipeLine.PipeMap.ContainsKey(element.TypeName))
                {
                    pipeLine.PipeMap[element.TypeName] = new PipeDetails(pipeMapId, element.TypeName);
                }

                // Lengths are in Revit's internal feet; multiplying by 12 stores inches, for
                // example 2.5 ft becomes 30.
                var p = new InterfacePipeLine(pipeMapId, element.Length*12,runLengthFeet*12, element.TypeName, element.Diameter, element.DiameterValue, spoolRunLenth);

                if (element.FirstElement != null)
                {
                    p.FirstFitting = new InterfaceFittings(element.FirstElement.Id(), element.FirstElement.FamilyName, element.FirstElement.TypeName, element.FirstElement.FittingInfo, element.FirstElement.Type, element.FirstElement.FlexLength, element.FirstElement.PartNumber);

                    // A grooved first fitting marks the whole line as type "W"; any outlet or
                    // grooved fitting later does the same.
                    if (p.FirstFitting.HasGroovedFittings)
                    {
                        pipeLine.LineType = "W";
                    }
                }

                double lastDistance = 0;
                double runLength = 0;

                // TraversalDirection is preferred over Direction. If both are null, the world axes
                // set below are used unchanged.
                XYZ? spoolDirection = element.TraversalDirection ?? element.Direction;

                XYZ upDir = new XYZ(0, 0, 1);
                XYZ downDir = new XYZ(0, 0, -1);
                XYZ leftDir = new XYZ(0, 1, 0);
                XYZ rightDir = new XYZ(0, -1, 0);

                if (spoolDirection != null)
                {
                    var (up, down, left, right) = GeneratePerpendicularDirections(spoolDirection);
                    upDir = up;
                    downDir = down;
                    leftDir = left;
                    rightDir = right;
                }

                // Any outlet group marks the path as having outlets and, inside the loop, sets the
                // line type to "W".
                foreach (var outletPair in element.Outlets)
                {
                    pipeLine.HasOutlets = true;
                    outletPair.Value.ForEach(outlet =>
                    {
                        string dir = "";

                        pipeLine.LineType = "W";
                        string type = "";

                        // Outlet distances are cumulative from the piece start and are rounded in
                        // the same way as the run length.
                        string spoolUpsteamLength = GetFormatOptions.getFormattedLength(DalsaVia.appInfo.rt.doc, outlet.Distance, accuracy);
                        runLength = GetFormatOptions.getRevitLength(DalsaVia.appInfo.rt.doc, spoolUpsteamLength);

                        // For rounded outlet distances of 2.0 and 5.5 ft, thisRun is 2.0 and then
                        // 3.5, stored as 24 and 42 inches. lastDistance restarts at 0 for every
                        // piece.
                        double thisRun = (runLength - lastDistance);
                        string thisSpool = GetFormatOptions.getFormattedLength(DalsaVia.appInfo.rt.doc, thisRun, accuracy);

                        lastDistance = runLength;

                        eOutletTypes oType = eOutletTypes.NOT_SET;

                        try
                        {
                            // A fake tee, when present, supplies both the outlet's name and its
                            // element instead of the connected element.
                            type = outlet.FakeTee != null ? outlet.FakeTee.Name() : outlet.connected_name;

                            var connectedElement = outlet.FakeTee != null ? outlet.FakeTee.base_element : outlet.ConnectsTo;

                            // Compared against the up, down, left and right vectors with a
                            // tolerance of 0.1, giving codes 1, 3, 4 and 2. dir stays empty when
                            // no vector matches.
                            if (outlet.Direction.IsAlmostEqualTo(upDir, 0.1))
                            {
                                dir = "1";
                            }
                            else if (outlet.Direction.IsAlmostEqualTo(downDir, 0.1))
                            {
                                dir = "3";
                            }
                            else if (outlet.Direction.IsAlmostEqualTo(leftDir, 0.1))
                            {
                                dir = "4";
                            }
                            else if (outlet.Direction.IsAlmostEqualTo(rightDir, 0.1))
                            {
                                dir = "2";
                            }

                            long outletId = FenmeRia.GetElementId.getElementId(connectedElement.Id);
                            long parentId = 0;

                            // parentId is the element listed just before the outlet's element. It
                            // stays 0 when the outlet is not in the list or is the first entry;
                            // IndexOf uses the first occurrence.
                            if (pipeLine.AllElements.Contains(outletId))
                            {
                                int index = pipeLine.AllElements.IndexOf(outletId); 
                                if (index > 0 && index <= pipeLine.AllElements.Count)
                                {
                                    parentId = pipeLine.AllElements[index - 1];
                                }
                            }

                            oType = (eOutletTypes)outlet.OutletType;

                            p.outlets.Add(new InterfaceOutlets(outletId, parentId, type, outlet.Diameter, outlet.Distance,thisRun*12,runLength*12, dir, spoolUpsteamLength, thisSpool, oType));
                        }
                        catch (Exception ex)
                        {
                            BelsaVia.log.fatal(BelsaVia.log.eApp.vList, "Unexpected error in create Json " + ex.Message, true);
                            p.outlets.Add(new InterfaceOutlets(0, 0, type, outlet.Diameter, outlet.Distance,thisRun*12,runLength*12, dir, spoolUpsteamLength, thisSpool, oType));
                        }
                    });
                }

                foreach (var fittingIndex in element.FittingElements)
                {
                    var fitting = element.Elements[fittingIndex];
                    // A single flange among the fittings marks the whole path as having flanges.
                    if (fitting.Type == BelsaVia.FabFittings.eFittings.FLANGE)
                    {
                        pipeLine.HasFlanges = true;
                    }
                    p.fittings.Add(new InterfaceFittings( fitting.Id(), fitting.FamilyName, fitting.TypeName, fitting.FittingInfo, fitting.Type, fitting.FlexLength, fitting.PartNumber));


                    // Re-checks every fitting added so far, so one grooved fitting anywhere in the
                    // piece sets type "W".
                    if (p.fittings.Any(f => f.HasGroovedFittings))
                    {
                        pipeLine.LineType = "W";
                    }
                }

                foreach (var hanger in element.Hangers)
                {
                    p.hangers.Add(new InterfaceHangers(hanger.PipeID, hanger.HangerID, hanger.PipeDiameter, hanger.RodLength, hanger.FamilyName, hanger.TypeName, hanger.TightToPipe, hanger.TrapezeRodLength1, hanger.TrapezeRodLength2, hanger.TrapezeLength));
                    pipeLine.AllElements.Add(hanger.HangerID);
                }

                int pNumber = 0;
                // The expression pNumber += 1 yields the new value, so pipe objects are numbered
                // from 1.
                foreach (var pipeObject in element.PipeObjects)
                {
                    p.pipeObjects.Add(new InterfacePipeObjects(pNumber += 1, pipeObject.Element.Id()));
                }

                pipeLine.Pieces.Add(p);
            }
        }


        /// <summary>
        /// Builds four unit vectors perpendicular to direction. Crossing with (0,0,-1) means a pipe
        /// along (1,0,0) gives up (0,1,0), and left is direction × up, which is (0,0,1).
        /// </summary>
        public static (XYZ up, XYZ down, XYZ left, XYZ right) GeneratePerpendicularDirections(XYZ direction)
        {
            // Normalize the direction vector
            XYZ normalizedDirection = direction.Normalize();

            // Arbitrary vector that is not parallel to the direction vector
            XYZ arbitraryVector = new XYZ(0, 0, -1);

            // Generate the first perpendicular vector using the cross product
            XYZ up = normalizedDirection.CrossProduct(arbitraryVector);

            // Check if the resulting cross product is not zero (i.e., vectors are not parallel)
            if (up.GetLength() < 0.000000001)
            {
                // If nearly parallel, use a different arbitrary vector
                arbitraryVector = new XYZ(0, 1, 0);
                // A vertical direction such as (0,0,1) has a zero cross product with (0,0,-1); the
                // fallback (0,0,1) × (0,1,0) gives (-1,0,0).
                up = normalizedDirection.CrossProduct(arbitraryVector);
            }

            // Normalize the up vector
            up = up.Normalize();

            // Generate the second perpendicular vector using the cross product
            XYZ left = normalizedDirection.CrossProduct(up).Normalize();

            // Ensure the down vector is normalized and opposite to the up vector
            XYZ down = up.Negate();

            // Ensure the right vector is normalized and opposite to the left vector
            XYZ right = left.Negate();

            return (left, right, up, down);
        }




    }
}
