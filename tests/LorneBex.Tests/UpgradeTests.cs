using TestSupport;
using vMerge;
using Xunit;

namespace LorneBex.Tests
{
    [Collection("database")]
    public class UpgradeTests
    {
        [Fact]
        public void An_old_project_is_upgraded_to_the_latest_schema_after_a_backup_is_taken()
        {
            string project = Databases.Create("old.vlist", "components.sql", "project.sql");
            // Loose parts as the oldest programs kept them, before they joined the hanger parts.
            Databases.Execute(project, "alter table LooseParts add column revit_family text default ''");
            int shown = Screen.Shown.Count;

            new vListMergeTable().open(project);

            Assert.Equal(4.1, Convert.ToDouble(Databases.Scalar(project, "select schema_version from version")));
            // v1: location codes, kit and project columns, the loose parts table rebuilt
            Assert.Equal("30", Databases.Scalar(project, "select code from locations where gid='db8f2d27-bd39-4167-bcc4-66b85bf54454'"));
            Assert.Equal("V", Databases.Scalar(project, "select owner from locations where gid='baccebc2-b67d-46f6-bdc4-79e56ea38a36'"));
            Assert.DoesNotContain("rod_code", Databases.Columns(project, "components_hanger_kits"));
            Assert.Contains("saved_at_utc", Databases.Columns(project, "project"));
            Assert.DoesNotContain("revit_family", Databases.Columns(project, "LooseParts"));
            Assert.Contains("makeon_start", Databases.Columns(project, "ThreadPieces"));
            // v3: the default pipe mappings; v4: labour columns and components
            Assert.Equal(3L, Databases.Scalar(project, "select count(*) from map where owner='V' and family_name='Pipe' and type_name like 'PipeDefault%'"));
            Assert.Contains("labor_gid", Databases.Columns(project, "HangerParts"));
            Assert.Contains("labor_where", Databases.Columns(project, "components_hanger_kits"));
            Assert.Equal(6L, Databases.Scalar(project, "select count(*) from components where subcategory_gid='V-Labor'"));
            Assert.Equal(shown, Screen.Shown.Count);

            string backup = project + ".schema_update_backup";
            Assert.True(File.Exists(backup));
            Assert.Equal(0.0, Convert.ToDouble(Databases.Scalar(backup, "select schema_version from version")));
            Assert.Equal(1L, Databases.Scalar(backup, "select count(*) from LooseParts"));
        }

        [Fact]
        public void A_project_at_the_latest_schema_is_left_alone_without_a_backup()
        {
            string project = Databases.Create("current.vlist", "components.sql", "project.sql");
            new vListMergeTable().open(project);
            File.Delete(project + ".schema_update_backup");
            // What v1 would drop, were it run again.
            Databases.Execute(project, "alter table LooseParts add column revit_family text default ''");

            new vListMergeTable().open(project);

            Assert.False(File.Exists(project + ".schema_update_backup"));
            Assert.Equal(1L, Databases.Scalar(project, "select count(*) from LooseParts"));
        }

        [Fact]
        public void A_project_that_has_columns_of_a_later_step_already_is_upgraded_without_a_message()
        {
            string project = Databases.Create("owner.vlist", "components.sql", "project.sql");
            // v3 adds map.owner and map_pipeType.weight: here both are there already.
            Databases.Execute(project, "alter table map add column owner TEXT default 'U';" +
                "alter table map_pipeType add column weight double default 0.0;");
            int shown = Screen.Shown.Count;

            new vListMergeTable().open(project);

            Assert.Equal(shown, Screen.Shown.Count);
            Assert.Equal(4.1, Convert.ToDouble(Databases.Scalar(project, "select schema_version from version")));
            Assert.Contains("labor_gid", Databases.Columns(project, "HangerParts"));
        }
    }
}
