using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using vList.windows;
using System.IO;
using ZenbeRel;
using BelsaVia;
using System.Linq;
using Newtonsoft.Json;
using System.Data.SQLite;
using System.Net.NetworkInformation;
using System.Diagnostics;
using vListData;
using System.Linq.Expressions;
using System.Data.OleDb;
using System.Windows.Media.Animation;
using System.Resources;


namespace vList.Testing
{
    public static class tests
    {
        #region Tests - they are actually json compare in C# - not Unit testing
        /// <summary>
        /// The folder is written with doubled backslashes, which Windows accepts as single
        /// separators.
        /// </summary>
        static readonly string baseFolder = "c:\\\\programdata\\\\viking\\\\vlist\\\\tests";
        /// <summary>
        /// The steps run in order and stop at the first failure. The export dump and the tyl
        /// imports both return -2, so that code alone does not say which step failed.
        /// </summary>
        public static int Run()
        {
            ZenbeRel.res.setCulture("en", true);        // Initialize resources early
            // Copy test files from test directory to base directory
            if (CopyTestFiles() != 0) { return -10; }
            if (RunExportTexts() != 0) { return -2; }
            if (RunImportTests("lanvozo") != 0) { return -1; }
            if (RunImportTests("tyl") != 0) { return -2; }
            return 0;
        }

        
        /// <summary>
        /// Copies test files from the local test directory to the base test folder using relative path.
        /// This ensures that all required test files are available in the expected location before running tests.
        /// </summary>
        /// <returns>0 if copy is successful, negative error code if failed</returns>
        private static int CopyTestFiles()
        {
            try
            {
                // Use relative path to find test files in the project directory
                string suiteFolder = Path.GetFullPath(Path.Combine(Directory.GetCurrentDirectory(), "tests"));

                tests.Msg(0, $"Starting test file copy from: {suiteFolder}");
                tests.Msg(0, $"Target directory: {baseFolder}");

                if (!Directory.Exists(suiteFolder))
                {
                    return tests.Msg(-10, $"Source test directory not found: {suiteFolder}");
                }

                if (!Directory.Exists(baseFolder))
                {
                    Directory.CreateDirectory(baseFolder);
                    tests.Msg(0, $"Created target directory: {baseFolder}");
                }

                int filesCopied = tests.CopyDirectory(suiteFolder, baseFolder);
                if (filesCopied >= 0)
                {
                    tests.Msg(0, $"Successfully copied {filesCopied} files from {suiteFolder} to {baseFolder}");
                    return 0;
                }
                else
                {
                    return tests.Msg(-11, "Error occurred during file copying");
                }
            }
            catch (Exception ex)
            {
                return tests.Msg(-12, $"Exception copying test files: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Recursively copies all files from source directory to destination directory
        /// </summary>
        /// <param name="sourceDir">Source directory path</param>
        /// <param name="destDir">Destination directory path</param>
        /// <returns>Number of files copied, or -1 on error</returns>
        private static int CopyDirectory(string sourceDir, string destDir)
        {
            int totalFilesCopied = 0;
            
            try
            {
                // Ensure destination directory exists
                if (!Directory.Exists(destDir))
                {
                    Directory.CreateDirectory(destDir);
                }

                // Copy all files in current directory
                string[] files = Directory.GetFiles(sourceDir);
                foreach (string file in files)
                {
                    string fileName = Path.GetFileName(file);
                    string destFile = Path.Combine(destDir, fileName);
                    
                    try
                    {
                        // Existing files are overwritten, so any edited baselines in the target
                        // folder are replaced by the suite copies.
                        File.Copy(file, destFile, overwrite: true);
                        totalFilesCopied++;
                    }
                    catch (Exception fileEx)
                    {
                        tests.Msg(0, $"Failed to copy {fileName}: {fileEx.Message}");
                        // Stops at the first file that cannot be copied; files already copied stay
                        // in place.
                        return -1; // Fatal error when we can't copy a file
                    }
                }

                // Recursively copy subdirectories
                string[] directories = Directory.GetDirectories(sourceDir);
                foreach (string directory in directories)
                {
                    string dirName = Path.GetFileName(directory);
                    string destSubDir = Path.Combine(destDir, dirName);
                    
                    int subDirCount = tests.CopyDirectory(directory, destSubDir);
                    if (subDirCount < 0)
                    {
                        return -1; // Propagate error up
                    }
                    totalFilesCopied += subDirCount;
                }

                return totalFilesCopied;
            }
            catch (Exception ex)
            {
                tests.Msg(0, $"Error copying directory {sourceDir}: {ex.Message}");
                return -1;
            }
        }
        
        #region Test helpers
        /// <summary>
        /// Logs a message and returns the error code for consistent error reporting.
        /// This method is used by the test suite to maintain clean, readable code
        /// with consistent error handling patterns.
        /// </summary>
        /// <param name="er">Error code to return (0 for info, negative for errors)</param>
        /// <param name="msg">Message to log</param>
        /// <returns>The error code that was provided</returns>
        public static int Msg(int er, string msg)
        {
            // Every message goes to both the console and the log at warning level, including the
            // informational code 0.
            Console.WriteLine(msg);
            log.warn(log.eApp.vList, msg);
            return er;
        }
        
        /// <summary>
        /// Scans the specified test directory for test files and returns their base names (without extension).
        /// This is used to dynamically discover test cases rather than using hardcoded lists,
        /// making the test suite more maintainable and flexible.
        /// </summary>
        /// <param name="fullTestPath">Full path to the test directory</param>
        /// <param name="fileExtension">File extension to search for (e.g., "lanvozo", "tyl")</param>
        /// <returns>List of test base names found in the directory</returns>
        private static List<string> GetTestFiles(string fullTestPath, string fileExtension)
        {
            // Every failure returns an empty list, so callers treat errors the same as "no tests".
            try
            {
                if (!Directory.Exists(fullTestPath))
                {
                    tests.Msg(0, $"Test directory not found: {fullTestPath}");
                    return new List<string>();
                }

                // Get all files with the specified extension and remove the extension from the names
                var files = Directory.GetFiles(fullTestPath, $"*.{fileExtension}")
                                   .Select(file => Path.GetFileNameWithoutExtension(file))
                                   .ToList();

                if (files.Count == 0)
                {
                    tests.Msg(0, $"No {fileExtension.ToUpper()} files found in: {fullTestPath}");
                    return new List<string>();
                }

                return files;
            }
            catch (Exception ex)
            {
                tests.Msg(0, $"Error getting {fileExtension.ToUpper()} test files: {ex.Message}");
                return new List<string>();
            }
        }
        #endregion
        /// <summary>
        /// Executes import tests by processing files dynamically discovered from the import/&lt;testType&gt; directory.
        /// For each test file, it imports the file and compares the generated JSON output
        /// against the expected base JSON file.
        /// </summary>
        /// <param name="testType">Test type for progress messages ("lanvozo"/"tyl"/etc)</param>
        /// <returns>0 if all tests pass, non-zero error code if any test fails</returns>
        private static int RunImportTests(string testType)
        {
            // Setup paths
            string fullTestPath = Path.GetFullPath(Path.Combine(baseFolder, "import", testType));
            
            // Get all test files dynamically
            var testFiles = GetTestFiles(fullTestPath, testType);
            if (testFiles.Count == 0)
            {
                // Returns 0, so a missing directory for an import type counts as a pass.
                return tests.Msg(0, $"No {testType.ToUpper()} test files to run");
            }
            
            var testDir = fullTestPath;
            foreach (var testCase in testFiles)
            {
                tests.Msg(0, $"Starting:{testCase}");
                // Setup paths for this test case
                var TestPath = testDir + "\\" + testCase + "." + testType;
                var jsonPath = testDir + "\\" + testCase + ".json";
                var jsonPathBase = testDir + "\\" + testCase + ".json.base";
                var vlistPath = testDir + "\\" + testCase + ".vlist";
                int errorCode;
                // Run test for this specific case
                if (!new FileInfo(TestPath).Exists)
                    return tests.Msg(1, "File not found: " + TestPath + " - EXITING ON FIRST ERROR");
                if (testType == "lanvozo")
                    errorCode = LANVOZO.lanvozo.import(TestPath, true);
                else
                    errorCode = TYL.tyl.import(TestPath, true);
                // The import must write the .json and .vlist files next to the source file; both
                // are checked below.
                if (errorCode != 0)
                {
                    return tests.Msg(2, $"Import failed for {testCase}.{testType} (error code: {errorCode}) - EXITING ON FIRST ERROR");
                }
                // Validate that output JSON was created and compare
                if (!new FileInfo(jsonPath).Exists)
                    return tests.Msg(3, "JSON file not found: " + jsonPath + " - EXITING ON FIRST ERROR");    // The import failed to create the JSON file
                if (!new FileInfo(vlistPath).Exists)
                    return tests.Msg(4, "vList file not found: " + vlistPath + " - EXITING ON FIRST ERROR");    // The import failed to create the vList file
                if (!new FileInfo(jsonPathBase).Exists)
                {
                    // The first run adopts the output as the baseline, so that comparison always
                    // matches.
                    try
                    {
                        File.Copy(jsonPath, jsonPathBase, true);
                    }
                    catch (Exception ex)
                    {
                        return tests.Msg(5, $"ERROR: Failed to create base file for {testCase}: {ex.Message} - EXITING ON FIRST ERROR");
                    }
                }
                try
                {
                    string jsonContent = File.ReadAllText(jsonPath);
                    string baseContent = File.ReadAllText(jsonPathBase);

                    if (TextFileConentDfferences(jsonContent, baseContent) != 0)
                    {
                        // Any mismatch returns -3; the details have already been logged by the
                        // comparison.
                        return -3;
                    }
                }
                catch (Exception ex)
                {
                    return tests.Msg(7, $"ERROR: Failed to compare JSON files for {testCase}: {ex.Message} - EXITING ON FIRST ERROR");
                }                
                tests.Msg(0, "Finished:" + testCase);
            }

            return 0;
        }

        public static int DumpAllTablesToCsv(string mdbFilePath)
        {
            return MdbToCsvDumper.DumpMdbToCsv(mdbFilePath);
        }
        public static int DumpToSpecificDirectory(string mdbFilePath, string outputDirectory)
        {
            return MdbToCsvDumper.DumpMdbToCsv(mdbFilePath, outputDirectory);
        }
        public static List<string> GetAllTableNames(string mdbFilePath)
        {
            return MdbToCsvDumper.GetTableNames(mdbFilePath);
        }


        /// <summary>
        /// Executes LANVOZO-to-CSV dump tests by processing files dynamically discovered from the import/lanvozo directory.
        /// For each test file, it dumps the LANVOZO tables using MdbToCsvDumper and compares the generated CSV files
        /// against the expected base CSV files, immediately exiting on any mismatch or error.
        /// </summary>
        /// <returns>0 if all tests pass, negative error code if any test fails</returns>
        public static int RunExportTexts()
        {
            // Setup paths
            string importPath1 = Path.Combine(baseFolder, "import", "lanvozo");
            string ExportPath1   = Path.Combine(baseFolder, "export", "lanvozo");
            string importPath = Path.GetFullPath(importPath1);
            string ExportPath   = Path.GetFullPath(ExportPath1);
            
            if (!Directory.Exists(importPath))
            {
                return tests.Msg(-1, "Import directory not found: " + importPath);
            }

            // Ensure export directory exists
            try
            {
                if (!Directory.Exists(ExportPath))
                {
                    Directory.CreateDirectory(ExportPath);
                    tests.Msg(0, "Created export directory: " + ExportPath);
                }
            }
            catch (Exception ex)
            {
                return tests.Msg(-2, "Failed to create export directory: " + ex.Message);
            }

            // Get all LANVOZO files dynamically
            var lanvozoFiles = GetTestFiles(importPath, "lanvozo");
            if (lanvozoFiles.Count == 0)
            {
                // Unlike RunImportTests, finding no files here is treated as a failure.
                return tests.Msg(-3, "No LANVOZO files found in import directory: " + importPath);
            }

            int processedFiles = 0;
            
            // Table names to process
            var tableNames = new List<string>
            {
                "mainheader",
                "maindata", 
                "lineheader",
                "linedata",
                "hangerheader",
                "hangerdata",
                "miscdata"
            };

            foreach (var fileName in lanvozoFiles)
            {
                string sourceLanvozoPath = Path.Combine(importPath, $"{fileName}.lanvozo");
                // Each source file gets its own subfolder, holding both the fresh CSV files and
                // their .base baselines.
                string baseFolderPath = Path.Combine(ExportPath, fileName);

                try
                {
                    tests.Msg(0, $"Processing: {fileName}.lanvozo");

                    // Create base folder if it doesn't exist
                    if (!Directory.Exists(baseFolderPath))
                    {
                        Directory.CreateDirectory(baseFolderPath);
                    }

                    // Dump tables directly to base folder
                    int dumpResult = Testing.MdbToCsvDumper.DumpMdbToCsv(sourceLanvozoPath, baseFolderPath);
                    if (dumpResult != 0)
                    {
                        return tests.Msg(-4, $"FAILED to dump {fileName}.lanvozo (error code: {dumpResult}) - EXITING ON FIRST ERROR");
                    }

                    // Process each expected table file
                    foreach (string tableName in tableNames)
                    {
                        string csvFilePath = Path.Combine(baseFolderPath, $"{tableName}.csv");
                        string baseFilePath = Path.Combine(baseFolderPath, $"{tableName}.csv.base");

                        // Check if CSV file was created
                        if (!File.Exists(csvFilePath))
                        {
                            return tests.Msg(-5, $"ERROR: CSV file not created for table {tableName} in {fileName}.lanvozo - EXITING ON FIRST ERROR");
                        }

                        // Create base file if it doesn't exist
                        if (!File.Exists(baseFilePath))
                        {
                            try
                            {
                                File.Copy(csvFilePath, baseFilePath, true);
                            }
                            catch (Exception ex)
                            {
                                return tests.Msg(-6, $"ERROR: Failed to create base file for {tableName} in {fileName}: {ex.Message} - EXITING ON FIRST ERROR");
                            }
                        }
                        else
                        {
                            // Compare with base file
                            try
                            {
                                string csvContent = File.ReadAllText(csvFilePath);
                                string baseContent = File.ReadAllText(baseFilePath);

                                // An exact text comparison, so any change in culture formatting or
                                // encoding counts as a mismatch.
                                if (csvContent != baseContent)
                                {
                                    // Report the mismatch and exit on first mismatch
                                    tests.Msg(0, "=== FIRST MISMATCH DETECTED - DETAILED REPORT ===");
                                    tests.Msg(0, "File: " + fileName + ".lanvozo");
                                    tests.Msg(0, "Table: " + tableName);
                                    tests.Msg(0, "CSV file: " + csvFilePath);
                                    tests.Msg(0, "Base file: " + baseFilePath);
                                    tests.Msg(0, "");
                                    LogContentDifferences(csvContent, baseContent, fileName, tableName);
                                    tests.Msg(0, "=== END MISMATCH REPORT ===");
                                    return -7; // Fatal error - exit on first mismatch
                                }
                            }
                            catch (Exception ex)
                            {
                                return tests.Msg(-8, $"ERROR: Failed to compare CSV files for table {tableName} in {fileName}: {ex.Message} - EXITING ON FIRST ERROR");
                            }
                        }
                    }

                    processedFiles++;
                }
                catch (Exception ex)
                {
                    return tests.Msg(-9, $"EXCEPTION: Error processing {fileName}.lanvozo: {ex.Message} - EXITING ON FIRST EXCEPTION");
                }
            }



            tests.Msg(0, $"LANVOZO to CSV dump completed successfully. Processed {processedFiles} files with no mismatches or errors.");
            return 0;
        }

        /// <summary>
        /// Logs detailed information about content differences between CSV and base files
        /// </summary>
        private static void LogContentDifferences(string csvContent, string baseContent, string fileName, string tableName)
        {
            try
            {
                // Empty lines are dropped, so CR/LF versus LF, or blank lines alone, do not change
                // the line counts.
                string[] csvLines = csvContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string[] baseLines = baseContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                tests.Msg(0, $"  Content difference details for {fileName} - {tableName}:");
                tests.Msg(0, $"  CSV lines: {csvLines.Length}, Base lines: {baseLines.Length}");
                
                if (csvLines.Length != baseLines.Length)
                {
                    tests.Msg(0, $"  Line count differs: CSV={csvLines.Length}, Base={baseLines.Length}");
                }
                
                // Compare first few lines as examples
                int linesToCompare = Math.Min(Math.Min(csvLines.Length, baseLines.Length), 5);
                int diffCount = 0;
                
                for (int i = 0; i < linesToCompare && diffCount < 3; i++)
                {
                    if (i < csvLines.Length && i < baseLines.Length && csvLines[i] != baseLines[i])
                    {
                        diffCount++;
                        tests.Msg(0, $"  Line {i + 1} differs:");
                        tests.Msg(0, $"    CSV:  '{csvLines[i]}'");
                        tests.Msg(0, $"    Base: '{baseLines[i]}'");
                    }
                }
                
                if (diffCount == 0 && csvLines.Length == baseLines.Length)
                {
                    tests.Msg(0, "  Files have same structure but different content (possibly whitespace/encoding differences)");
                }
            }
            catch (Exception ex)
            {
                tests.Msg(0, $"  Error analyzing content differences: {ex.Message}");
            }
        }

        /// <summary>
        /// Matches dates such as 12/31/2024 or 1-2-24, with an optional time and AM/PM.
        /// </summary>
        static bool ContainsDateOrTime(string line)
        {
            if (string.IsNullOrEmpty(line)) return false;

            // Common date/time patterns
            return System.Text.RegularExpressions.Regex.IsMatch(line, @"\d{1,2}[/-]\d{1,2}[/-]\d{2,4}") ||
                   System.Text.RegularExpressions.Regex.IsMatch(line, @"\d{1,2}[/-]\d{1,2}[/-]\d{4}\s+\d{1,2}:\d{2}:\d{2}\s+(AM|PM)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Compares two texts line by line, ignoring lines that contain a date or time
        /// </summary>
        private static int TextFileConentDfferences(string jsonContent, string baseContent)
        {
            try
            {
                // Empty entries are removed, so line numbers in the report count non-empty lines
                // only.
                string[] csvLines = jsonContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                string[] baseLines = baseContent.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                if (csvLines.Length != baseLines.Length)
                {
                    tests.Msg(0, $"  Line count differs: Text={csvLines.Length}, Base={baseLines.Length}");
                    // Any difference in line count fails, even if the extra lines contain dates.
                    return -1;
                }
                else
                {
                    // Compare all lines, report the first difference
                    int linesToCompare = Math.Min(csvLines.Length, baseLines.Length);

                    for (int i = 0; i < linesToCompare; i++)
                    {
                        if (i < csvLines.Length && i < baseLines.Length && csvLines[i] != baseLines[i])
                        {
                            // A differing line is tolerated if either side contains a date, so
                            // timestamps do not break the comparison.
                            if (!ContainsDateOrTime(csvLines[i]) && !ContainsDateOrTime(baseLines[i]))
                            {
                                tests.Msg(0, $"  Line {i + 1} differs:");
                                tests.Msg(0, $"    JSON: '{TruncateString(csvLines[i])}'");
                                tests.Msg(0, $"    Base: '{TruncateString(baseLines[i])}'");
                                return -2;
                            }
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                tests.Msg(0, $"  Error analyzing JSON content differences: {ex.Message}");
                return -3;
            }

            return 0;
        }

        /// <summary>
        /// Truncates a string to a specified length, adding ellipsis if needed
        /// </summary>
        private static string TruncateString(string input, int maxLength = 100)
        {
            if (string.IsNullOrEmpty(input) || input.Length <= maxLength)
                return input;
                
            // Keeps 97 characters and adds "...", so the result is exactly maxLength long.
            return input.Substring(0, maxLength - 3) + "...";
        }
        #endregion

    }
}
