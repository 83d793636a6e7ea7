/*
 * Keeps the company address details in one static AddressInfo and persists them as JSON at the
 * configured company info path. init seeds that file once, copying a companyInfo.json from the
 * stock listing data folder when present and otherwise writing the current AddressInfo; read loads
 * the file back, and write saves the in-memory details over it. Since all members are static,
 * every caller shares the same AddressInfo.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using BelsaVia;

namespace vCalcDataReports
{
    /// <summary>
    /// Storage of the company address information.
    /// </summary>
    public class Company_Info
    {

        /// <summary>
        /// Starts as a default instance; read always replaces it with a non-null instance, and
        /// write falls back to a default if it is null.
        /// </summary>
        public static AddressInfo AddressInfo { get; set; } = new AddressInfo();

        public static void init()
        {

            try
            {
                string outputPath = configNameSpace.configHA.CompanyInfoFilePath;

                string outputDirectory = Path.GetDirectoryName(outputPath);

                // Check if outputDirectory is not null or empty before checking if it exists
                if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
                {
                    Directory.CreateDirectory(outputDirectory);
                }
                // An existing file is never overwritten here, so details saved by write survive
                // later init calls.
                if (File.Exists(outputPath))
                {
                    log.info(log.eApp.COMMON, "Company info already exists");
                    return;
                }
                string source = configNameSpace.configHA.vikingStockListingData + "\\companyInfo.json";
                log.info(log.eApp.COMMON, "Start company info source:" + source);
                if (File.Exists(source))
                {
                    log.info(log.eApp.COMMON, "Start company info dest:" + outputPath);
                    File.Copy(source, outputPath);

                }
                else
                {
                    // With no seed file, whatever AddressInfo holds at this point (defaults unless
                    // already set) becomes the stored file.
                    write();
                }


                log.info(log.eApp.COMMON, "Done company info");
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.COMMON, "Company info initialization failed " + e.Message, true);
            }
        }


        /// <summary>
        /// A missing, blank, unparsable or null-deserializing file leaves a fresh default
        /// AddressInfo instead of throwing.
        /// </summary>
        public static void read()
        {
            try
            {
                string outPath = configNameSpace.configHA.CompanyInfoFilePath;
                if (!File.Exists(outPath))
                {
                    AddressInfo = new AddressInfo();
                    return;
                }

                string json = File.ReadAllText(outPath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    AddressInfo = new AddressInfo();
                    return;
                }

                AddressInfo = JsonConvert.DeserializeObject<AddressInfo>(json) ?? new AddressInfo();

            }
            catch
            {
                AddressInfo = new AddressInfo();
            }


        }

        /// <summary>
        /// Unlike init and read, write catches nothing, so I/O errors reach its caller; inside init
        /// they are caught and logged.
        /// </summary>
        public static void write()
        {
            string outputPath = configNameSpace.configHA.CompanyInfoFilePath;
            string outputDirectory = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(outputDirectory) && !Directory.Exists(outputDirectory))
            {
                Directory.CreateDirectory(outputDirectory);
            }
            string jsonString = JsonConvert.SerializeObject(AddressInfo ?? new AddressInfo(), Formatting.Indented);
            File.WriteAllText(outputPath, jsonString);
        }
    }
}
