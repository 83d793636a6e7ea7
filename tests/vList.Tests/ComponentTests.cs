using System.Data;
using TestSupport;
using vListData;
using vMergeCommon;
using Xunit;
using static configNameSpace.config_vList;

namespace vList.Tests
{
    /// <summary>
    /// The component manager's jobs and the merge's change details, on the user's component
    /// database and a project made from the shipped templates.
    /// </summary>
    public class ComponentTests
    {
        static void Select(string componentGid) => table.components.setRow(SqlUtils.read($"select * from components where gid='{componentGid}'").Rows[0]);

        [Fact]
        public void AnAddedPartIsSavedAndListedWithItsLengths()
        {
            Projects.New();
            Select("T-Tee");
            table.componentParts.insert();
            Assert.Equal(2L, Databases.Scalar(UserComponentPath, "select count(*) from components_parts where component_gid='T-Tee'"));
            Assert.Equal(new object[] { "0'0", "0'0" }, table.componentParts.readAll("T-Tee").AsEnumerable().Select(r => r["length_str2"]));
        }

        [Fact]
        public void APartNumberGivenToANewPipeSizeIsSaved()
        {
            Projects.New();
            Select("T-Pipe40");
            DataRow size = table.componentPipe.readAllSizesForPipe("T-Pipe40").Table.Select("id = 7")[0];
            table.componentPipe.setLineFieldValue(size, "P40-2");
            Assert.Equal("P40-2", table.componentPipe.readAllSizesForPipe("T-Pipe40").Table.Select("id = 7")[0]["part_number"]);
            Assert.Equal("U", Databases.Scalar(UserComponentPath, "select owner from components_pipe where component_gid='T-Pipe40'"));
        }

        [Fact]
        public void ALabourRowIsSavedListedAndGivenAPartNumber()
        {
            Projects.New();
            Assert.True(table.partsNumberLabor.insert("Cut", "ATR", "10", "B", 7));
            Assert.False(table.partsNumberLabor.insert("Cut", "ATR", "10", "B", 7));
            DataRowView row = Assert.Single(table.partsNumberLabor.readAll("Cut").Cast<DataRowView>());
            Assert.Equal("Cut ATR B Sch 10   2\"", row["full_name"]);
            table.partsNumberLabor.setLineFieldValue(row.Row, "part_number", "L-2");
            Assert.Equal("L-2", table.partsNumberLabor.readAll("Cut")[0]["part_number"]);
            // A user at a fabrication location of their own may change and delete their own rows.
            FabLocationGid = "Acme-Fabrication";
            Assert.Equal(1L, table.partsNumberLabor.readAll("Cut")[0]["enable_part_number"]);
            FabLocationGid = VikingLocation;
            Assert.Equal(1L, Databases.Scalar(UserComponentPath, "select count(*) from part_numbers_labor where category='Cut'"));
            Databases.Execute(UserComponentPath, "delete from part_numbers_labor;");
        }

        [Fact]
        public void ADuplicatedHangerKitRowKeepsItsLabourAndQuantity()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into components_hanger_kits (gid, component_gid, labor_gid, labor_where, qty, d_code, l_code) values ('K1', 'T-Kit', 'L-1', '', 3, 'D1', '');");
            table.componentHangerKits.duplicate(table.componentHangerKits.read("T-Kit").Table.Rows[0]);
            Assert.Equal("L-1:3,L-1:3", SqlUtils.executeScalar("select group_concat(labor_gid || ':' || qty) from components_hanger_kits where component_gid = 'T-Kit'", true));
        }

        [Fact]
        public void AComponentWhoseKeyIsTakenAwayLeavesTheKeypad()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into subcategory (gid, category_gid, name, short_name, type_code) values ('T-Drop', 'T-Pipe', 'Drops', 'DR', 4);" +
                "insert into components (gid, subcategory_gid, name) values ('T-Drop1', 'T-Drop', 'Drop 1'), ('T-Drop2', 'T-Drop', 'Drop 2');");
            table.componentKeyPad.insertDirect("key_default", "NumPad1", "T-Drop1");
            table.componentKeyPad.insertDirect("key_default", "NumPad2", "T-Drop2");
            table.componentKeyPad.delete("T-Drop2");
            table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.ISPDrop);
            Assert.Equal(new[] { "NumPad1:Drop 1" }, table.componentKeyPad.dPad["dropdown"].dropDown.Select(k => k.Key + ":" + k.Value));
        }

        [Fact]
        public void AKeyDescriptionIsReadBackAfterItIsSet()
        {
            Projects.New();
            Select("T-Tee");
            table.componentKeyPad.read("T-Tee");
            table.componentKeyPad.readKeys("T-Tee");
            table.componentKeyPad.KeyDesc = "Tee";
            Assert.Equal("Tee", table.componentKeyPad.KeyDesc);
        }

        [Fact]
        public void AKeyPickedForAComponentKeepsItsDescription()
        {
            Projects.New();
            Select("T-Tee");
            table.componentKeyPad.read("T-Tee");
            table.componentKeyPad.KeyDesc = "Tee";
            table.componentKeyPad.insertDirect("key_default", "NumPad1", "T-Tee");
            Assert.Equal("Tee:NumPad1", SqlUtils.executeScalar("select desc || ':' || key_default from components_keypad where component_gid='T-Tee'", true));
        }

        [Fact]
        public void ResettingTheNotesKeypadKeepsItsKeys()
        {
            Projects.New();
            table.componentKeyPad.cacheReset(SubCategory.eSubCategoryType.Notes);
            Assert.Equal("Add Piece", table.componentKeyPad.dPad["Multiply"].desc);
        }

        [Fact]
        public void LoosePartsAreSavedAsAKitOfAnOwnerWithAnApostrophe()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into category (gid, name, type, e_type) values ('T-Parts', 'Parts', '', " + (int)Category.eCategoryType.Parts + ");" +
                "insert into LooseParts (gid, qty, description, part_number) values ('LP1', 2, 'Cap', 'C-1');");
            CurrentOwner = "O'Neil";
            try
            {
                Assert.True(table.looseParts.saveAsKit("Caps", "", "Kits", SqlUtils.read("select * from LooseParts").AsEnumerable().ToList()));
            }
            finally
            {
                CurrentOwner = "U";
            }
            Assert.Equal("Caps:O'Neil:Cap:2", SqlUtils.executeScalar("select c.name || ':' || c.owner || ':' || k.desc || ':' || k.qty from components c join components_parts_kits k on k.kit_gid = c.gid", true));
        }

        [Fact]
        public void SavedLoosePartNumbersRefreshTheLoosePartsTab()
        {
            Projects.New();
            SqlUtils.executeNonQuery("insert into LooseParts (gid, qty, description) values ('LP1', 2, 'Cap');");
            DataTable map = table.mapLooseParts.read();
            map.Rows[0]["part_number"] = "C-1";
            var events = new List<string>();
            MapLooseParts.mapLoosePartsEventDelegate listener = events.Add;
            MapLooseParts.Event += listener;
            try
            {
                Assert.True(table.mapLooseParts.SaveChanges(map, true));
            }
            finally
            {
                MapLooseParts.Event -= listener;
            }
            Assert.Equal(new[] { "savechanges" }, events);
            Assert.Equal("C-1", Databases.Scalar(UserComponentPath, "select part_number from map_loose_parts where desc='Cap'"));
        }

        [Fact]
        public void TheMergeDetailsListACategoryChange()
        {
            string project = Projects.New();
            vList.helpers.fileManager.close(true, true);
            Databases.Execute(UserComponentPath, "update category set short_name='PI' where gid='T-Pipe';");
            try
            {
                MergeTreeNode pipe = Assert.Single(vListMergeDetails.GetMergeChanges(UserComponentPath, project));
                Assert.Equal(("Pipe", MergeChangeType.Changed), (pipe.Name, pipe.ChangeType));
            }
            finally
            {
                Databases.Execute(UserComponentPath, "update category set short_name='' where gid='T-Pipe';");
            }
        }
    }
}
