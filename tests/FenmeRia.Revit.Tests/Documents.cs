using System.Runtime.CompilerServices;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using configNameSpace;

namespace FenmeRia.Revit.Tests
{
    /// <summary>Stand-in documents for the tests, and a folder for the log and the Revit families.</summary>
    internal static class Documents
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "FenmeRia.Revit.Tests." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        [ModuleInitializer]
        internal static void Init()
        {
            Directory.CreateDirectory(Folder);
            configCommon.vikingProgramData = Folder;
            configRevit.zenvizoProgramDataRevit = Folder;
        }

        /// <summary>
        /// A branch line: pipe 10 into tee 20 (2" run, 1" branch to sidewall sprinkler 30), pipe 11
        /// to elbow 21 turning down into pipe 12, whose lower end is open.
        /// </summary>
        public const string BranchLine = @"
view 1 name=""Level 1"" active
systemtype 2 name=""Fire Protection Other""
pipetype 3 name=""Standard""
symbol 4 category=PipeFitting family=""VPF Elbow"" name=""Standard"" part=Elbow
symbol 5 category=PipeFitting family=""VPF Tee"" name=""Standard"" part=Tee
symbol 6 category=Sprinklers family=""VK Sidewall"" name=""K5.6""
pipe 10 type=3 system=2 from=0,0,10 to=9.9,0,10 diameter=0.1667
instance 20 symbol=5 at=10,0,10 ports=""9.9,0,10>-1,0,0@0.0833; 10.1,0,10>1,0,0@0.0833; 10,0.1,10>0,1,0@0.0417""
pipe 11 type=3 system=2 from=10.1,0,10 to=19.9,0,10 diameter=0.1667
instance 21 symbol=4 at=20,0,10 ports=""19.9,0,10>-1,0,0@0.0833; 20,0,9.9>0,0,-1@0.0833""
pipe 12 type=3 system=2 from=20,0,9.9 to=20,0,5 diameter=0.1667
instance 30 symbol=6 at=10,0.1,10 ports=""10,0.1,10>0,-1,0@0.0417""
connect 10:1 20:0
connect 20:1 11:0
connect 11:1 21:0
connect 21:1 12:0
connect 20:2 30:0
";

        private static readonly Application application = new Application();

        public static Document Open(string text)
        {
            string path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + ".txt");
            File.WriteAllText(path, text);
            return application.OpenDocumentFile(path);
        }

        public static T Get<T>(this Document doc, long id) where T : Element => (T)doc.GetElement(new ElementId(id));

        public static Connector Port(this Document doc, long id, int connector)
        {
            Element e = doc.GetElement(new ElementId(id));
            ConnectorManager manager = e is MEPCurve c ? c.ConnectorManager : ((FamilyInstance)e).MEPModel.ConnectorManager;
            return manager.Connectors.Cast<Connector>().Single(x => x.Id == connector);
        }
    }
}
