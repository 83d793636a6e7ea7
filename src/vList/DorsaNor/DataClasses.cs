/*
 * Holds the data for pipe runs. Outlet describes a branch leaving a run at a distance from the
 * run's start, and PipeLine joins consecutive PipeObjects into one run. A PipeLine is created from
 * its first PipeObject and grows through Merge when CanMerge allows it. CanMerge requires an equal
 * diameter string, plus an equal type name when JALTATORData.BreakOnPipeType is set. Fittings are
 * recorded through AddElement or TryAddPassThru. Outlets are keyed by distance in a SortedList, so
 * enumerating them goes from the start of the run outward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using FenmeRia;
using DorsaNor;

namespace DorsaNor
{
    public class Outlet
    {
        /// <summary>
        /// Stays NOT_SET unless TryAddPassThru finds a matching outlet type for the connector.
        /// </summary>
        public ConnectedPipeUtils.OutletTypes OutletType = ConnectedPipeUtils.OutletTypes.NOT_SET;
        public double Diameter;
        public double Distance;
        public XYZ Direction;
        public Element ConnectsTo;
        public ConnectedPipeUtils.ConsumedPipe ConsumedPipe;
        public ConnectedPipeUtils.ConnectedElementGroup FakeTee;
        /// <summary>
        /// Gives an empty string when nothing is attached. A FamilyInstance gives "symbol name :
        /// instance name", and any other element gives its own name.
        /// </summary>
        public string connected_name
        {
            get
            {
                if (ConnectsTo == null)
                {
                    return "";
                } else
                {
                    // Compares the exact runtime type name, so only elements whose type is
                    // FamilyInstance itself take the symbol-and-instance form.
                    if (ConnectsTo.GetType().Name == "FamilyInstance")
                    {
                        FamilyInstance instance = (FamilyInstance)ConnectsTo;

                        return instance.Symbol.Name + " : " + instance.Name;
                    }

                    return ConnectsTo.Name;
                }
            }
        }

        /// <summary>
        /// Shifts the outlet along the run. Merge uses this to move outlets from the start of the
        /// added piece to their place on the joined line.
        /// </summary>
        internal void Adjust(double length)
        {
            this.Distance += length;
        }
    }

    public class PipeLine
    {
        public double Length;
        public string TypeName = "";
        public string Diameter = "";
        public double DiameterValue;
        public Element BaseElement;
        public XYZ Direction;
        public XYZ TraversalDirection;

        public ConnectedPipeUtils.ConnectedElementGroup FirstElement;

        public List<ConnectedPipeUtils.ConnectedElementGroup> Elements = new List<ConnectedPipeUtils.ConnectedElementGroup>();
        public List<ConnectedPipeUtils.ConnectedElementGroup> MaybeExtraElements = new List<ConnectedPipeUtils.ConnectedElementGroup>();
        public List<ConnectedPipeUtils.ConnectedElementGroup> ExtraElements = new List<ConnectedPipeUtils.ConnectedElementGroup>();
        public List<ConnectedPipeUtils.ConnectedElementGroup> BeginningElements = new List<ConnectedPipeUtils.ConnectedElementGroup>();

        public List<ConnectedPipeUtils.ConnectedElementGroup> StartElements = new List<ConnectedPipeUtils.ConnectedElementGroup>();

        /// <summary>
        /// Indices into Elements of the entries that were added as fittings.
        /// </summary>
        public List<int> FittingElements = new List<int>();
        public List<PipeObject> PipeObjects = new List<PipeObject>();
        /// <summary>
        /// Maps distance along the run to the outlets at that point. Several outlets may share one
        /// distance.
        /// </summary>
        public SortedList<double, List<Outlet>> Outlets = new SortedList<double, List<Outlet>>();
        public List<HangerData> Hangers = new List<HangerData>();

        /// <summary>
        /// Start elements are taken only when the object's element is the first element of its
        /// path, so only a line that begins a path carries them.
        /// </summary>
        public PipeLine(PipeObject po)
        {
            if (po.Element.Id() == po.Path.First.Id())
            {
                this.StartElements = po.Path.StartElements;
                if (po.Path.StartElements.Count > 0)
                {
                    this.FirstElement = po.Path.StartElements[0];
                }
            }

            this.BaseElement = po.Element.base_element;
            this.Length = po.Length;
            this.Direction = po.Element.Direction();
            this.TraversalDirection = po.TraversalDirection;
            this.TypeName = po.TypeName;
            this.Diameter = po.Diameter;
            this.DiameterValue = po.DiameterValue;
            this.Elements.Add(po.Element);

            this.ExtraElements.AddRange(po.ExtraElements);

            this.PipeObjects.Add(po);

            this.Hangers.AddRange(po.Hangers);

            // The line starts at distance 0 here, so the piece's outlet keys are copied unchanged.
            foreach (var pair in po.Outlets)
            {
                this.Outlets[pair.Key] = pair.Value;
            }
        }

        public override string ToString()
        {
            return "Length: " + this.Length.ToString() + " | Diameter: " + this.Diameter + " | Type: " + this.TypeName;
        }

        /// <summary>
        /// Appends a piece to the end of the run. For example, with Length 10 and an incoming
        /// outlet at 2, the outlet's Distance becomes 12 and its key becomes 12, and then Length
        /// grows by po.Length.
        /// </summary>
        public void Merge(PipeObject po)
        {
            foreach (var pair in po.Outlets)
            {
                pair.Value.ForEach((o) =>
                {
                    o.Adjust(this.Length);
                });

                this.Outlets[this.Length + pair.Key] = pair.Value;
            }

            this.Elements.Add(po.Element);

            this.ExtraElements.AddRange(po.ExtraElements);

            this.PipeObjects.Add(po);

            this.Hangers.AddRange(po.Hangers);

            this.Length += po.Length;
        }

        /// <summary>
        /// With BreakOnPipeType off, any type matches. With it on, TypeName must be equal.
        /// </summary>
        public bool IsSamePipeType(PipeObject po)
        {
            return (this.TypeName == po.TypeName && JALTATORData.BreakOnPipeType) || !JALTATORData.BreakOnPipeType;
        }

        /// <summary>
        /// Diameter is compared as its display string, not by DiameterValue.
        /// </summary>
        public bool CanMerge(PipeObject po)
        {
            return IsSamePipeType(po) && this.Diameter == po.Diameter;
        }

        public void AddElement(ConnectedPipeUtils.ConnectedElementGroup ceg, bool fitting=true)
        {
            if (fitting)
            {
                // The index is taken before the add, so it equals the new entry's position. For
                // example, with 3 elements the fitting is recorded at index 3.
                this.FittingElements.Add(this.Elements.Count);
            }
            this.Elements.Add(ceg);
        }

        /// <summary>
        /// Decides how the run continues through element toward nextElement. The results are
        /// NOPASSTHRU, NEWLINE for a branch that must start its own line, FAKETEE, or PASSTHRU.
        /// fakeTee is set for FAKETEE and also once the entry and exit connectors prove coincident,
        /// even when no outlets follow and NOPASSTHRU is returned.
        /// </summary>
        public PassThru TryAddPassThru(ConnectedPipeUtils.ConnectedElementGroup element, ConnectedPipeUtils.ConnectedElementGroup nextElement, out bool fakeTee)
        {
            // The constructor always adds one element, so Last() has a value on any constructed
            // line.
            long lastID = this.Elements.Last().Id();

            fakeTee = false;
            if(nextElement == null)
            {
                return PassThru.NOPASSTHRU;
            }

            List<Outlet> outlets = new List<Outlet>();

            // The element must touch the run's last element, or it cannot be passed through.
            if(!element.element_connector_map.ContainsKey(lastID))
            {
                return PassThru.NOPASSTHRU;
            }

            Connector lastConnection = element.element_connector_map[lastID];

            if(!element.element_connector_map.ContainsKey(nextElement.Id()))
            {
                return PassThru.NEWLINE;
            }

            //This is the connector on that object that connects to last object
            Connector nextConnection = element.element_connector_map[nextElement.Id()];

            // This uses the same three-way test as AutoList's fitting split: no aligned connector,
            // an aligned connector more than 0.00001 away, or a coincident one.
            if(ConnectorUtilities.connectorDirectionDiffers(lastConnection, nextConnection))
            {

                Connector alignedConnector = ConnectorUtilities.getAlignedConnector(element.base_element, nextConnection, false);
                if (alignedConnector == null)
                {
                    //No overlap
                    return PassThru.NEWLINE;
                }
                else if (nextConnection.Origin.DistanceTo(alignedConnector.Origin) > 0.00001)
                {
                    //End to End
                    return PassThru.NEWLINE;
                }
                else
                {
                    //Implement one straight fake tee
                    fakeTee = true;

                    return PassThru.FAKETEE;
                }
            }

            // The gap between the entry and exit connectors. A gap over 0.004 means the element is
            // not a pass-through.
            double lastDistanceToNow = lastConnection.Origin.DistanceTo(nextConnection.Origin);
            double distance = this.Length + lastDistanceToNow;

            if(lastDistanceToNow > 0.004)
            {
                return PassThru.NOPASSTHRU;
            }

            fakeTee = true;

            bool VikingItem = element.IsViking;
            ConnectedPipeUtils.VikingOutletData outletData = element.GetOutletData();

            // Each End connector other than entry and exit whose direction differs from the entry
            // becomes an outlet.
            foreach (int index in element.connector_map[ConnectorType.End])
            {
                Connector connection = element.connectors[index];

                if((lastConnection.Id != connection.Id) && (nextConnection.Id != connection.Id) && ConnectorUtilities.connectorDirectionDiffers(lastConnection, connection))
                {
                    // The outlet's Distance is the run's current Length plus its offset from the
                    // entry connector.
                    double distanceFromBase = ConnectorUtilities.getDefiniteConnectorDistance(lastConnection, connection);
                    Outlet outlet = new Outlet();
                    // The diameter starts from this connector and is replaced by the attached
                    // connector's diameter when something is attached.
                    outlet.Diameter = connection.Radius * 2;
                    outlet.FakeTee = element;
                    outlet.Distance = this.Length + distanceFromBase;
                    outlet.Direction = connection.CoordinateSystem.BasisZ;

                    Connector attatchedTo = element.connector_to_next_connector_map[index];
                    if(attatchedTo != null)
                    {
                        outlet.ConnectsTo = attatchedTo.Owner;
                        outlet.Diameter = attatchedTo.Radius * 2;

                        outlet.ConsumedPipe = ConnectedPipeUtils.getPathsToPipes(attatchedTo.Owner, (attatchedTo));
                    }
                    
                    if(VikingItem)
                    {
                        // Connector ids 3 to 7 are matched to outlet slots A to D from the
                        // family's outlet data. A POL on slot A at id 4 is checked first. Where
                        // the family gives no outlet type, the default NOT_SET is kept.
                        if (connection.Id == 4 && outletData.OutletA == ConnectedPipeUtils.OutletTypes.POL)
                        {
                            outlet.OutletType = ConnectedPipeUtils.OutletTypes.POL;
                        } else if (connection.Id == 3)
                        {
                            if (outletData.OutletA != ConnectedPipeUtils.OutletTypes.NO_OUTLET)
                            {
                                outlet.OutletType = outletData.OutletA;
                            }
                        } else if(connection.Id == 4)
                        {
                            if (outletData.OutletA != ConnectedPipeUtils.OutletTypes.NO_OUTLET)
                            {
                                outlet.OutletType = outletData.OutletA;
                            }
                        } else if (connection.Id == 5)
                        {
                            if (outletData.OutletB != ConnectedPipeUtils.OutletTypes.NO_OUTLET)
                            {
                                outlet.OutletType = outletData.OutletB;
                            }
                        } else if (connection.Id == 6)
                        {
                            if (outletData.OutletC != ConnectedPipeUtils.OutletTypes.NO_OUTLET)
                            {
                                outlet.OutletType = outletData.OutletC;
                            }
                        } else if (connection.Id == 7)
                        {
                            if (outletData.OutletD != ConnectedPipeUtils.OutletTypes.NO_OUTLET)
                            {
                                outlet.OutletType = outletData.OutletD;
                            }
                        }
                    }

                    outlets.Add(outlet);
                }
            }

            // Collected outlets are filed under their distances, and Length advances by the gap.
            // For example, 12.0 plus 0.003 gives 12.003.
            if (outlets.Count > 0)
            {
                foreach (var outlet in outlets)
                {
                    if (!this.Outlets.ContainsKey(outlet.Distance))
                    {
                        this.Outlets[outlet.Distance] = new List<Outlet>();
                    }

                    this.Outlets[outlet.Distance].Add(outlet);
                }

                this.Length = distance;

                return PassThru.PASSTHRU;
            }
            else
            {
                // Without any side outlet the element is not a pass-through, and Length is left
                // unchanged.
                return PassThru.NOPASSTHRU;
            }
        }
    }
}
