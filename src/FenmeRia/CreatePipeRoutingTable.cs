/*
 * Builds pipe types in the open Revit document whose routing preferences point at particular
 * fitting families. It picks from fixed fitting tables using a command string and a metric flag.
 * The public entry createPipeRoutingTable maps the command to one create method, and each of those
 * passes a type name, a preferred junction, one table and a nominal size range in feet to
 * createRoutingTable. If a pipe type with that name already exists, createRoutingTable returns it
 * untouched. Otherwise, in one transaction, it duplicates the first pipe type, clears its rules,
 * finds or builds a carbon steel schedule 40 segment, adds a rule for each fitting that
 * findFitting can locate or load, and finishes with a segment rule.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace FenmeRia {

    /// <summary>
    /// The constructor fixes the document and the unit flag for the whole instance. bMetric picks
    /// the fitting tables for the create methods that have a metric branch, and in
    /// createRoutingTable it also picks the schedule name and the segment size list.
    /// </summary>
    public class CreatePipeRoutingTable {
        private readonly Document doc;
        private readonly bool bMetric;

        public CreatePipeRoutingTable(Document doc, bool bMetric) {
            this.doc = doc;
            this.bMetric = bMetric;
        }

        /// <summary>
        /// Each command string is compared exactly and case-sensitively. An unrecognised string
        /// throws before anything touches the document. When a pipe type with the target name
        /// already exists, it comes back non-null and the success message is shown, even though
        /// nothing new was built.
        /// </summary>
        public void createPipeRoutingTable(string pipeType) {
            Element e = null;
            if (pipeType == "cmdPipeGrooved") {
                e = this.createPipeGroved();
            } else if (pipeType == "cmdPipeThreaded") {
                e = this.createPipeThreaded();
            } else if (pipeType == "cmdPipeCleanAgent") {
                e = this.createPipeCleanAgent();
            } else if (pipeType == "cmdASC_GroovedFittings") {
                e = this.createPipeASCGrooved();
            } else if (pipeType == "cmdASC_FlangeFittings") {
                e = this.createPipeASCFlange();
            } else if (pipeType == "cmdASC_ThreadedMIFittings") {
                e = this.createPipeASCThreadedMI();
            } else if (pipeType == "cmdASC_ThreadedDIFittings") {
                e = this.createPipeASCThreadedDI();
            } else {
                throw new InvalidOperationException("Unknown pipe type:" + pipeType + " in createPipe()");
            }

            // A null result shows a message and returns, so a caller has no return value to tell
            // the two outcomes apart.
            if (e == null) {
                MsgBox.Show(res.Str("The pipe was not created!"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }

            MsgBox.Show(res.Str("The pipe was created!"), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            return;
        }

        /// <summary>
        /// In each fitting table, the keys are only labels, because createRoutingTable reads the
        /// values alone. rfaName is matched against a family name and groupName becomes the rule's
        /// description. typ picks the rule group that receives the rule. Entries without typeName
        /// take the first symbol of that family, and min and max left at 0 give a criterion
        /// covering all sizes.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> vikingThreadedPipeRouting = new Dictionary<string, PipeRoutingInfo>
        {
            { "elbow", new PipeRoutingInfo() { rfaName = "VPF Threaded Elbow", groupName = "Reducing elbow", typ= RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF Threaded Tee", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "VPF Threaded Cross", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "VPF Threaded Reducer", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "VPF Threaded Coupling", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "VPF Threaded Cap", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        /// <summary>
        /// The metric counterpart has the same keys, groups and routing group types. Only the
        /// family names differ, so any entry added to one table needs a matching entry here.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> vikingThreadedPipeRoutingMetric = new Dictionary<string, PipeRoutingInfo>
        {
            { "elbow", new PipeRoutingInfo() { rfaName = "VPF M Threaded Elbow", groupName = "Reducing elbow", typ= RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF M Threaded Tee", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "VPF M Threaded Cross", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "VPF M Threaded Reducer", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "VPF M Threaded Coupling", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "VPF M Threaded Cap", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        /// <summary>
        /// This is the only imperial table here with a flange entry, which lands in the
        /// MechanicalJoints group. Its junction entry uses an outlet family rather than a tee, in
        /// line with the Tap junction preference used by createPipeGroved.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> vikingGrovedPipeRouting = new Dictionary<string, PipeRoutingInfo>
        {
            { "elbow", new PipeRoutingInfo() { rfaName = "VPFL Grooved Elbow", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF Weld Olet", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "VPFL Grooved Cross", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "VPFL Grooved Concentric Reducer", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "VPFL Grooved Coupling", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "flange", new PipeRoutingInfo() { rfaName = "VPFL Grooved Coupling FL", groupName = "Flange", typ= RoutingPreferenceRuleGroupType.MechanicalJoints } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "VPFL Grooved End Cap", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        private static Dictionary<string, PipeRoutingInfo> vikingGrovedPipeRoutingMetric = new Dictionary<string, PipeRoutingInfo>
        {
            { "elbow", new PipeRoutingInfo() { rfaName = "VPF M Grooved Elbow", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF M Weld Olet", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "VPF M Grooved Cross", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "VPF M Grooved Reducer", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "VPF M Grooved Coupling", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "flange", new PipeRoutingInfo() { rfaName = "VPF M Grooved Coupling FL", groupName = "Flange", typ= RoutingPreferenceRuleGroupType.MechanicalJoints } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "VPF M Grooved Cap", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        /// <summary>
        /// Threaded table whose six entries fill the Elbows, Junctions, Crosses, Transitions,
        /// Unions and Caps groups. There is no flange entry, so MechanicalJoints stays empty after
        /// the rules are cleared.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> ASC_ThreadedDIPipeRouting = new Dictionary<string, PipeRoutingInfo>
        {
            { "elbow", new PipeRoutingInfo() { rfaName = "ASC Threaded Elbow DI", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "ASC Threaded Tee DI", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "ASC Threaded Cross DI", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "ASC Threaded Reducing Coupling DI", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "ASC Threaded Coupling DI", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "ASC Threaded Cap DI", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        private static Dictionary<string, PipeRoutingInfo> ASC_ThreadedMIPipeRouting = new Dictionary<string, PipeRoutingInfo>
        {
            { "elbow", new PipeRoutingInfo() { rfaName = "ASC Threaded Elbow MI", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "ASC Threaded Tee MI", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "ASC Threaded Cross MI", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "ASC Threaded Reducer MI", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "ASC Threaded Coupling MI", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "ASC Threaded Cap MI", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        /// <summary>
        /// The junction entry here is described as Tap, in line with createPipeASCGrooved passing
        /// PreferredJunctionType.Tap.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> ASC_GroovedPipeRouting = new Dictionary<string, PipeRoutingInfo>
        {
            { "elbow", new PipeRoutingInfo() { rfaName = "ASC Grooved Elbow", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF Weld Olet", groupName = "Tap", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "VPF Grooved Cross", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "ASC Grooved Concentric Reducer", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "ASC Grooved Coupling", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "flange", new PipeRoutingInfo() { rfaName = "ASC Grooved Coupling FL", groupName = "Flange", typ= RoutingPreferenceRuleGroupType.MechanicalJoints } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "ASC Grooved End CAp", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        /// <summary>
        /// Has only four entries: elbow, tee, cross and reducer. After clearing, the Unions, Caps
        /// and MechanicalJoints groups of this pipe type hold no rules at all.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> ASC_FlangedCIPipeRouting = new Dictionary<string, PipeRoutingInfo> {
            { "elbow", new PipeRoutingInfo() { rfaName = "ASC Flange Elbow CI", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "ASC Flange Tee CI", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "cross", new PipeRoutingInfo() { rfaName = "ASC Flange Cross CI", groupName = "Cross", typ= RoutingPreferenceRuleGroupType.Crosses } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "ASC Flange Reducer CI", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
        };

        /// <summary>
        /// Sizes are in feet, the document's internal length unit. 5/24 ft is 2.5 in and 1/3 ft is
        /// 4 in. 0.5/12 ft is 0.5 in and 2/12 ft is 2 in.
        /// </summary>
        private static double minGroved = 5.0/24.0;
        private static double maxGroved = 1.0/3.0;
        private static double minThread = 0.5/12.0;
        private static double maxThread = 2.0/12.0;

        private static Dictionary<string, PipeRoutingInfo> vikingCleanAgentPipeRoutingComplex = new Dictionary<string, PipeRoutingInfo> {
            { "elbow", new PipeRoutingInfo() { rfaName = "VPF Threaded Elbow", typeName = "Class 300 Threaded Elbow", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows, min = minThread, max=maxThread } } ,
            { "elbowG", new PipeRoutingInfo() { rfaName = "VPF Grooved Elbow", groupName = "Reducing elbow", typ = RoutingPreferenceRuleGroupType.Elbows, min = minGroved, max=maxGroved } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF Threaded Tee", typeName = "Class 300 Threaded Tee", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions, min = minThread, max=maxThread } } ,
            { "teeG", new PipeRoutingInfo() { rfaName = "VPF Grooved Tee", groupName = "Reducing tee", typ= RoutingPreferenceRuleGroupType.Junctions, min = minGroved, max=maxGroved } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "VPF Threaded Reducer", typeName = "Class 300 Threaded Reducer", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions, min = minThread, max=maxThread } } ,
            { "transitionG", new PipeRoutingInfo() { rfaName = "VPF Grooved Concentric Reducer", groupName = "Reducing coupling", typ= RoutingPreferenceRuleGroupType.Transitions, min = minGroved, max=maxGroved } } ,
            { "union", new PipeRoutingInfo() { rfaName = "VPF Threaded Coupling", typeName = "Class 300 Threaded Coupling", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions, min = minThread, max=maxThread } } ,
            { "unionG", new PipeRoutingInfo() { rfaName = "VPF Grooved Coupling", groupName = "Coupling", typ= RoutingPreferenceRuleGroupType.Unions, min = minGroved, max=maxGroved } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "VPF Threaded Cap", groupName = "Cap", typeName = "Class 300 Threaded Cap", typ= RoutingPreferenceRuleGroupType.Caps, min = minThread, max=maxThread } } ,
            { "capG", new PipeRoutingInfo() { rfaName = "VPF Grooved End Cap", groupName = "Cap", typ= RoutingPreferenceRuleGroupType.Caps, min = 0.25, max=maxGroved } } ,
            { "flange", new PipeRoutingInfo() { rfaName = "VPF Grooved Coupling FL", groupName = "Flange", typ= RoutingPreferenceRuleGroupType.MechanicalJoints, min = minGroved, max=maxGroved } } ,
        };

        /// <summary>
        /// Every entry carries a typeName, so findFitting needs that exact symbol inside the family
        /// and will not take the first one it meets. There is no cross entry, so the Crosses group
        /// ends up empty.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> vikingCleanAgentPipeRouting = new Dictionary<string, PipeRoutingInfo> {
            { "elbow", new PipeRoutingInfo() { rfaName = "VPF MI Threaded Elbow", groupName = "Reducing elbow", typeName = "Class 300 Threaded Elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF MI Threaded Tee", groupName = "Reducing tee", typeName = "Class 300 Threaded Tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "VPF MI Threaded Reducer", groupName = "Reducing coupling", typeName = "Class 300 Threaded Reducer", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "VPF MI Threaded Coupling", groupName = "Coupling", typeName = "Class 300 Threaded Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "VPF MI Threaded Cap", groupName = "Cap", typeName = "Class 300 Threaded Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };

        /// <summary>
        /// Metric counterpart with the same typeName values, so the symbols inside the metric
        /// families must carry the same names.
        /// </summary>
        private static Dictionary<string, PipeRoutingInfo> vikingCleanAgentPipeRoutingMetric = new Dictionary<string, PipeRoutingInfo> {
            { "elbow", new PipeRoutingInfo() { rfaName = "VPF M MI Threaded Elbow", groupName = "Reducing elbow", typeName = "Class 300 Threaded Elbow", typ = RoutingPreferenceRuleGroupType.Elbows } } ,
            { "tee", new PipeRoutingInfo() { rfaName = "VPF M MI Threaded Tee", groupName = "Reducing tee", typeName = "Class 300 Threaded Tee", typ= RoutingPreferenceRuleGroupType.Junctions } } ,
            { "transition", new PipeRoutingInfo() { rfaName = "VPF M MI Threaded Reducer", groupName = "Reducing coupling", typeName = "Class 300 Threaded Reducer", typ= RoutingPreferenceRuleGroupType.Transitions } } ,
            { "union", new PipeRoutingInfo() { rfaName = "VPF M MI Threaded Coupling", groupName = "Coupling", typeName = "Class 300 Threaded Coupling", typ= RoutingPreferenceRuleGroupType.Unions } } ,
            { "cap", new PipeRoutingInfo() { rfaName = "VPF M MI Threaded Cap", groupName = "Cap", typeName = "Class 300 Threaded Cap", typ= RoutingPreferenceRuleGroupType.Caps } } ,
        };


        /// <summary>
        /// One row of a fitting table. min and max are nominal diameters in feet. When both are 0,
        /// createRoutingTable uses PrimarySizeCriterion.All() instead of a bounded range.
        /// </summary>
        private class PipeRoutingInfo {
            public string rfaName { get; set; }
            public string typeName { get; set; }
            public double min { get; set; }
            public double max { get; set; }
            public string groupName { get; set; }
            public RoutingPreferenceRuleGroupType typ { get; set; }
        }

        /// <summary>
        /// The imperial range runs from 0.5/12 to 4/12 ft, that is 1/2 in to 4 in. The metric
        /// bounds come from the dPipeSizesMetric lookup at keys 15 and 100.
        /// </summary>
        public Element createPipeThreaded() {
            if (bMetric) {
                return this.createRoutingTable("Viking Metric Threaded Pipe - Class 150", PreferredJunctionType.Tee, vikingThreadedPipeRoutingMetric, ConvertMetricImperial.dPipeSizesMetric[15], ConvertMetricImperial.dPipeSizesMetric[100]);
            } else {
                return this.createRoutingTable("Viking Threaded Pipe - Class 150", PreferredJunctionType.Tee, vikingThreadedPipeRouting, 0.5 / 12.0, 4.0 / 12.0);
            }
        }

        /// <summary>
        /// Uses Tap as the preferred junction. The imperial range is 1/2 in to 10 in, and the
        /// metric bounds come from the lookup at 15 and 300.
        /// </summary>
        public Element createPipeGroved() {
            if (bMetric) {
                return this.createRoutingTable("Viking Metric Grooved Pipe", PreferredJunctionType.Tap, vikingGrovedPipeRoutingMetric, ConvertMetricImperial.dPipeSizesMetric[15], ConvertMetricImperial.dPipeSizesMetric[300]);
            } else {
                return this.createRoutingTable("Viking Grooved Pipe", PreferredJunctionType.Tap, vikingGrovedPipeRouting, 0.5 / 12.0, 10.0 / 12.0);
            }
        }

        /// <summary>
        /// Uses the threaded tables whose entries name a specific type. The imperial range is again
        /// 1/2 in to 4 in.
        /// </summary>
        public Element createPipeCleanAgent() {
            if (bMetric) {
                return this.createRoutingTable("Viking Metric Threaded Pipe - Class 300", PreferredJunctionType.Tee, vikingCleanAgentPipeRoutingMetric, ConvertMetricImperial.dPipeSizesMetric[15], ConvertMetricImperial.dPipeSizesMetric[100]);
            } else {
                return this.createRoutingTable("Viking Threaded Pipe - Class 300", PreferredJunctionType.Tee, vikingCleanAgentPipeRouting, 0.5 / 12.0, 4.0 / 12.0);
            }
        }

        /// <summary>
        /// The four methods below have no metric branch, so they build the same type with the same
        /// inch range whatever bMetric is. The only metric-dependent part left is the segment built
        /// inside createRoutingTable. This one covers 1/2 in to 2.5 in.
        /// </summary>
        private Element createPipeASCThreadedDI() {
            return this.createRoutingTable("DI Threaded Pipe", PreferredJunctionType.Tee, ASC_ThreadedDIPipeRouting, 0.5 / 12.0, 2.5 / 12.0);
        }

        /// <summary>
        /// Range is 1/2 in to 4 in.
        /// </summary>
        private Element createPipeASCThreadedMI() {
            return this.createRoutingTable("MI Threaded Pipe", PreferredJunctionType.Tee, ASC_ThreadedMIPipeRouting, 0.5 / 12.0, 4.0 / 12.0);
        }

        /// <summary>
        /// Range is 1 in to 12 in, which is 1/12 to 12/12 ft.
        /// </summary>
        private Element createPipeASCFlange() {
            return this.createRoutingTable("Flanged Pipe", PreferredJunctionType.Tee, ASC_FlangedCIPipeRouting, 1.0 / 12.0, 12.0 / 12.0);
        }

        /// <summary>
        /// Range is 1 in to 12 in, with Tap as the preferred junction.
        /// </summary>
        private Element createPipeASCGrooved() {
            return this.createRoutingTable("Grooved Pipe", PreferredJunctionType.Tap, ASC_GroovedPipeRouting, 1.0 / 12.0, 12.0 / 12.0);
        }

        /// <summary>
        /// pipeMinSize and pipeMaxSize arrive as the segment rule's nominal range in feet. They can
        /// still be widened by fitting entries further down. All document changes happen between
        /// trans.Start and trans.Commit.
        /// </summary>
        private Element createRoutingTable(string pipeTypeName, PreferredJunctionType preferredJunctionType, Dictionary<string, PipeRoutingInfo> pipeRoutingInfo, double pipeMinSize, double pipeMaxSize) {

            // Find existing Pipe types
            var pipeTypes = new FilteredElementCollector(doc).WhereElementIsElementType().OfClass(typeof(PipeType));
            // The name match returns before any transaction starts. Running a command again
            // therefore never rebuilds or updates an existing type, and changes to a table reach
            // only newly created types.
            foreach (var et in pipeTypes) {
                if (et.Name == pipeTypeName) {
                    return et;
                }
            }

            // The new type is made by duplication, so at least one pipe type must exist to serve
            // as the template.
            if (pipeTypes.GetElementCount() == 0) {
                throw new InvalidOperationException("No existing pipe types found to duplicate!");
            }

            // The template is whichever pipe type the collector yields first. Everything except
            // its rules, preferred junction and manufacturer carries over to the new type.
            PipeType pipeTypeOrg = (PipeType)pipeTypes.FirstElement();

            var trans = new Transaction(this.doc, "Northwind " + pipeTypeName + " Creation");
            trans.Start();

            // Duplicate the pipe with new type
            var newPipeType = (PipeType)pipeTypeOrg.Duplicate(pipeTypeName);
            // The manufacturer parameter of the new type is overwritten with a fixed value.
            newPipeType.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).Set("Northwind");

            // Remove all rules for all type
            RoutingPreferenceManager rpm = newPipeType.RoutingPreferenceManager;

            // Lists all nine rule group types so that no rule inherited from the template survives
            // in any group.
            List<RoutingPreferenceRuleGroupType> types = new List<RoutingPreferenceRuleGroupType>();
            types.Add(RoutingPreferenceRuleGroupType.Segments);
            types.Add(RoutingPreferenceRuleGroupType.Elbows);
            types.Add(RoutingPreferenceRuleGroupType.Crosses);
            types.Add(RoutingPreferenceRuleGroupType.Junctions);
            types.Add(RoutingPreferenceRuleGroupType.Undefined);
            types.Add(RoutingPreferenceRuleGroupType.Transitions);
            types.Add(RoutingPreferenceRuleGroupType.Unions);
            types.Add(RoutingPreferenceRuleGroupType.Caps);
            types.Add(RoutingPreferenceRuleGroupType.MechanicalJoints);

            foreach (var typ in types) {
                int rulesCount = rpm.GetNumberOfRules(typ);
                // Index 0 is removed rulesCount times because every removal shifts the remaining
                // rules down. For example, with 3 rules, removing at n would delete indices 0 and
                // 1 of a shrinking list and leave one rule behind. The count is read before the
                // loop for the same reason.
                for (int n = 0; n < rulesCount; ++n) {
                    rpm.RemoveRule(typ, 0);
                }
            }

            // Set preferred junction type
            rpm.PreferredJunctionType = preferredJunctionType;

            Element pipeMaterial = null;
            Element pipeScheduleType = null;

            // Collects pipe segments, which are looked up below by their combined material and
            // schedule name.
            FilteredElementCollector materialTypeCollector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeSegments);

            string materialName = "Steel, Carbon";
            // Either "VK Schedule 40" or "VK Schedule 40 Metric", so the metric and imperial
            // segments are separate elements.
            string scheduleName = "VK Schedule 40" + (bMetric ? " Metric" : "");

            // Matches the form "Steel, Carbon - VK Schedule 40". There is no break, so if several
            // segments match, the last one wins.
            foreach (var mt in materialTypeCollector) {
                if (mt.Name == materialName + " - " + scheduleName) {
                    pipeMaterial = mt;
                }
            }
            // The schedule, material and size list are only needed to build a new segment. When a
            // matching segment exists, its own size list is used and the lists below are never
            // built.
            if (pipeMaterial == null) {
                FilteredElementCollector pipeScheduleTypeCollector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_PipeSchedules);
                // Find the schedule by exact name, creating it if it is missing.
                foreach (var pipeSchedule in pipeScheduleTypeCollector) {
                    if (pipeSchedule.Name == scheduleName) {
                        pipeScheduleType = pipeSchedule;
                    }
                }
                if (pipeScheduleType == null) {
                    pipeScheduleType = PipeScheduleType.Create(doc, scheduleName);
                }

                // Find or create the pipe material
                FilteredElementCollector materialCollector = new FilteredElementCollector(doc).OfCategory(BuiltInCategory.OST_Materials);
                Element structuralPipeMaterial = null;
                // Same find-or-create pattern for the material, matched by its plain name.
                foreach (var pm in materialCollector) {
                    if (pm.Name == materialName) {
                        structuralPipeMaterial = pm;
                    }
                }
                if (structuralPipeMaterial == null) {
                    structuralPipeMaterial = doc.GetElement(Material.Create(doc, materialName));
                    // Only a newly created material gets its colour parameter set. An existing
                    // material with this name keeps its own colour.
                    structuralPipeMaterial.get_Parameter(BuiltInParameter.MATERIAL_PARAM_COLOR).Set(8355711);
                }

                // Create the pipe material for the pipe segments
                List<MEPSize> listMepSizes = new List<MEPSize>();

                // Each MEPSize is nominal, inner and outer diameter in feet, followed by the flags
                // for use in size lists and in sizing. For example, the 1/2 in row has a nominal
                // of 0.5/12 ft, an inner of 0.622/12 ft and an outer of 0.84/12 ft. The imperial
                // list has 13 sizes from 1/2 in to 12 in.
                if (!bMetric) {
                    listMepSizes.Add(new MEPSize(0.5 / 12.0, 0.622 / 12.0, 0.84 / 12.0, true, true)); // 1/2
                    listMepSizes.Add(new MEPSize(0.75 / 12.0, 0.824 / 12.0, 1.05 / 12.0, true, true)); // 3/4
                    listMepSizes.Add(new MEPSize(1.0 / 12.0, 1.049 / 12.0, 1.315 / 12.0, true, true)); // 1
                    listMepSizes.Add(new MEPSize(1.25 / 12.0, 1.38 / 12.0, 1.66 / 12.0, true, true)); // 1-1/4
                    listMepSizes.Add(new MEPSize(1.5 / 12.0, 1.61 / 12.0, 1.9 / 12.0, true, true)); // 1-1/2
                    listMepSizes.Add(new MEPSize(2.0 / 12.0, 2.067 / 12.0, 2.375 / 12.0, true, true)); // 2
                    listMepSizes.Add(new MEPSize(2.5 / 12.0, 2.469 / 12.0, 2.875 / 12.0, true, true)); // 2-1/2
                    listMepSizes.Add(new MEPSize(3.0 / 12.0, 3.068 / 12.0, 3.5 / 12.0, true, true)); // 3
                    listMepSizes.Add(new MEPSize(4.0 / 12.0, 4.026 / 12.0, 4.5 / 12.0, true, true)); // 4
                    listMepSizes.Add(new MEPSize(6.0 / 12.0, 6.065 / 12.0, 6.625 / 12.0, true, true)); // 6
                    listMepSizes.Add(new MEPSize(8.0 / 12.0, 7.981 / 12.0, 8.625 / 12.0, true, true)); // 8
                    listMepSizes.Add(new MEPSize(10.0 / 12.0, 10.02 / 12.0, 10.75 / 12.0, true, true)); // 10
                    listMepSizes.Add(new MEPSize(12.0 / 12.0, 11.938 / 12.0, 12.75 / 12.0, true, true)); // 12
                } else {
                    // Metric nominals are millimetres divided by 304.8 to give feet, while inner
                    // and outer diameters reuse the inch values divided by 12. For example, DN50
                    // gives 50/304.8 ≈ 0.164 ft nominal and 2.067/12 ≈ 0.172 ft inner. DN90 and
                    // DN125 have no row in the imperial list.
                    listMepSizes.Add(new MEPSize(15.0 / 304.8, 0.622 / 12.0, 0.84 / 12.0, true, true)); // DN15
                    listMepSizes.Add(new MEPSize(20.0 / 304.8, 0.824 / 12.0, 1.05 / 12.0, true, true)); // DN20
                    listMepSizes.Add(new MEPSize(25.0 / 304.8, 1.049 / 12.0, 1.315 / 12.0, true, true)); // DN25
                    listMepSizes.Add(new MEPSize(32.0 / 304.8, 1.38 / 12.0, 1.66 / 12.0, true, true)); // DN32
                    listMepSizes.Add(new MEPSize(40.0 / 304.8, 1.61 / 12.0, 1.9 / 12.0, true, true)); // DN40
                    listMepSizes.Add(new MEPSize(50.0 / 304.8, 2.067 / 12.0, 2.375 / 12.0, true, true)); // DN50
                    listMepSizes.Add(new MEPSize(65.0 / 304.8, 2.469 / 12.0, 2.875 / 12.0, true, true)); // DN65
                    listMepSizes.Add(new MEPSize(80.0 / 304.8, 3.068 / 12.0, 3.5 / 12.0, true, true)); // DN80
                    listMepSizes.Add(new MEPSize(90.0 / 304.8, 3.548 / 12.0, 4.0 / 12.0, true, true)); // DN90
                    listMepSizes.Add(new MEPSize(100.0 / 304.8, 4.026 / 12.0, 4.5 / 12.0, true, true)); // DN100
                    listMepSizes.Add(new MEPSize(125.0 / 304.8, 5.047 / 12.0, 5.563 / 12.0, true, true)); // DN125
                    listMepSizes.Add(new MEPSize(150.0 / 304.8, 6.065 / 12.0, 6.625 / 12.0, true, true)); // DN150
                    listMepSizes.Add(new MEPSize(200.0 / 304.8, 7.981 / 12.0, 8.625 / 12.0, true, true)); // DN200
                    listMepSizes.Add(new MEPSize(250.0 / 304.8, 10.02 / 12.0, 10.75 / 12.0, true, true)); // DN250
                    listMepSizes.Add(new MEPSize(300.0 / 304.8, 11.938 / 12.0, 12.75 / 12.0, true, true)); // DN300
                }

                // The new segment combines the material, the schedule and the size list. Its Id
                // feeds the segment rule at the end of the method.
                pipeMaterial = PipeSegment.Create(doc, structuralPipeMaterial.Id, pipeScheduleType.Id, listMepSizes);
            }

            // Add the fittings to the pipe type
            FilteredElementCollector pipeFittingCollector = new FilteredElementCollector(doc).WhereElementIsElementType().OfCategory(BuiltInCategory.OST_PipeFitting);

            foreach (var addInPipeRouting in pipeRoutingInfo) {
                string key = addInPipeRouting.Key;
                PipeRoutingInfo value = addInPipeRouting.Value;

                Element fitting = this.findFitting(this.doc, ref pipeFittingCollector, value.rfaName, value.typeName);
                // A fitting that cannot be found even after loading adds no rule, so its group may
                // stay empty. No error is raised, and the caller still reports success.
                if (fitting != null) {
                    var ruleElbow = new RoutingPreferenceRule(fitting.Id, value.groupName);
                    // A bounded entry becomes a size range. For example, min 0.5/12 and max 2/12
                    // limit the fitting to 1/2 in through 2 in pipe, while 0 and 0 mean all sizes.
                    var criterion = value.min == 0 && value.max == 0 ? PrimarySizeCriterion.All() : new PrimarySizeCriterion(value.min, value.max);
                    // The segment range is widened to cover every found fitting. With the imperial
                    // threaded call (0.5/12 to 4/12) and an entry whose min and max are both 0,
                    // pipeMinSize becomes 0 and pipeMaxSize stays 4/12.
                    pipeMinSize = Math.Min(pipeMinSize, value.min);
                    pipeMaxSize = Math.Max(pipeMaxSize, value.max);
                    ruleElbow.AddCriterion(criterion);
                    rpm.AddRule(value.typ, ruleElbow);
                }
            }

            // The segment rule is added after the fitting rules and uses the range widened above.
            // pipeMaterial is the segment that was either found or built earlier in this method.
            var ruleSteel = new RoutingPreferenceRule(pipeMaterial.Id, "Steel pipe");
            var steelCriterion = new PrimarySizeCriterion(pipeMinSize, pipeMaxSize);
            ruleSteel.AddCriterion(steelCriterion);
            rpm.AddRule(RoutingPreferenceRuleGroupType.Segments, ruleSteel);

            // One commit covers the duplication, the rule clearing, any new schedule, material or
            // segment, and all rules.
            trans.Commit();

            return newPipeType;
        }

        /// <summary>
        /// Returns the first fitting symbol whose family name equals fittingName. When typeName is
        /// given, the symbol's own name must match it too. The search runs over the loaded symbols
        /// first and loads the family only on a miss.
        /// </summary>
        private Element findFitting(Document doc, ref FilteredElementCollector fittings, string fittingName, string typeName) {

            foreach (FamilySymbol fase in fittings) {
                if (fase.FamilyName != fittingName) {
                    continue;
                }
                // Without a type name, any symbol of the family is accepted, and the first one the
                // collector yields is returned.
                if (typeName == null) {
                    return fase;
                }
                if (typeName != null && fase.Name == typeName) {
                    return fase;
                }
            }


            // Load the family
            LoadFamily.loadFamily(doc, "Pipe", fittingName, null, false, true, true);

            // A fresh collector is built so that symbols added by the load are visited. Because
            // fittings is a ref parameter, the caller's collector is replaced as well.
            fittings = new FilteredElementCollector(doc).WhereElementIsElementType().OfCategory(BuiltInCategory.OST_PipeFitting);
            foreach (FamilySymbol fase in fittings) {
                if (fase.FamilyName != fittingName) {
                    continue;
                }
                if (typeName == null) {
                    return fase;
                }
                if (typeName != null && fase.Name == typeName) {
                    return fase;
                }
            }

            // Reached when the family still has no matching symbol after the load attempt. The
            // caller then skips that table entry.
            return null;
        }
    }
}
