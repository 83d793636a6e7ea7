using System;
using System.Windows.Forms;
using vListData;
using static vListData.UtilityFunctions;

namespace vListData {
    class CopyHeader : UtilityFunctions {
        //===========
        public CopyHeader(string soruceFileName) {
            string projectPath = table.project.ProjectFilePath;
            // The current project header is replaced wholesale inside one transaction, then the
            // source file is detached.
            SqlUtils.executeNonQuery(
                  "ATTACH  '" + SqlUtils.fixText(soruceFileName) + "' as src;" +
                  "begin transaction;" +
                  "delete from project;" +
                  "insert into project select * from src.project;" +
                  "commit;" +
                  "DETACH  src;");
            // could be used to update drive paths to new computer, but project file will be rewritten on 
            // save
            SqlUtils.executeNonQuery("update project set project_path = '" + SqlUtils.fixText(projectPath) + "';");
            // new guid
            table.project.ProjectFilePath = projectPath;
            // A new GUID marks this as a separate Revit project instead of the one the header came
            // from.
            table.project.RevitProjectPath = System.Guid.NewGuid().ToString();

            // new created_at for required to syncProject
            table.project.created_at_utc = DateTimeOffset.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm'Z'");


            utilityFunctionsEvent("copyheader");
        }
    }

}
