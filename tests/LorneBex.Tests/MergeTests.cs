using TestSupport;
using vMerge;
using vMergeCommon;
using Xunit;

namespace LorneBex.Tests
{
    [Collection("database")]
    public class MergeTests : IDisposable
    {
        readonly List<string> events = new List<string>();
        readonly string parts, project;

        // A parts database of today (its pipe types have the weight that the upgrade adds to
        // projects) that adds an elbow, renames the tee and deletes an old coupling that the
        // project holds.
        public MergeTests()
        {
            MergeTable.mergeApplyEvent += events.Add;
            parts = Databases.Create("parts.vdb", "components.sql");
            Databases.Execute(parts, "alter table map_pipeType add column weight double default 0.0;" +
                "update version set date='2025-03-01';" +
                "insert into components (gid, subcategory_gid, name) values ('V-Elbow-2', 'V-Tee', 'Elbow 2\"');" +
                "update components set name='Tee 2\" grooved' where gid='00000000-0000-4000-8000-000000000003';" +
                "insert into deleted_gids (gid, table_name, description) values ('V-Old', 'components', 'withdrawn');");
            project = Databases.Create("merge.vlist", "components.sql", "project.sql");
            Databases.Execute(project, "insert into components (gid, subcategory_gid, name) values ('V-Old', 'V-Tee', 'Coupling');");
        }

        public void Dispose() => MergeTable.mergeApplyEvent -= events.Add;

        string component(string gid) => (string)Databases.Scalar(project, "select name from components where gid='" + gid + "'");

        // The merge itself starts with open(parts, project), which asks the user through a WPF
        // window when the dates differ; WPF can't load here, so the tests take its steps one by
        // one: both upgrades, the date check, then Apply or the details.
        vListMergeTable upgraded()
        {
            var merge = new vListMergeTable();
            merge.open(parts);
            merge.open(project);
            return merge;
        }

        [Fact]
        public void A_new_project_takes_every_change_of_the_parts_database_without_asking()
        {
            Databases.Execute(project, "update version set date=''");
            var merge = upgraded();

            Assert.Equal(2, MergeTable.checkForChangeInVersionTable(parts, project));
            merge.Apply(parts, project);

            Assert.Equal("Elbow 2\"", component("V-Elbow-2"));
            Assert.Equal("Tee 2\" grooved", component("00000000-0000-4000-8000-000000000003"));
            Assert.Null(component("V-Old"));
            Assert.Equal("2025-03-01", Databases.Scalar(project, "select date from version"));
            Assert.Equal(4.1, Convert.ToDouble(Databases.Scalar(project, "select schema_version from version")));
            Assert.Equal("Warehouse 7", Databases.Scalar(project, "select project_name from project"));
            Assert.Equal(new[] { "apply" }, events);
        }

        [Fact]
        public void Parts_of_another_date_are_offered_and_of_the_same_date_are_not()
        {
            upgraded();
            Assert.Equal(1, MergeTable.checkForChangeInVersionTable(parts, project));

            Databases.Execute(project, "update version set date='2025-03-01'");
            Assert.Equal(0, MergeTable.checkForChangeInVersionTable(parts, project));
        }

        [Fact]
        public void The_details_list_new_changed_and_deleted_components_under_their_category()
        {
            var category = Assert.Single(upgraded().GetMergeChanges(parts, project));
            Assert.Equal("Fittings", category.Name);
            var components = Assert.Single(category.Children).Children;
            Assert.Contains(components, c => c.Gid == "V-Elbow-2" && c.ChangeType == MergeChangeType.New);
            Assert.Contains(components, c => c.Gid == "00000000-0000-4000-8000-000000000003" && c.ChangeType == MergeChangeType.Changed && c.OldName == "Tee");
            Assert.Contains(components, c => c.Gid == "V-Old" && c.ChangeType == MergeChangeType.Delete);
        }

        [Fact]
        public void Ignoring_the_changes_takes_only_the_version_so_they_are_not_offered_again()
        {
            upgraded().Apply(parts, project, false);

            Assert.Null(component("V-Elbow-2"));
            Assert.Equal("2025-03-01", Databases.Scalar(project, "select date from version"));
            Assert.Equal(new[] { "cancel" }, events);
        }

        [Fact]
        public void A_parts_database_missing_a_table_is_shown_to_the_user_and_changes_nothing()
        {
            Databases.Execute(parts, "drop table class_fitting");
            Databases.Execute(project, "update version set date=''");
            var merge = upgraded();
            int shown = Screen.Shown.Count;

            merge.Apply(parts, project);

            Assert.Contains(Screen.Shown.Skip(shown), text => text.Contains("no such table: c.class_fitting"));
            Assert.Null(component("V-Elbow-2"));
            Assert.Equal("Coupling", component("V-Old"));
            Assert.Equal("", Databases.Scalar(project, "select date from version"));
        }
    }
}
