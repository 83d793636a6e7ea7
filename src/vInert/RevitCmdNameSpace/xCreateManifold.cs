/*
 * Places a manifold family instance chosen by type name, then pipes it once the user has put it in
 * the model. process picks an offset from the pipe size, loads the family symbol, subscribes to
 * DocumentChanged and Idling, and posts a placement request. OnDocumentChanged collects every
 * added element id. The first Idling call unsubscribes both handlers and runs draw_manifold for
 * each added family instance whose name equals typeName. draw_manifold reads the fields process
 * filled in, lays a header parallel to the instance's connectors with a drop at each connector,
 * and joins everything with direct connections, transition fittings, elbows and tees, so process
 * must run before either handler fires.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaVia;
using FenmeRia;
using xWizard;

namespace RevitCmdNameSpace
{
    public class xCreateManifold
    {
        #region Revit Version
        public UIDocument Uidoc { get; }
        public UIApplication Uiapp { get; }
        public Autodesk.Revit.ApplicationServices.Application App { get; }

        public bool bMetric { get; }
        #endregion

        /// <summary>
        /// Stores the document, application handles and unit flag; the unit flag is passed on when
        /// draw_manifold creates the clean-agent pipe system.
        /// </summary>
        public xCreateManifold(Document doc, Autodesk.Revit.ApplicationServices.Application app, UIApplication uiapp, bool isMetric)
        {
            this.Doc = doc;
            this.App = app;
            this.Uiapp = uiapp;
            this.bMetric = isMetric;
        }

        /// <summary>
        /// Works in two phases inside one transaction: first it creates all header and drop pipes
        /// while collecting their connectors into three lists, then it joins those connectors by
        /// matching their positions within 0.001.
        /// </summary>
        private void draw_manifold()
        {
            // The offset from process is divided by 12 before it is used as a model length. For
            // example, size 3 with a container offset of 0 gives 9, which becomes 0.75.
            double containerOffsetLength_ = manifoldOffsetLength / 12;

            // For sizes other than 2, process moves the " LF " marker out of typeName and into
            // shortName, so both fields are checked. Negating the offset and the nipple length
            // puts the header and nipples on the opposite side of HandOrientation.
            if (typeName.Contains(" LF ") || shortName.Contains("LF"))
            {
                containerOffsetLength_ = containerOffsetLength_ * -1;
                manifoldSideShortNipple = -Math.Abs(manifoldSideShortNipple);
            }

            // If no clean-agent pipe system element comes back, the method ends with nothing
            // created.
            Element cleanagentNozzle = new CreatePipeRoutingTable(Doc, this.bMetric).createPipeCleanAgent();
            if (cleanagentNozzle == null) return;

            // Frequently used values
            ElementId cleanAgentId = cleanagentNozzle.Id;
            ElementId pipeTypeId = GetPipeSystemType.get(Doc);
            ElementId levelId = elementContainer.LevelId;

            // This iterator variable is reused later to walk the connectors of each new pipe.
            ConnectorSetIterator connectorSetIterator = elementContainer.MEPModel.ConnectorManager.Connectors.ForwardIterator();
            // Keys are connector Ids and values are their origins; the pipe loop reads these keys
            // as consecutive integers.
            Dictionary<int, XYZ> startNodes = new Dictionary<int, XYZ>();
            List<Connector> tapConnectors = new List<Connector>();
            List<Connector> baseConnectors = new List<Connector>();
            List<Connector> horisonalConnectors = new List<Connector>();
            List<Connector> verticalConnectors = new List<Connector>();
            // Only a size of exactly 4 switches on this family parameter, in its own committed
            // transaction before any pipe exists. LookupParameter's result is used without a null
            // check, so the family must define the parameter.
            if(manifoldPipeSize == 4)
            {
                Transaction tr1 = new Transaction(Doc, "Manifold Creation set manifoldPipeSize");
                tr1.Start();
                elementContainer.LookupParameter("4InchManifold").Set(1);
                tr1.Commit();
            }

            // Every connector of the placed instance becomes a node, and the connector itself is
            // kept for the first connection pass.
            while (connectorSetIterator.MoveNext())
            {
                Connector current = (Connector)connectorSetIterator.Current;
                startNodes[current.Id] = current.Origin;
                tapConnectors.Add(current);
            }
            Transaction transaction = new Transaction(Doc, "Manifold Creation");
            transaction.Start();
            // create pipes
            for (int i = 1; i < startNodes.Count; i++)
            {
                // Pass i builds the header segment from node i to node i+1 and the drop at node i.
                // Keys 1 through Count are read, so connector Ids must run from 1 without gaps;
                // otherwise the lookup throws and the catch rolls back. For example, four
                // connectors give passes 1 to 3, three header segments, and the last pass adds the
                // fourth drop.
                try
                {
                    // Both header ends are shifted from their nodes along HandOrientation by the
                    // signed offset.
                    XYZ start = startNodes[i].Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_));
                    XYZ end = startNodes[i + 1].Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_));
                    Pipe newPipe2 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, start, end);
                    // The header diameter is the pipe size divided by 12; for example, 2.5 gives
                    // about 0.208.
                    double diameter = manifoldPipeSize / 12;
                    newPipe2.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                    // Header connectors go into baseConnectors for the elbow and tee pass.
                    connectorSetIterator = newPipe2.ConnectorManager.Connectors.ForwardIterator();
                    while (connectorSetIterator.MoveNext())
                    {
                        baseConnectors.Add((Connector)connectorSetIterator.Current);
                    }
                    // Above size 2, a drop is two pipes. A nipple at the container connection size
                    // runs from the node along HandOrientation, then a header-size pipe runs from
                    // the nipple end to the header. Nipple connectors go into horisonalConnectors
                    // and the header-size piece into verticalConnectors, so a transition fitting
                    // can later join them where they meet.
                    if (manifoldPipeSize > 2)
                    {
                        Pipe newPipe1 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, startNodes[i], startNodes[i].Add(elementContainer.HandOrientation.Multiply(manifoldSideShortNipple)));
                        Pipe newPipe3 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, startNodes[i].Add(elementContainer.HandOrientation.Multiply(manifoldSideShortNipple)), startNodes[i].Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_)));
                        newPipe3.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                        diameter = container_connection_size;
                        newPipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                        connectorSetIterator = newPipe3.ConnectorManager.Connectors.ForwardIterator();
                        while (connectorSetIterator.MoveNext())
                        {
                            verticalConnectors.Add((Connector)connectorSetIterator.Current);
                        }
                        connectorSetIterator = newPipe1.ConnectorManager.Connectors.ForwardIterator();
                        while (connectorSetIterator.MoveNext())
                        {
                            horisonalConnectors.Add((Connector)connectorSetIterator.Current);
                        }
                    }
                    else
                    {
                        // At size 2 or less, one connection-size pipe runs straight from the node
                        // to the header, and its connectors count as vertical.
                        Pipe newPipe1 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, startNodes[i], startNodes[i].Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_)));
                        diameter = container_connection_size;
                        newPipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                        connectorSetIterator = newPipe1.ConnectorManager.Connectors.ForwardIterator();
                        while (connectorSetIterator.MoveNext())
                        {
                            verticalConnectors.Add((Connector)connectorSetIterator.Current);
                        }
                    }
                    // The last pass also handles node i+1, which no later pass would reach.
                    if (i == startNodes.Count - 1)
                    {
                        // Line.Direction has unit length, so length is 1 and the extension runs
                        // from the last header point to a point two model units further along the
                        // header direction.
                        if (end_exit)
                        {
                            XYZ direction = ((Line)((LocationCurve)newPipe2.Location).Curve).Direction;
                            double length = direction.GetLength();
                            XYZ newEnd = startNodes[i + 1].Add(direction.Multiply(length * 2));
                            newPipe2 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, startNodes[i + 1].Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_)), newEnd.Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_)));
                            diameter = manifoldPipeSize / 12;
                            newPipe2.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                            connectorSetIterator = newPipe2.ConnectorManager.Connectors.ForwardIterator();
                            while (connectorSetIterator.MoveNext())
                            {
                                baseConnectors.Add((Connector)connectorSetIterator.Current);
                            }
                        }
                        // Add vertical pipes for the last node
                        if (manifoldPipeSize > 2)
                        {
                            Pipe newPipe1 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, startNodes[i + 1], startNodes[i + 1].Add(elementContainer.HandOrientation.Multiply(manifoldSideShortNipple)));
                            Pipe newPipe3 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, startNodes[i + 1].Add(elementContainer.HandOrientation.Multiply(manifoldSideShortNipple)), startNodes[i + 1].Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_)));
                            newPipe3.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                            diameter = container_connection_size;
                            newPipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                            connectorSetIterator = newPipe3.ConnectorManager.Connectors.ForwardIterator();
                            while (connectorSetIterator.MoveNext())
                            {
                                verticalConnectors.Add((Connector)connectorSetIterator.Current);
                            }
                            connectorSetIterator = newPipe1.ConnectorManager.Connectors.ForwardIterator();
                            while (connectorSetIterator.MoveNext())
                            {
                                horisonalConnectors.Add((Connector)connectorSetIterator.Current);
                            }
                        }
                        else
                        {
                            Pipe newPipe1 = Pipe.Create(Doc, pipeTypeId, cleanAgentId, levelId, startNodes[i + 1], startNodes[i + 1].Add(elementContainer.HandOrientation.Multiply(containerOffsetLength_)));
                            diameter = container_connection_size;
                            newPipe1.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM).Set(diameter);
                            connectorSetIterator = newPipe1.ConnectorManager.Connectors.ForwardIterator();
                            while (connectorSetIterator.MoveNext())
                            {
                                verticalConnectors.Add((Connector)connectorSetIterator.Current);
                            }
                        }
                    }
                }
                catch
                {
                    // A failure in any pass undoes everything created in this transaction,
                    // including earlier passes, and surfaces as a generic
                    // InvalidOperationException.
                    transaction.RollBack();
                    throw new System.InvalidOperationException("Error during manifold creation");
                }
            }

            // The joining phase shares the pipe transaction. On failure it rolls back only if the
            // transaction is still started, then rethrows the original exception.
            try
            {
            // Connect all the tap connectors to the pipes starting at them
            foreach (Connector current in tapConnectors)
            {
                // Each container connector is matched by position against nipple connectors above
                // size 2, or against drop connectors otherwise.
                List<Connector> beamHeaderConnectorsNear = new List<Connector>();
                if(manifoldPipeSize > 2)
                {
                    foreach (Connector current2 in horisonalConnectors)
                    {
                        if (current2.Origin.DistanceTo(current.Origin) < 0.001)
                        {
                            beamHeaderConnectorsNear.Add(current2);
                        }
                    }
                }
                else
                {
                    foreach (Connector current2 in verticalConnectors)
                    {
                        if (current2.Origin.DistanceTo(current.Origin) < 0.001)
                        {
                            beamHeaderConnectorsNear.Add(current2);
                        }
                    }
                }

                // A single match is connected directly. Otherwise the nearest of the matches is
                // taken; with no match, connector stays null and the throw is caught by the outer
                // catch, which rolls back.
                if (beamHeaderConnectorsNear.Count == 1)
                {
                    current.ConnectTo(beamHeaderConnectorsNear[0]);
                }
                else
                {
                    double num = -1.0;
                    Connector connector = null;
                    for (int k = 0; k < beamHeaderConnectorsNear.Count; k++)
                    {
                        double num2 = beamHeaderConnectorsNear[k].Origin.DistanceTo(current.Origin);
                        if ((num2 < num) || (num < 0.0))
                        {
                            connector = beamHeaderConnectorsNear[k];
                            num = num2;
                        }
                    }
                    if (connector != null)
                    {
                        current.ConnectTo(connector);
                    }
                    else
                    {
                        throw new System.InvalidOperationException("Error at side connector");
                    }
                }
            }

            // Connect all the horizontal short nipples to the vertical pipe
            if (manifoldPipeSize > 2)
            {
                // A nipple and its header-size piece meet at the nipple end with different
                // diameters, so they are joined by a transition fitting. A nipple connector with
                // no match is skipped without error; for example, the nipple end at the container
                // connector has no vertical pipe there.
                foreach (Connector current in horisonalConnectors)
                {
                    List<Connector> beamHeaderConnectorsNear = new List<Connector>();
                    foreach (Connector current2 in verticalConnectors)
                    {
                        if (current2.Origin.DistanceTo(current.Origin) < 0.001)
                        {
                            beamHeaderConnectorsNear.Add(current2);
                        }
                    }
                    if (beamHeaderConnectorsNear.Count == 1)
                    {
                        Doc.Create.NewTransitionFitting(current, beamHeaderConnectorsNear[0]);
                    }
                    else
                    {
                        double num = -1.0;
                        Connector connector = null;
                        for (int k = 0; k < beamHeaderConnectorsNear.Count; k++)
                        {
                            double num2 = beamHeaderConnectorsNear[k].Origin.DistanceTo(current.Origin);
                            if ((num2 < num) || (num < 0.0))
                            {
                                connector = beamHeaderConnectorsNear[k];
                                num = num2;
                            }
                        }
                        if (connector != null)
                        {
                            try
                            {
                                Doc.Create.NewTransitionFitting(current, connector);
                            }
                            catch(System.Exception ex)
                            {
                                throw new System.InvalidOperationException("Error at side connector. " + ex.Message);
                            }
                        }
                    }
                }
            }
            // Create elbow and tee fittings on the header
            foreach (Connector current in baseConnectors)
            {
                // For each header connector, l_start gathers free connectors of other header
                // segments at the same point, and base_ gathers free drop connectors there.
                List<Connector> l_start = new List<Connector>();
                List<Connector> base_ = new List<Connector>();
                FamilyInstance familyInstance = null;
                foreach (Connector j in baseConnectors)
                {
                    if (current.Origin.DistanceTo(j.Origin) < 0.001 & !j.IsConnected && !j.Owner.Id.Equals(current.Owner.Id))
                    {
                        l_start.Add(j);
                    }
                }
                foreach (Connector j in verticalConnectors)
                {
                    if (current.Origin.DistanceTo(j.Origin) < 0.001)
                    {
                        if (!j.IsConnected)
                            base_.Add(j);
                    }
                }
                // No neighbouring segment and one drop marks the header's end, which gets an
                // elbow; one of each marks an inner node, which gets a tee. Once a fitting is made
                // its connectors report IsConnected, so the second header connector at that node
                // finds no free partners and no duplicate fitting is made. With end_exit, the last
                // node has two segments and gets a tee.
                if (1 > l_start.Count && base_.Count == 1)
                {
                    familyInstance = Doc.Create.NewElbowFitting(current, base_[0]);
                }
                else if (l_start.Count == 1 && base_.Count == 1)
                {
                    familyInstance = Doc.Create.NewTeeFitting(l_start[0], current, base_[0]);
                }
                if (familyInstance != null)
                {
                    // Each new fitting gets the same fixed text in its Mark parameter.
                    familyInstance.get_Parameter(BuiltInParameter.ALL_MODEL_MARK).Set("Zenvizo manifold");
                }
            }
            // Pipes and fittings are committed together, so a failure anywhere leaves none of them
            // in the model.
            transaction.Commit();
            }
            catch
            {
                if (transaction.GetStatus() == TransactionStatus.Started)
                    transaction.RollBack();
                throw;
            }
        }
        /// <summary>
        /// Records every element added while subscribed, including unrelated ones; OnIdling filters
        /// them by type and name.
        /// </summary>
        void OnDocumentChanged(object sender, DocumentChangedEventArgs e)
        {
            foreach (ElementId elementId in e.GetAddedElementIds())
            {
                added_elements.Add(elementId);
            }
        }
        /// <summary>
        /// Both handlers are removed first. This makes the method run once, and the commits inside
        /// draw_manifold then add nothing to added_elements while it is being enumerated.
        /// </summary>
        void OnIdling(object sender, IdlingEventArgs e)
        {
            Uiapp.Idling -= new EventHandler<IdlingEventArgs>(OnIdling);
            App.DocumentChanged -= new EventHandler<DocumentChangedEventArgs>(OnDocumentChanged);
            foreach (ElementId elementId2 in added_elements)
            {
                Element element = Doc.GetElement(elementId2);
                // The full type name is compared as a string, so only exact FamilyInstance objects
                // pass. Name is compared with typeName, which for sizes other than 2 is the name
                // with its facing marker removed.
                if (element != null && element.GetType().ToString().Equals("Autodesk.Revit.DB.FamilyInstance") && element.Name == this.typeName)
                {
                    try
                    {
                        // draw_manifold reads this field rather than taking a parameter, so it
                        // must be set first.
                        elementContainer = (FamilyInstance)element;
                        draw_manifold();
                    }
                    catch (Exception ex)
                    {
                        // Failures are logged and not rethrown, so later matches are still piped
                        // and the wizard step below still runs.
                        BelsaVia.log.warn(BelsaVia.log.eApp.Storz, "DrawManifold() failed: Error:" + ex.Message);
                    }
                }
            }
            if (this.isFromWizard)
                xWizardFrame.goToPage(xWizardFrame.eWizardPage.Page5_Nozzle);
        }
        /// <summary>
        /// Returns 1 if the family symbol cannot be loaded and 0 once placement is posted; pipes
        /// appear only after the user places the instance and Revit goes idle. For example, size 3
        /// with containerOffsetLength 1.5 gives manifoldOffsetLength 10.5.
        /// </summary>
        public int process(string typeName_, double manifoldPipeSize_, double containerOffsetLength, bool isFromWizard = true)
        {
            this.isFromWizard = isFromWizard;
            manifoldPipeSize = manifoldPipeSize_;
            // This is reset on each call because draw_manifold may have negated it for a
            // left-facing type.
            manifoldSideShortNipple = 0.22916666666666666;
            // The switch compares exact double values, so any other size, such as 1.5, takes the
            // default of 12.
            switch (manifoldPipeSize)
            {
                case 4:
                    manifoldOffsetLength = 8.5;
                    break;
                case 3:
                    manifoldOffsetLength = 9;
                    break;
                case 2.5:
                    manifoldOffsetLength = 9.25;
                    break;
                case 2:
                    manifoldOffsetLength = 5.125;
                    break;
                default:
                    manifoldOffsetLength = 12;
                    break;
            }
            manifoldOffsetLength = manifoldOffsetLength + containerOffsetLength;
            // Clearing the list keeps ids from an earlier run from being piped again.
            this.added_elements.Clear();
            //Generate long and short sided manifolds for fabrication
            if (manifoldPipeSize == 2)
            {
                typeName = typeName_;
            }
            else
            {
                // For example, "Manifold LF 3" has " LF " at index 8. Removing three characters
                // gives "Manifold 3", and shortName becomes " Short LF". A match at index 0, or no
                // match, leaves typeName and shortName with their earlier values.
                foreach (var j in this.facing)
                {
                    int index = typeName_.IndexOf(j);
                    if (index > 0)
                    {
                        typeName = typeName_.Remove(index, 3);
                        shortName = " Short " + j.Trim();
                    }
                }
            }
            // The family file name is the configured base name plus shortName. shortName is not
            // reset here, so at size 2 it keeps its value from an earlier call, which is empty on
            // the first call.
            FamilySymbol familySymbol = LoadFamily.loadFamilySymbol(Doc, "CleanAgent", typeName, configNameSpace.configRevit.OBNENIAManifoldFamilyName + this.shortName + ".rfa");
            if (familySymbol == null) return 1;
            this.App.DocumentChanged += new EventHandler<DocumentChangedEventArgs>(this.OnDocumentChanged);
            this.Uiapp.Idling += new EventHandler<IdlingEventArgs>(this.OnIdling);
            // Placement is handed to the user and this call returns at once; the subscriptions
            // above carry the work on.
            this.Uiapp.ActiveUIDocument.PostRequestForElementTypePlacement(familySymbol);
            return 0;
        }

        private bool isFromWizard = false;
        private double manifoldPipeSize = 0;
        private double manifoldOffsetLength = 0;
        /// <summary>
        /// Nipple length along HandOrientation; it is negative for left-facing types.
        /// </summary>
        private double manifoldSideShortNipple = 0;
        private string typeName = "";
        private string shortName = "";
        /// <summary>
        /// Markers are matched with their surrounding spaces, but only the leading space and the
        /// two letters are removed.
        /// </summary>
        private readonly List<string> facing = new List<string>()
        {
            " LF ",
            " RF "
        };
        /// <summary>
        /// Ids added between posting the placement and the first idle call.
        /// </summary>
        private List<ElementId> added_elements = new List<ElementId>();
        /// <summary>
        /// Diameter given to nipples and to single-pipe drops.
        /// </summary>
        private double container_connection_size = 0.16666666666666666;
        /// <summary>
        /// Instance currently being piped, set by OnIdling before each draw_manifold call.
        /// </summary>
        private FamilyInstance elementContainer = null;
        private Document Doc = null;
        /// <summary>
        /// Turns on the header extension past the last node; it is set to true here.
        /// </summary>
        private bool end_exit = true;
    }
}
