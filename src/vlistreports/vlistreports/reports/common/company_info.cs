/*
 * Keeps the company address in a static AddressInfo. init seeds the company info file by copying
 * companyInfo.json from the listing data folder when the file is absent; read loads that JSON into
 * AddressInfo, and write saves AddressInfo back as indented JSON.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using BelsaVia;
using log = BelsaVia.log;

namespace vListReports.reports.common
{
    public class Company_Info
    {
        public static AddressInfo AddressInfo { get; set; } = new AddressInfo();

        public static void init()
        {
            try
            {
                if (File.Exists(config_vList.CompanyInfoFilePath))
                {
                    log.info(log.eApp.vListReports, "Company info already exists");
                    // An existing file is never replaced by init.
                    return;
                }

                string regPath = config_vList.vikingStockListingData + "\\companyInfo.json";
                log.info(log.eApp.vListReports, "Start company info source:" + regPath);

                if (File.Exists(regPath))
                {
                    log.info(log.eApp.vListReports, "Start company info dest:" + config_vList.CompanyInfoFilePath);
                    File.Copy(regPath, config_vList.CompanyInfoFilePath);
                }
                log.info(log.eApp.vListReports, "Done company info");
            }
            catch (Exception er)
            {
                // Any failure is logged as fatal and not rethrown, so startup carries on without
                // the file.
                log.fatal(log.eApp.vListReports, "Company info initialization failed " + er.Message, true);

            }
        }

        static public void read()
        {
            try
            {
                // Any failure, such as a missing file or bad JSON, is swallowed and the previous
                // AddressInfo is kept. A file that holds the JSON null sets AddressInfo to null.
                AddressInfo = JsonConvert.DeserializeObject<AddressInfo>(File.ReadAllText(configNameSpace.configCommon.CompanyInfoFilePath));
            } catch { }
        }

        static public void write()
        {
            string jsonAddress = JsonConvert.SerializeObject(AddressInfo, Formatting.Indented);
            // Overwrites the whole file with the current AddressInfo.
            File.WriteAllText(configNameSpace.configCommon.CompanyInfoFilePath, jsonAddress);
        }
    }
}
