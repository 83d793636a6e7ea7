/*
 * Holds one nozzle's data (node ids, spray angle, part number, diameter, room and space text) plus
 * two error-message strings, and one static shared instance.
 */
using System.CodeDom.Compiler;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using System.Windows.Forms;
using MsgBox = BelsaVia.MsgBox;
using ZenbeRel;
using Page = System.Windows.Controls.Page;
using CleanAgentAssistant;
using xDesignManagerData;
using Visibility = System.Windows.Visibility;
using BelsaVia;


namespace xWizard
{
	public class NozzleInfo
	{
        public long NozzleNodeId { get; set; }
        public long SprayAngle { get; set; }
        public long PartNumber { get; set; }
        public long Diameter { get; set; }
        public string RoomPart { get; set; }
        /// <summary>
        /// Description starts as an empty string, while Room and Space start null; those three can
        /// only be set from within the same assembly.
        /// </summary>
        public string Description { get; internal set; } = "";
        public string Room { get; internal set; }
        public string Space { get; internal set; }
        public long NozzleNode { get; set; }
        public long StartNode { get; set; }

		public string errorMessage = "";
		public string errorMessageSpray = "";

		/// <summary>
		/// One process-wide instance, so any write to it is seen by every reader of
		/// NozzleInfo.Info.
		/// </summary>
		public static NozzleInfo Info = new NozzleInfo();
	}
}
