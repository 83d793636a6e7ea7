// Stand-in for Revit's command attributes: how Revit opens transactions and regenerates the model
// for an external command or application. The runner reads none of them.
using System;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Automatic, Manual, ReadOnly }

    public enum RegenerationOption { Automatic, Manual }

    public enum JournalingMode { UsingCommandData, NoCommandData }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { Mode = mode; }

        public TransactionMode Mode { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { Option = option; }

        public RegenerationOption Option { get; }
    }

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public class JournalingAttribute : Attribute
    {
        public JournalingAttribute(JournalingMode mode) { Mode = mode; }

        public JournalingMode Mode { get; }
    }
}
