using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using configNameSpace;
using Xunit;

namespace FenmeRia.Revit.Tests
{
    public class FamilyTests
    {
        /// <summary>Puts a family file (its types, in the stand-in's format) in the family folder of the group.</summary>
        private static void FamilyFile(string group, string family, string types) =>
            File.WriteAllText(configRevit.zenvizoProgramDataRevitFamiliesYear + group + @"\models\" + family + ".rfa", types);

        [Fact]
        public void FamilyTypeIsLoadedFromTheFamilyFolderWhenNotInTheDocument()
        {
            FamilyFile("vList", "VL Pipe Tag", "symbol category=GenericModel name=Default\nsymbol category=GenericModel name=Vertical");
            Document doc = Documents.Open("view 1 name=L1");

            FamilySymbol vertical = LoadFamily.loadFamilySymbol(doc, "vList", "Vertical", "VL Pipe Tag.rfa", true);

            Assert.Equal("VL Pipe Tag", vertical.FamilyName);
            Assert.True(vertical.IsActive);
            Assert.Same(vertical, LoadFamily.findLoadedFamilySymbolType(doc, "VL Pipe Tag", "Vertical"));
            Assert.Same(vertical.Family, LoadFamily.loadFamily(doc, "vList", "VL Pipe Tag"));
        }

        [Fact]
        public void MissingFamilyOrTypeGivesNull()
        {
            FamilyFile("vList", "VL Stop Tag", "symbol category=GenericModel name=Default");
            Document doc = Documents.Open("view 1 name=L1");

            Assert.Null(LoadFamily.loadFamily(doc, "vList", "VL Missing"));
            Assert.Null(LoadFamily.loadFamilySymbol(doc, "vList", "Other", "VL Stop Tag.rfa", true));
            Assert.Null(LoadFamily.findLoadedFamilySymbolType(doc, "VL Stop Tag", "Other"));
        }

        [Fact]
        public void ThreadedPipeTypeIsMadeWithItsFittingsAndSegmentRules()
        {
            FamilyFile("Pipe", "VPF Threaded Elbow", "symbol category=PipeFitting name=Standard part=Elbow");
            FamilyFile("Pipe", "VPF Threaded Tee", "symbol category=PipeFitting name=Standard part=Tee");
            Document doc = Documents.Open("pipetype 3 name=Standard\nrule 3 group=Elbows part=3");

            var made = (PipeType)new CreatePipeRoutingTable(doc, false).createPipeThreaded();

            Assert.Equal("Viking Threaded Pipe - Class 150", made.Name);
            Assert.Equal("Northwind", made.get_Parameter(BuiltInParameter.ALL_MODEL_MANUFACTURER).AsString());
            RoutingPreferenceManager rpm = made.RoutingPreferenceManager;
            Assert.Equal(PreferredJunctionType.Tee, rpm.PreferredJunctionType);
            Assert.Equal("VPF Threaded Elbow", ((FamilySymbol)doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Elbows, 0).MEPPartId)).FamilyName);
            Assert.Equal(1, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Elbows));
            Assert.Equal(1, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Junctions));
            Assert.Equal(0, rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Crosses));
            Assert.Equal("Steel, Carbon - VK Schedule 40", doc.GetElement(rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, 0).MEPPartId).Name);

            Assert.Same(made, new CreatePipeRoutingTable(doc, false).createPipeThreaded());
        }

        [Fact]
        public void PipeTypeNeedsOneToCopy()
        {
            Assert.Throws<InvalidOperationException>(() => new CreatePipeRoutingTable(Documents.Open("view 1 name=L1"), false).createPipeGroved());
        }
    }
}
