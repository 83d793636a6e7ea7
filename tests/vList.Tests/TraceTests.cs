using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitCmdNameSpace;
using RevitTraceInterface;
using TestSupport;
using vListData;
using Xunit;

namespace vList.Tests
{
    public class TraceTests
    {
        // A 2" main of two pipes through a welded-outlet tee, with a 1" branch pipe.
        public const string Network = @"document path=""C:\Jobs\Tower.rvt""
view 1 name=""Level 1"" active
systemtype 2 name=""Fire Protection Wet""
pipetype 3 name=""Sch10""
symbol 4 category=PipeFitting family=""VPF Tee"" name=""Standard"" part=Tee
pipe 10 type=3 system=2 from=0,0,10 to=10,0,10 diameter=0.1667
instance 11 symbol=4 at=10,0,10 ports=""10,0,10>-1,0,0@0.0833; 10,0,10>1,0,0@0.0833; 10,0,10>0,1,0@0.0417""
pipe 12 type=3 system=2 from=10,0,10 to=20,0,10 diameter=0.1667
pipe 13 type=3 system=2 from=10,0,10 to=10,5,10 diameter=0.0833
connect 10:1 11:0
connect 11:1 12:0
connect 11:2 13:0
";

        [Fact]
        public void TracingALineListsItsPipesAndTheBranchOutletAsAWeldLine()
        {
            UIApplication ui = Setup.Revit(Network + "pick 10 at=0.1,0,10\npick 12 at=19.9,0,10\n");
            DalsaVia.appInfo.thisApp = new RevitTools();
            StockList.Processing = false;
            Assert.Equal(0, vList.helpers.fileManager.newProject());
            // As the create-lines page does when it opens.
            table.config.WeldLineName = configNameSpace.config_vList.initialWeldLineName;
            table.config.ThreadLineName = configNameSpace.config_vList.initialThreadLineName;
            string message = "";
            Result result = new cmdStockListLine().Execute(new ExternalCommandData(ui), ref message, new ElementSet());
            Assert.True(Interface.paths.Count > 0, message + string.Join("\n", Screen.Shown));
            foreach (InterfacePaths path in Interface.paths.Values)
            {
                // What the create-lines page does with each traced line on OK.
                path.LineName = path.isThreadLine ? table.config.ThreadLineName : table.config.WeldLineName;
                if (path.isThreadLine) table.threadLines.createLineFromTrace(path); else table.weldLines.createLineFromTrace(path);
                Lines.setNextLineName(path.isThreadLine);
            }
            // One weld line of the two 10' pipes of the 2" main, each with its end outlets; the tee's
            // 1" branch is an outlet of the first pipe at its end, with no fitting in the parts yet.
            Assert.Equal("ML-1", SqlUtils.executeScalar("select group_concat(line_name) from WeldLines"));
            Assert.Equal("10:7:120.0,12:7:120.0", SqlUtils.executeScalar("select group_concat(element_id || ':' || diameter_id || ':' || length) from (select * from WeldPieces order by piece_id)"));
            Assert.Equal("11:7:3:120.0", SqlUtils.executeScalar("select group_concat(element_id || ':' || diameter_id || ':' || d2 || ':' || run_length) from WeldOutLets where element_id != 0"));
            Assert.Equal("ML-2", table.config.WeldLineName);
        }
    }
}
