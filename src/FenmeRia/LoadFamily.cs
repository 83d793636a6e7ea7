using Autodesk.Revit.DB;
using BelsaVia;
using configNameSpace;
using System;
using System.IO;
using System.Linq;

namespace FenmeRia
{
    /// <summary>
    /// The add-ins' Revit families: taken from the document when loaded, else loaded from the
    /// family folder, configRevit.zenvizoProgramDataRevitFamiliesYear + group + \models\.
    /// </summary>
    public static class LoadFamily
    {
        public static FamilySymbol findLoadedFamilySymbolType(Document doc, string familyName, string typeName)
        {
            return new FilteredElementCollector(doc).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
                .FirstOrDefault(s => s.FamilyName == familyName && s.Name == typeName);
        }

        /// <summary>
        /// Returns the family, loading it from rfaName (default familyName + ".rfa") when it is not
        /// in the document or reload is set; activate readies its types for placing. Without
        /// inTransaction, and with none open, the load runs in a transaction of its own. Null when
        /// it can't be had.
        /// </summary>
        public static Family loadFamily(Document doc, string group, string familyName, string rfaName = null,
            bool reload = false, bool activate = true, bool inTransaction = false)
        {
            Family family = new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == familyName);
            if (family != null && !reload && !activate)
            {
                return family;
            }

            string path = configRevit.zenvizoProgramDataRevitFamiliesYear + group + @"\models\" + (rfaName ?? familyName + ".rfa");
            if (family == null && !File.Exists(path))
            {
                log.warn(log.eApp.adeskApi, "loadFamily: " + path + " not found");
                return null;
            }

            Transaction t = inTransaction || doc.IsModifiable ? null : new Transaction(doc, "Load family " + familyName);
            try
            {
                t?.Start();
                if (family == null || reload)
                {
                    doc.LoadFamily(path, out Family loaded);
                    family = loaded ?? family;
                }
                if (family != null && activate)
                {
                    foreach (ElementId id in family.GetFamilySymbolIds())
                    {
                        FamilySymbol symbol = (FamilySymbol)doc.GetElement(id);
                        if (!symbol.IsActive)
                        {
                            symbol.Activate();
                        }
                    }
                }
                t?.Commit();
                return family;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.adeskApi, "loadFamily " + familyName + ": " + ex.Message);
                return null;
            }
            finally
            {
                t?.Dispose();
            }
        }

        /// <summary>
        /// Takes the family file rfaName of the group's family library into the document, loading it
        /// again when reload is set (the library is kept current by the installer, not here).
        /// </summary>
        public static Family downloadRevitFamily(Document doc, string group, string rfaName, bool reload = true)
        {
            return loadFamily(doc, group, Path.GetFileNameWithoutExtension(rfaName), rfaName, reload, false);
        }

        /// <summary>
        /// Returns the type typeName of the family in rfaName, loading the family when the type is
        /// not in the document; useTransaction loads it in a transaction of its own.
        /// </summary>
        public static FamilySymbol loadFamilySymbol(Document doc, string group, string typeName, string rfaName, bool useTransaction = false)
        {
            string familyName = Path.GetFileNameWithoutExtension(rfaName);
            FamilySymbol symbol = findLoadedFamilySymbolType(doc, familyName, typeName);
            if (symbol == null && loadFamily(doc, group, familyName, rfaName, false, true, !useTransaction) != null)
            {
                symbol = findLoadedFamilySymbolType(doc, familyName, typeName);
            }
            return symbol;
        }
    }
}
