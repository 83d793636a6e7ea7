// Stand-in for AutoCAD's Document: a drawing open in the host, with its editor, lock, command
// events and the strings sent to its command line.
using System;
using System.Collections;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }

        public string GlobalCommandName { get; }
    }

    public enum DocumentLockMode { NotLocked = 0, Write = 1, ProtectedAutoWrite = 2, Read = 4, ExclusiveWrite = 8, AutoWrite = 16 }

    public sealed class DocumentLock : IDisposable
    {
        private readonly Document _doc;
        private readonly DocumentLockMode _previous;
        private bool _released;

        internal DocumentLock(Document doc, DocumentLockMode previous) { _doc = doc; _previous = previous; }

        public void Dispose()
        {
            if (_released) return;
            _released = true;
            _doc.SetLock(_previous, "", true);
        }
    }

    public sealed class Document
    {
        internal Document(DocumentCollection manager, Database database, string name, bool named)
        {
            Manager = manager;
            Database = database;
            Name = name;
            IsNamedDrawing = named;
            Editor = new Editor(this);
        }

        internal DocumentCollection Manager { get; }

        public Database Database { get; }
        public Editor Editor { get; }
        public string Name { get; internal set; }
        public bool IsNamedDrawing { get; internal set; }
        public bool IsReadOnly { get; internal set; }
        public bool IsActive => Manager.MdiActiveDocument == this;
        public bool IsDisposed { get; private set; }
        public Hashtable UserData { get; } = new Hashtable();
        public TransactionManager TransactionManager => Database.TransactionManager;
        public DocumentLockMode LockMode { get; private set; } = DocumentLockMode.NotLocked;

        /// <summary>Global name of the command running now, or an empty string.</summary>
        public string CommandInProgress { get; internal set; } = "";

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event CommandEventHandler CommandFailed;
        public event EventHandler LispEnded;
        public event EventHandler LispCancelled;
        public event EventHandler BeginDocumentClose;
        public event EventHandler ImpliedSelectionChanged;

        internal void RaiseImpliedSelectionChanged() => ImpliedSelectionChanged?.Invoke(this, EventArgs.Empty);

        internal void RaiseWillStart(string name) => CommandWillStart?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseEnded(string name) => CommandEnded?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseCancelled(string name) => CommandCancelled?.Invoke(this, new CommandEventArgs(name));
        internal void RaiseFailed(string name) => CommandFailed?.Invoke(this, new CommandEventArgs(name));

        public DocumentLock LockDocument() => LockDocument(DocumentLockMode.Write, "", "", true);

        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails)
        {
            var previous = LockMode;
            if (!SetLock(lockMode, globalCommandName ?? "", false)) throw new Runtime.Exception(Runtime.ErrorStatus.LockViolation, "Lock vetoed");
            return new DocumentLock(this, previous);
        }

        /// <summary>Changes the lock mode; the change is announced and may be vetoed (not when it is a release).</summary>
        internal bool SetLock(DocumentLockMode mode, string globalCommandName, bool release)
        {
            var previous = LockMode;
            var args = new DocumentLockModeChangedEventArgs(this, previous, mode, globalCommandName, release);
            Manager.RaiseLockModeChanged(args);
            if (args.Vetoed && !release) return false;
            LockMode = mode;
            return true;
        }

        /// <summary>Queues the text for the command line; the host runs it when the current command is done.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand) =>
            Manager.Queue(this, command);

        public void CloseAndDiscard()
        {
            BeginDocumentClose?.Invoke(this, EventArgs.Empty);
            Manager.Close(this);
            IsDisposed = true;
        }

        public void CloseAndSave(string fileName)
        {
            Database.SaveAs(fileName, DwgVersion.Current);
            CloseAndDiscard();
        }

        internal void RaiseLispEnded() => LispEnded?.Invoke(this, EventArgs.Empty);
        internal void RaiseLispCancelled() => LispCancelled?.Invoke(this, EventArgs.Empty);

        public override string ToString() => Name;
    }
}
