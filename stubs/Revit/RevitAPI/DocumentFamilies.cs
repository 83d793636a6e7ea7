// Stand-in for the parts of Revit's Document that load, edit and close families and documents,
// and say how the document shows units; and for sub-transactions and a few element filters.
// A family opened for editing is a family document holding the family's text (label) type, whose
// size the stand-in keeps as the "Text Size" parameter of the family's types in the project.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit.DB
{
    public enum DisplayUnit { IMPERIAL, METRIC }

    public partial class Document
    {
        internal const string TextSizeParameter = "Text Size";

        public event EventHandler<DocumentClosingEventArgs> DocumentClosing;

        public bool IsLinked { get; internal set; }

        /// <summary>The family a family document edits.</summary>
        public Family OwnerFamily { get; private set; }

        public DisplayUnit DisplayUnitSystem =>
            GetUnits().GetFormatOptions(SpecTypeId.Length).GetUnitTypeId().Equals(UnitTypeId.Millimeters) ? DisplayUnit.METRIC : DisplayUnit.IMPERIAL;

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds) =>
            elementIds.ToList().Where(id => GetElement(id) != null).SelectMany(Delete).ToList();

        public bool Close() => Close(true);

        public bool Close(bool saveModified)
        {
            DocumentClosing?.Invoke(this, new DocumentClosingEventArgs(this));
            return true;
        }

        /// <summary>Opens the family for editing; its text type carries the size its types have in this project.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            if (IsFamilyDocument) throw new Exceptions.InvalidOperationException("A family document cannot edit families.");
            var family = new Document(Application) { IsFamilyDocument = true, OwnerFamily = loadedFamily, PathName = loadedFamily.Name + ".rfa" };
            Parameter size = loadedFamily.GetFamilySymbolIds().Select(id => GetElement(id).LookupParameter(TextSizeParameter)).FirstOrDefault(p => p != null);
            if (size != null)
            {
                var textType = family.Add(new TextElementType(family) { Name = "Label" });
                textType.SetParameter(BuiltInParameter.TEXT_SIZE.ToString(), size.AsDouble());
            }
            return family;
        }

        /// <summary>Loads this family document back into the project: the family's types there take its text size.</summary>
        public Family LoadFamily(Document targetDocument, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument || OwnerFamily == null) throw new Exceptions.InvalidOperationException("Only a family document opened from a project can be loaded back.");
            if (targetDocument.openTransaction != null) throw new Exceptions.InvalidOperationException("The project has a transaction open.");
            if (!familyLoadOptions.OnFamilyFound(true, out bool overwrite)) return OwnerFamily;
            Element textType = Elements.OfType<TextElementType>().FirstOrDefault();
            if (textType != null)
            {
                foreach (ElementId id in OwnerFamily.GetFamilySymbolIds())
                    targetDocument.GetElement(id).SetParameter(TextSizeParameter, textType.get_Parameter(BuiltInParameter.TEXT_SIZE).AsDouble());
            }
            targetDocument.CommittedTransactions.Add("Load Family " + OwnerFamily.Name);
            return OwnerFamily;
        }

        /// <summary>As LoadFamily(filename, out family); a family loaded already is kept when the options say so.</summary>
        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family)
        {
            if (LoadFamily(filename, out family)) return true;
            string name = System.IO.Path.GetFileNameWithoutExtension(filename.Split('/', '\\').Last());
            family = Elements.OfType<Family>().First(f => f.Name == name);
            return familyLoadOptions.OnFamilyFound(false, out _);
        }

        /// <summary>Loads one type of a family file (the family when it is not loaded yet).</summary>
        public bool LoadFamilySymbol(string filename, string symbolName, IFamilyLoadOptions familyLoadOptions, out FamilySymbol symbol)
        {
            symbol = null;
            if (!System.IO.File.Exists(filename)) return false;
            LoadFamily(filename, familyLoadOptions, out Family family);
            symbol = family?.GetFamilySymbolIds().Select(id => (FamilySymbol)GetElement(id)).FirstOrDefault(s => s.Name == symbolName);
            return symbol != null;
        }
    }

    /// <summary>The type of a text or label: its size, font and style.</summary>
    public class TextElementType : ElementType
    {
        internal TextElementType(Document document) : base(document, null) { }
    }

    /// <summary>A part of a transaction that can be undone alone.</summary>
    public class SubTransaction : IDisposable
    {
        private readonly Document document;
        private TransactionStatus status = TransactionStatus.Uninitialized;

        public SubTransaction(Document document) { this.document = document; }

        public TransactionStatus Start()
        {
            if (document.openTransaction == null) throw new Exceptions.InvalidOperationException("A sub-transaction needs an open transaction.");
            return status = TransactionStatus.Started;
        }

        public TransactionStatus Commit() => status = TransactionStatus.Committed;

        /// <summary>As for a transaction, the stand-in keeps no undo.</summary>
        public TransactionStatus RollBack() => status = TransactionStatus.RolledBack;

        public TransactionStatus GetStatus() => status;
        public void Dispose() { }
    }

    /// <summary>Elements whose bounding box holds the point.</summary>
    public class BoundingBoxContainsPointFilter : ElementFilter
    {
        private readonly XYZ point;

        public BoundingBoxContainsPointFilter(XYZ point) { this.point = point; }

        internal override bool PassesElement(Element element)
        {
            BoundingBoxXYZ box = element.get_BoundingBox(null);
            return box != null && point.X >= box.Min.X - 1e-9 && point.X <= box.Max.X + 1e-9 && point.Y >= box.Min.Y - 1e-9
                && point.Y <= box.Max.Y + 1e-9 && point.Z >= box.Min.Z - 1e-9 && point.Z <= box.Max.Z + 1e-9;
        }
    }
}
