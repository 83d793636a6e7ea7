// Stand-in for AutoCAD's DocumentCollection (the open drawings) and its events; the host's
// command line runs queued strings through the command table (CommandTable).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);
    public delegate void DocumentLockModeChangedEventHandler(object sender, DocumentLockModeChangedEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document document) { Document = document; }

        public Document Document { get; }
    }

    public class DocumentLockModeChangedEventArgs : EventArgs
    {
        internal DocumentLockModeChangedEventArgs(Document document, DocumentLockMode previous, DocumentLockMode current, string globalCommandName, bool release)
        {
            Document = document;
            MyPreviousMode = previous;
            MyCurrentMode = current;
            CurrentMode = current;
            GlobalCommandName = globalCommandName;
            IsRelease = release;
        }

        public Document Document { get; }
        public DocumentLockMode MyPreviousMode { get; }
        public DocumentLockMode MyCurrentMode { get; }
        public DocumentLockMode CurrentMode { get; }
        public string GlobalCommandName { get; }
        internal bool IsRelease { get; }
        internal bool Vetoed { get; private set; }

        /// <summary>Refuses the lock: the command that asked for it does not run.</summary>
        public void Veto() => Vetoed = true;
    }

    public sealed class DocumentCollection : IEnumerable
    {
        private readonly List<Document> _docs = new List<Document>();
        private readonly Queue<(Document Doc, string Text)> _pending = new Queue<(Document, string)>();
        private int _untitled;

        public Document MdiActiveDocument { get; set; }
        public Document CurrentDocument => MdiActiveDocument;
        public int Count => _docs.Count;
        public bool IsApplicationContext => true;

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentBecameCurrent;
        public event DocumentCollectionEventHandler DocumentToBeDeactivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event EventHandler<DocumentDestroyedEventArgs> DocumentDestroyed;
        public event DocumentLockModeChangedEventHandler DocumentLockModeChanged;

        internal void RaiseLockModeChanged(DocumentLockModeChangedEventArgs e) => DocumentLockModeChanged?.Invoke(this, e);

        public IEnumerator GetEnumerator() => _docs.ToList().GetEnumerator();

        public Document GetDocument(Database db) => _docs.FirstOrDefault(d => d.Database == db);

        /// <summary>Opens a drawing (in the stand-in's plain format) as a new document and makes it current.</summary>
        public Document Open(string fileName) => Open(fileName, false, null);

        public Document Open(string fileName, bool forReadOnly) => Open(fileName, forReadOnly, null);

        public Document Open(string fileName, bool forReadOnly, string password)
        {
            var db = new Database(false, true);
            db.ReadDwgFile(fileName, FileShare.Read, true, password);
            var doc = Add(db, Path.GetFullPath(fileName), true);
            doc.IsReadOnly = forReadOnly;
            return doc;
        }

        /// <summary>A new, empty (or template-based) drawing.</summary>
        internal Document AddNew(string templateFileName)
        {
            var db = new Database(true, false);
            if (!string.IsNullOrEmpty(templateFileName) && File.Exists(templateFileName)) db.ReadDwgFile(templateFileName, FileShare.Read, true, null);
            return Add(db, "Drawing" + (++_untitled) + ".dwg", false);
        }

        internal Document Add(Database db, string name, bool named)
        {
            var doc = new Document(this, db, name, named);
            _docs.Add(doc);
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            Activate(doc);
            return doc;
        }

        internal void Activate(Document doc)
        {
            if (MdiActiveDocument == doc) return;
            if (MdiActiveDocument != null) DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(MdiActiveDocument));
            MdiActiveDocument = doc;
            HostApplicationServices.WorkingDatabase = doc?.Database;
            if (doc == null) return;
            DocumentBecameCurrent?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
        }

        internal void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            _docs.Remove(doc);
            if (MdiActiveDocument == doc) Activate(_docs.LastOrDefault());
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(doc.Name));
        }

        internal void Queue(Document doc, string text) => _pending.Enqueue((doc, text));

        /// <summary>Takes the next string sent with SendStringToExecute, if any.</summary>
        internal bool TryDequeue(out Document doc, out string text)
        {
            doc = null; text = null;
            if (_pending.Count == 0) return false;
            (doc, text) = _pending.Dequeue();
            return true;
        }

        public void ExecuteInApplicationContext(ExecuteInApplicationContextCallback callback, object data) => callback(data);
    }

    public delegate void ExecuteInApplicationContextCallback(object userData);

    public class DocumentDestroyedEventArgs : EventArgs
    {
        public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }

        public string FileName { get; }
    }

    public static class DocumentCollectionExtension
    {
        public static Document Add(this DocumentCollection collection, string templateFileName) => collection.AddNew(templateFileName);

        public static void CloseAll(this DocumentCollection collection)
        {
            foreach (Document d in collection) d.CloseAndDiscard();
        }
    }

    public static class DocumentExtension
    {
        public static void CloseAndDiscard(this Document doc) => doc.CloseAndDiscard();

        /// <summary>The document's automation object; the stand-in's has only Saved (no unsaved change).</summary>
        public static object GetAcadDocument(this Document doc) => new AcadDocument(doc);
    }

    public class AcadDocument
    {
        private readonly Document _doc;

        internal AcadDocument(Document doc) { _doc = doc; }

        public bool Saved => !_doc.Database.Dirty;
        public string FullName => _doc.Name;
    }
}
