// Stand-in for more of Revit's UI API: posting a built-in or add-in command.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.UI
{
    public enum PostableCommand { FilledRegion = 33023, DetailLine = 32897 }

    /// <summary>A command the user could run from Revit's ribbon, by name or built-in id.</summary>
    public class RevitCommandId
    {
        private RevitCommandId(string name) { Name = name; }

        public string Name { get; }

        public static RevitCommandId LookupPostableCommandId(PostableCommand postableCommand) => new RevitCommandId("ID_" + postableCommand);
        public static RevitCommandId LookupCommandId(string name) => new RevitCommandId(name);
    }

    public partial class UIApplication
    {
        internal List<RevitCommandId> Posted { get; } = new List<RevitCommandId>();

        /// <summary>Revit runs a posted command once the add-in's code returns; the stand-in records it.</summary>
        public void PostCommand(RevitCommandId commandId)
        {
            if (Posted.Count > 0) throw new Exceptions.InvalidOperationException("A command is posted already.");
            Posted.Add(commandId);
            Console.WriteLine("[command] " + commandId.Name + " posted");
        }
    }
}
