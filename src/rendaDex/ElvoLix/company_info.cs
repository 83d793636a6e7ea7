/*
 * Holds company address details in a static AddressInfo backed by a JSON file at the configured
 * company info path. init seeds that file once: it leaves an existing file alone, otherwise copies
 * companyInfo.json from the stock listing data folder, or writes out whatever AddressInfo
 * currently holds when no such file exists. read loads the file into AddressInfo and write saves
 * it back, and both resolve the path from configuration on every call.
 */
namespace ElvoLix {
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using BelsaVia;
    using configNameSpace;

    public class Company_Info {
        /// <summary>
        /// The stock listing root sits under the program data folder, and the data folder below is
        /// derived from it on each access.
        /// </summary>
        private static string vikingProgramDataStockListing { get; set; } = configCommon.vikingProgramData + @"vList\";
        public static AddressInfo AddressInfo { get; set; } = new AddressInfo();
        public static string vikingStockListingData => vikingProgramDataStockListing + @"data\";

        public static void init() {
            try {
                string destinationFilePath = configNameSpace.configCAA.CompanyInfoFilePath;
                string destinationDirectory = Path.GetDirectoryName(destinationFilePath);

                if (!string.IsNullOrWhiteSpace(destinationDirectory) && !Directory.Exists(destinationDirectory)) {
                    Directory.CreateDirectory(destinationDirectory);
                }

                if (File.Exists(destinationFilePath)) {
                    log.info(log.eApp.Vik2, "Company info already exists");
                    return;
                }

                string sourceFilePath = vikingStockListingData + @"\companyInfo.json";

                log.info(log.eApp.Vik2, "Start company info source:" + sourceFilePath);

                if (File.Exists(sourceFilePath)) {
                    log.info(log.eApp.Vik2, "Start company info dest:" + destinationFilePath);
                    File.Copy(sourceFilePath, destinationFilePath);
                }
                else {
                    // Without a bundled source, AddressInfo is still the default new instance
                    // unless something assigned it earlier, so the seeded file holds empty
                    // defaults; an exception here is caught below and logged as fatal.
                    write();
                }

                log.info(log.eApp.Vik2, "Done company info");
            }
            catch (Exception ex) {
                log.fatal(log.eApp.Vik2, "Company info initialization failed " + ex.Message, true);
            }
        }

        public static void read() {
            try {
                string filePath = configNameSpace.configCAA.CompanyInfoFilePath;

                if (!File.Exists(filePath)) {
                    AddressInfo = new AddressInfo();
                    return;
                }

                string fileContents = File.ReadAllText(filePath);

                if (string.IsNullOrWhiteSpace(fileContents)) {
                    AddressInfo = new AddressInfo();
                    return;
                }

                AddressInfo deserialized = JsonConvert.DeserializeObject<AddressInfo>(fileContents);
                // A JSON literal null deserializes to null, so this fallback keeps AddressInfo
                // non-null after every read.
                AddressInfo = deserialized ?? new AddressInfo();
            }
            catch {
                AddressInfo = new AddressInfo();
                // swallow errors intentionally
            }
        }

        public static void write() {
            string filePath = configNameSpace.configCAA.CompanyInfoFilePath;
            string directory = Path.GetDirectoryName(filePath);

            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory)) {
                Directory.CreateDirectory(directory);
            }

            string json = JsonConvert.SerializeObject(AddressInfo ?? new AddressInfo(), Formatting.Indented);
            File.WriteAllText(filePath, json);
        }
    }
}
