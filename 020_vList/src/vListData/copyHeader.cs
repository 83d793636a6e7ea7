/*
 * Replaces the project table's rows with those from another project file through an SQLite ATTACH
 * inside a single transaction. It then restores this project's own path, assigns a fresh GUID to
 * RevitProjectPath, stamps a UTC creation time to the minute, and raises "copyheader".
 */
using System;
using System.Linq;

namespace vListData;
internal class CopyHeader:UtilityFunctions {

    public CopyHeader(string soruceFileName) {

        string currentPath = table.project.ProjectFilePath;
        SqlUtils.executeNonQuery("ATTACH  '" + SqlUtils.fixText(soruceFileName) + @"' as src;begin transaction;delete from project;insert into project select * from src.project;commit;DETACH  src;");

        // The copied rows carry the source file's project_path, so the current path is written
        // back.
        SqlUtils.executeNonQuery("update project set project_path = '" + SqlUtils.fixText(currentPath) + @"';");

        table.project.ProjectFilePath = currentPath;
        table.project.RevitProjectPath = System.Guid.NewGuid().ToString();
        table.project.created_at_utc = System.DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");

        utilityFunctionsEvent("copyheader");
    }

}
