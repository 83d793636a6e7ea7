// Part of the AutoCAD stand-in: the host's command line. Output goes to a text writer; registered
// commands run by name, after the document lock (which add-ins may veto) is taken for them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.ApplicationServices
{
    internal static class CommandLine
    {
        public static TextWriter Out { get; set; } = Console.Out;

        public static void Write(string text) => Out.Write(text);
    }

    /// <summary>A command the host knows: the method marked with CommandMethod and its flags.</summary>
    internal sealed class CommandEntry
    {
        public CommandEntry(string name, MethodInfo method, CommandFlags flags) { Name = name; Method = method; Flags = flags; }

        public string Name { get; }
        public MethodInfo Method { get; }
        public CommandFlags Flags { get; }
    }

    internal enum CommandOutcome { Ran, Refused, Cancelled, Failed, Unknown }

    internal static class CommandTable
    {
        private static readonly Dictionary<string, CommandEntry> Commands = new Dictionary<string, CommandEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>One object per command class and document, as the host makes for instance command methods.</summary>
        private static readonly Dictionary<(Type, Document), object> Instances = new Dictionary<(Type, Document), object>();

        public static IReadOnlyCollection<CommandEntry> All => Commands.Values;

        public static void Add(CommandEntry entry)
        {
            if (Commands.ContainsKey(entry.Name)) throw new Runtime.Exception(ErrorStatus.DuplicateKey, "Command " + entry.Name + " is already defined");
            Commands[entry.Name] = entry;
        }

        public static bool Has(string name) => Commands.ContainsKey(Key(name));

        /// <summary>The registered name typed: '_' and '.' prefixes dropped, and '-' too unless a command's own name starts with it (-LAYER).</summary>
        private static string Key(string name)
        {
            var key = name.TrimStart('_', '.');
            return Commands.ContainsKey(key) ? key : key.TrimStart('-');
        }

        /// <summary>Runs a command in the document as the host does, and tells how it ended.</summary>
        public static CommandOutcome Run(Document doc, string name, out System.Exception failure)
        {
            failure = null;
            if (!Commands.TryGetValue(Key(name), out var cmd))
            {
                CommandLine.Write($"\nUnknown command \"{name.ToUpperInvariant()}\".");
                return CommandOutcome.Unknown;
            }
            var session = (cmd.Flags & CommandFlags.Session) != 0;
            if (!session && !doc.SetLock(DocumentLockMode.Write, cmd.Name, false))
            {
                CommandLine.Write("\n*Cancel*");
                return CommandOutcome.Refused;
            }
            doc.CommandInProgress = cmd.Name;
            doc.RaiseWillStart(cmd.Name);
            try
            {
                object target = null;
                if (!cmd.Method.IsStatic)
                {
                    var type = cmd.Method.DeclaringType;
                    if (!Instances.TryGetValue((type, doc), out target)) Instances[(type, doc)] = target = Activator.CreateInstance(type);
                }
                cmd.Method.Invoke(target, null);
                doc.CommandInProgress = "";
                doc.RaiseEnded(cmd.Name);
                return CommandOutcome.Ran;
            }
            catch (TargetInvocationException ex) when (ex.InnerException is OperationCanceledException || ex.InnerException is Runtime.Exception { ErrorStatus: ErrorStatus.UserBreak })
            {
                doc.CommandInProgress = "";
                doc.RaiseCancelled(cmd.Name);
                return CommandOutcome.Cancelled;
            }
            catch (TargetInvocationException ex)
            {
                failure = ex.InnerException;
                doc.CommandInProgress = "";
                doc.RaiseFailed(cmd.Name);
                return CommandOutcome.Failed;
            }
            finally
            {
                if (!session) doc.SetLock(DocumentLockMode.NotLocked, "", true);
            }
        }
    }
}
