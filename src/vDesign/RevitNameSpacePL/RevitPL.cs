using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using BelsaVia;
using RevitCmdNameSpace;
using RevitUtilsNameSpace;
using utilsNameSpace;
using ZenbeRel;

namespace RevitNameSpacePL {
    /// <summary>
    /// The product-library family loader. A window asks for a family; the request goes into the
    /// add-in's one-slot Request and the external event is raised, and the matching "Actual" method
    /// loads the family later inside Revit's API context. Families are downloaded from the product
    /// data server into the families folder of this Revit year, unless a copy is there already.
    /// </summary>
    public static class RevitPL {
        public static RevitInfo revitInfo = null!;

        /// <summary>The web view window the user picked the family in.</summary>
        public static nint webViewWindowHandle { get; set; }

        /// <summary>Must run before any request; every request goes through this handler and event.</summary>
        public static void init(RevitInfo rt) {
            revitInfo = rt;
        }

        private static void MakeRequest(RequestObject request) {
            revitInfo.Handler.Request.Make(request);
            revitInfo.ExEvent.Raise();
        }

        /// <summary>
        /// At start-up no window has made a handler yet, so one is made here; the product data
        /// version is then checked once Revit runs the request.
        /// </summary>
        public static void getServerInfo(UIControlledApplication application) {
            var rt = new RevitInfo { Handler = new RequestHandler() };
            rt.ExEvent = ExternalEvent.Create(rt.Handler);
            init(rt);
            MakeRequest(new RequestObject(RequestId.GetServerInfo, revitInfo));
        }

        /// <summary>
        /// A product data version other than the one last seen drops the downloaded product data
        /// and families, so the next load fetches them afresh. No answer from the server keeps them.
        /// </summary>
        public static void getServerInfoActual() {
            string version = http.get(config.DigitalSolutionsProductData + "version.txt").Trim();
            if (version == "" || version == config.lastProductVersion) return;
            foreach (string folder in new[] { config.ProductData, config.zenvizoProgramDataRevitFamiliesYear }) {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
            config.lastProductVersion = version;
        }

        public static void loadSprinklerFamily(string pn) {
            MakeRequest(new RequestObject(RequestId.LoadSprinklerFamilies, revitInfo, pn));
        }

        public static void loadDrySprinklerFamily(string pn) {
            MakeRequest(new RequestObject(RequestId.LoadDrySprinklersFamilies, revitInfo, pn));
        }

        /// <summary>A sprinkler family is named by its part number, under Sprinklers or SprinklersDry.</summary>
        public static int loadSprinklerFamilyActual(string pn, bool dry) {
            return loadFamily(dry ? "SprinklersDry" : "Sprinklers", pn, null);
        }

        public static void loadProductLibraryFamily(string rfa, string type, string pn, string product) {
            MakeRequest(new RequestObject(RequestId.LoadProductLibraryFamily, revitInfo, rfa, type, pn, product));
        }

        /// <summary>Loads the product's family and readies the type for placing; the part number is tracked.</summary>
        public static int loadProductLibraryFamilyActual(string rfaName, string typeName, string partNumber, string product) {
            new BelsaVia.Network.Tracking("PL", "R", product, partNumber, revitInfo.getProjectPath());
            return loadFamily(product, rfaName, typeName);
        }

        public static void loadProducctLibraryZipFile(string product, string zip) {
            MakeRequest(new RequestObject(RequestId.LoadRelatedProductLibraryFamily, revitInfo, zip, null, null, product));
        }

        /// <summary>A zip of related families: unpacked into the product's folder, and each family loaded.</summary>
        public static int loadProducctLibraryZipFileActual(string rfa, string product) {
            string folder = config.zenvizoProgramDataRevitFamiliesYear + product + @"\";
            string zipFile = folder + Path.GetFileName(rfa);
            if (!File.Exists(zipFile) && download(config.DigitalSolutionsProductData + product + "/" + rfa, zipFile) != 0) return 1;
            ZipFile.ExtractToDirectory(zipFile, folder, true);
            int failed = 0;
            foreach (string file in Directory.GetFiles(folder, "*.rfa")) {
                failed += loadFamily(product, Path.GetFileNameWithoutExtension(file), null, false);
            }
            return failed == 0 ? 0 : 1;
        }

        public static void loadEMEAStandaloneRFA(string product, string rfa) {
            MakeRequest(new RequestObject(RequestId.LoadEMEAStandaloneRFA, revitInfo, rfa));
        }

        /// <summary>A regional family given by its address (or its name on the product data server).</summary>
        public static int loadEMEAStandaloneRFAActual(string pn) {
            string url = pn.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? pn : config.DigitalSolutionsProductData + "EMEA/" + pn;
            string name = Path.GetFileNameWithoutExtension(new Uri(url).LocalPath);
            return loadFamily("EMEA", name, null, true, url);
        }

        /// <summary>
        /// Loads family rfaName of the product folder into the active document, downloading it first
        /// when it is not there; a type name readies that type for the user to place. 0 when loaded.
        /// </summary>
        private static int loadFamily(string product, string rfaName, string typeName, bool place = true, string url = null) {
            Document doc = revitInfo.doc;
            string file = config.zenvizoProgramDataRevitFamiliesYear + product + @"\" + rfaName + ".rfa";
            if (!File.Exists(file) && download(url ?? config.DigitalSolutionsProductData + configNameSpace.configCommon.revitYear + "/" + product + "/" + rfaName + ".rfa", file) != 0) {
                new msgBox(string.Format(res.Str("The family for {0} is unavailable or not yet available."), rfaName), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return 1;
            }

            FamilySymbol symbol;
            using (Transaction t = new Transaction(doc, "Load " + rfaName)) {
                t.Start();
                doc.LoadFamily(file, new FamilyOption(), out Family family);
                family ??= new FilteredElementCollector(doc).OfClass(typeof(Family)).Cast<Family>().FirstOrDefault(f => f.Name == rfaName);
                symbol = family?.GetFamilySymbolIds().Select(id => (FamilySymbol)doc.GetElement(id))
                    .FirstOrDefault(s => string.IsNullOrEmpty(typeName) || s.Name == typeName);
                if (symbol != null && !symbol.IsActive) symbol.Activate();
                t.Commit();
            }
            if (symbol == null) {
                log.warn(log.eApp.vDesign, "loadFamily: no type " + typeName + " in " + file);
                return 1;
            }
            if (place) revitInfo.uidoc.PostRequestForElementTypePlacement(symbol);
            return 0;
        }

        private static int download(string url, string file) {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            return http.getFile(url, file);
        }
    }
}
