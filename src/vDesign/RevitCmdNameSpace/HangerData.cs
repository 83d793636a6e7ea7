/*
 * Holds one pipe/hanger pairing: the pipe and hanger ids, pipe diameter, rod length and
 * tight-to-pipe flag, with optional family and type names. A separate exception type carries
 * hanger placement failures, optionally wrapping the cause.
 */
using System;
using System.Runtime.ConstrainedExecution;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.UI;
using BelsaVia;
using FenmeRia;
using ZenbeRel;

namespace RevitCmdNameSpace {
    public class HangerData {
        public long PipeID;
        public long HangerID;
        /// <summary>
        /// Family and type names default to empty strings, so the shorter constructor leaves them
        /// non-null.
        /// </summary>
        public string FamilyName = "";
        public string TypeName = "";
        public double PipeDiameter;
        public double RodLength;
        /// <summary>
        /// The three trapeze fields are set by neither constructor and stay 0 until assigned
        /// directly.
        /// </summary>
        public double TrapezeRodLength1;
        public double TrapezeRodLength2;
        public double TrapezeLength;
        public bool TightToPipe;

        public HangerData(long pipeID, long hangerID, double pipeDiameter, double rodLength, bool tightToPipe) {
            PipeID = pipeID;
            HangerID = hangerID;
            PipeDiameter = pipeDiameter;
            RodLength = rodLength;
            TightToPipe = tightToPipe;
        }
        public HangerData(long pipeID, long hangerID, double pipeDiameter, double rodLength, string familyName, string typeName, bool tightToPipe) {
            PipeID = pipeID;
            HangerID = hangerID;
            PipeDiameter = pipeDiameter;
            RodLength = rodLength;
            FamilyName = familyName;
            TypeName = typeName;
            TightToPipe = tightToPipe;
        }
    }

    /// <summary>
    /// The three constructors follow the usual exception pattern: no arguments, a message, or a
    /// message plus the inner exception that caused the failure.
    /// </summary>
    public class HangerPlacementException : System.Exception {
        public HangerPlacementException() {
        }

        public HangerPlacementException(string message)
            : base(message) {
        }

        public HangerPlacementException(string message, System.Exception inner)
            : base(message, inner) {
        }
    }
}
