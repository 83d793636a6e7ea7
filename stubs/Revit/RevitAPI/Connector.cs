// Stand-in for Revit's MEP connectors: each pipe end or fitting port is a connector that can be
// joined to another; the connector manager of an element lists them, used or not.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public enum ConnectorType { Invalid = 0, End = 1, Curve = 2, Physical = 3, Reference = 4, Logical = 8 }

    public enum ConnectorProfileType { Invalid = -1, Round = 0, Rectangular = 1, Oval = 2 }

    public class Connector
    {
        private readonly Func<Transform> frame;
        private readonly Func<double> radius;
        internal readonly List<Connector> refs = new List<Connector>();

        internal Connector(ConnectorManager manager, int id, ConnectorType type, Func<Transform> frame, Func<double> radius)
        {
            ConnectorManager = manager;
            Id = id;
            ConnectorType = type;
            this.frame = frame;
            this.radius = radius;
        }

        public int Id { get; }
        public ConnectorManager ConnectorManager { get; }
        public Element Owner => ConnectorManager.Owner;
        public ConnectorType ConnectorType { get; }
        public ConnectorProfileType Shape { get; internal set; } = ConnectorProfileType.Round;

        /// <summary>The connector's placement; its Z axis points out of the element.</summary>
        public Transform CoordinateSystem => frame();
        public XYZ Origin => frame().Origin;
        public double Radius => radius();
        public string Description { get; internal set; } = "";

        public bool IsConnected => refs.Count > 0;
        public bool IsValidObject => Owner.IsValidObject;
        public ConnectorSet AllRefs => new ConnectorSet(refs.ToList());
        /// <summary>Family parameters that drive this connector's properties.</summary>
        internal Dictionary<ElementId, ElementId> AssociatedParameters { get; } = new Dictionary<ElementId, ElementId>();

        public bool IsConnectedTo(Connector connector) => refs.Contains(connector);

        public void ConnectTo(Connector connector)
        {
            if (connector == this || connector.Owner == Owner) throw new Exceptions.ArgumentException("A connector cannot connect to its own element.");
            if (IsConnectedTo(connector)) return;
            refs.Add(connector);
            connector.refs.Add(this);
        }

        public void DisconnectFrom(Connector connector)
        {
            if (!IsConnectedTo(connector)) throw new Exceptions.ArgumentException("The connectors are not connected.");
            refs.Remove(connector);
            connector.refs.Remove(this);
        }

        internal void DisconnectAll()
        {
            foreach (Connector other in refs.ToList()) DisconnectFrom(other);
        }

        public MEPFamilyConnectorInfo GetMEPConnectorInfo() => new MEPFamilyConnectorInfo(this);

        public override string ToString() => Owner.Id + ":" + Id;
    }

    public class MEPFamilyConnectorInfo
    {
        private readonly Connector connector;

        internal MEPFamilyConnectorInfo(Connector connector) { this.connector = connector; }

        public ElementId GetAssociateFamilyParameterId(ElementId parameterId) =>
            connector.AssociatedParameters.TryGetValue(parameterId, out ElementId id) ? id : ElementId.InvalidElementId;
    }

    public class ConnectorManager
    {
        internal readonly List<Connector> list = new List<Connector>();

        internal ConnectorManager(Element owner) { Owner = owner; }

        internal Element Owner { get; }
        public ConnectorSet Connectors => new ConnectorSet(list.ToList());
        public ConnectorSet UnusedConnectors => new ConnectorSet(list.Where(c => !c.IsConnected).ToList());
        public bool IsValidObject => Owner.IsValidObject;

        internal Connector Add(ConnectorType type, Func<Transform> frame, Func<double> radius, int id = -1)
        {
            var connector = new Connector(this, id >= 0 ? id : list.Count == 0 ? 0 : list.Max(c => c.Id) + 1, type, frame, radius);
            list.Add(connector);
            return connector;
        }

        internal Connector Find(int id) => list.FirstOrDefault(c => c.Id == id);

        public Connector Lookup(int index) => Find(index) ?? throw new Exceptions.ArgumentException("There is no connector " + index + ".");
    }

    public class ConnectorSet : IEnumerable
    {
        private readonly List<Connector> connectors;

        internal ConnectorSet(List<Connector> connectors) { this.connectors = connectors; }

        public int Size => connectors.Count;
        public bool IsEmpty => connectors.Count == 0;
        public ConnectorSetIterator ForwardIterator() => new ConnectorSetIterator(connectors);
        public IEnumerator GetEnumerator() => connectors.GetEnumerator();
    }

    public class ConnectorSetIterator : IEnumerator
    {
        private readonly List<Connector> connectors;
        private int index = -1;

        internal ConnectorSetIterator(List<Connector> connectors) { this.connectors = connectors; }

        public object Current => connectors[index];
        public bool MoveNext() => ++index < connectors.Count;
        public void Reset() => index = -1;
    }

    /// <summary>The MEP side of a family instance: its connectors.</summary>
    public class MEPModel
    {
        internal MEPModel(Element owner) { ConnectorManager = new ConnectorManager(owner); }

        public ConnectorManager ConnectorManager { get; }
    }

    public class MechanicalFitting : MEPModel
    {
        internal MechanicalFitting(Element owner, PartType partType) : base(owner) { PartType = partType; }

        public PartType PartType { get; }
    }

    public enum PartType
    {
        Undefined = 0, Normal = 1, DuctMounted = 2, JunctionBox = 3, AttachesTo = 4, BreaksInto = 5,
        Elbow = 6, Transition = 7, Tee = 8, Cross = 9, Cap = 10, TapPerpendicular = 11, TapAdjustable = 12,
        Offset = 13, Union = 14, SpudPerpendicular = 15, SpudAdjustable = 16, ValveNormal = 17,
        ValveBreaksInto = 18, MultiPort = 19, TransitionCap = 20, FlangeAssemblyTwoPiece = 21, Flange = 22, Plug = 23, SolidConnectInUse = 24,
    }
}
