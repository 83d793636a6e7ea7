/*
 * Writes welded and threaded label jobs as XML files in the optimizer output folder, and sends
 * those files to a label print server over TCP. Callers fill the static NiceLabelJob state: call
 * its init, create labels, call each label's init and then addVar per variable, and set the do
 * flags and optional from/to ranges. The write methods turn each selected label into an
 * IT_LABEL_DATA block of variable lines. print_nice_labels later reads whatever files exist and
 * posts each one as a raw HTTP request. File names use the project gid when projOptimizer.is_vfab
 * is set and the project name otherwise, and every method follows that rule.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using configNameSpace;

namespace vListReports.optimizer
{
    public class NiceLabels
    {
        /// <summary>
        /// Rebuilds the welded file from NiceLabelJob.welded_labels. The old file is deleted first,
        /// so when weld labels are off or the list is empty the method returns 0 and no file
        /// remains. It returns -1 on any exception, including a null welded_labels while
        /// doWeldLabels is true.
        /// </summary>
        public static int writeNiceLabelFiles_welded()
        {
            bool doThisLabel = true;
            // Both candidate names are built, and is_vfab selects the gid-based one.
            string fileNameWelded = projOptimizer.output_folder + projOptimizer.project_name + "_NICE_W.XML";
            string fileNameWeldedPath = projOptimizer.output_folder + projOptimizer.vfm_project_gid.ToString() + "_NICE_W.XML";
            string fileNameWeldedSelect = fileNameWelded;

            if (projOptimizer.is_vfab)
            {
                fileNameWeldedSelect = fileNameWeldedPath;
            }


            List<string> fileLines = new List<string>();
            int textFileLabelCount = 1;
            int currLabel = 0;
            int counter = 0;


            try
            {

                if (File.Exists(fileNameWeldedSelect)) { File.Delete(fileNameWeldedSelect); }

                if (NiceLabelJob.doWeldLabels)
                {
                    if (NiceLabelJob.welded_labels.Count > 0)
                    {


                        try
                        {

                            //Complete Heading
                            string line = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<NICELABEL_JOB>";
                            // This entry contains an embedded CRLF, so the single list entry
                            // writes the XML declaration and the NICELABEL_JOB opening tag on
                            // separate lines.
                            fileLines.Add(line);
                            // time_stamp is formatted with DateTime's default ToString, so the
                            // text follows the current culture.
                            string user_time = "<TIMESTAMP>" + NiceLabelJob.time_stamp.ToString() + "</TIMESTAMP>\r\n";
                            user_time += "<USER>" + NiceLabelJob.user + "</USER>";
                            fileLines.Add(user_time);


                            foreach (welded_nice_label label in NiceLabelJob.welded_labels)
                            {


                                textFileLabelCount++;
                                currLabel++;

                                // A range applies only when doWeldRange is not 1 and both weldFrom
                                // and weldTo are nonzero; a 0 in either bound means every label is
                                // written. currLabel is the label's 1-based position in
                                // welded_labels.
                                if (projOptimizer.doWeldRange != 1 && NiceLabelJob.weldFrom != 0 && NiceLabelJob.weldTo != 0)
                                {
                                    // Example: weldFrom 3 and weldTo 5 over seven labels writes
                                    // labels 3, 4 and 5. If weldFrom is greater than weldTo, no
                                    // label is written, but the file still gets its header and
                                    // closing tag.
                                    if (NiceLabelJob.weldFrom <= NiceLabelJob.weldTo)
                                    {
                                        if (currLabel >= NiceLabelJob.weldFrom && currLabel <= NiceLabelJob.weldTo)
                                        {
                                            doThisLabel = true;
                                        }
                                        else
                                        {
                                            doThisLabel = false;
                                        }
                                    }
                                    else
                                    {
                                        doThisLabel = false;
                                    }
                                }
                                else
                                {
                                    doThisLabel = true;
                                }


                                if (doThisLabel)
                                {
                                    counter++;
                                    fileLines.Add("<IT_LABEL_DATA>");
                                    // Variables are written in the order addVar added them.
                                    foreach (nice_label_variable v in label.variables)
                                    {

                                        // Each variable becomes one XML line. Values have "&", "<"
                                        // and ">" escaped.
                                        fileLines.Add(v.variable_file_line);

                                    }
                                    fileLines.Add("</IT_LABEL_DATA>");
                                }
                            }



                            // The closing tag is added even when the range selected no labels.
                            line = "</NICELABEL_JOB>";
                            fileLines.Add(line);





                            //write file
                            System.IO.File.WriteAllLines(fileNameWeldedSelect, fileLines.ToArray());

                        }
                        catch
                        {
                            // Failures while building lines happen before WriteAllLines. Because
                            // the old file was already deleted, they leave no file.
                            return -1;
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }

            return 0;

        }
        /// <summary>
        /// Deletes the welded file, using the gid-named file for vfab projects.
        /// </summary>
        public static int clearNiceLabelFiles_welded()
        {
            // Uses the same gid-or-name rule as writeNiceLabelFiles_welded, written as one
            // conditional.
            string fileNameWelded = projOptimizer.is_vfab ? projOptimizer.output_folder + projOptimizer.vfm_project_gid.ToString() + "_NICE_W.XML" : projOptimizer.output_folder + projOptimizer.project_name + "_NICE_W.XML";

            try
            {
                if (File.Exists(fileNameWelded)) { File.Delete(fileNameWelded); }
                // A missing file is not an error; the method returns 0 whether or not there was a
                // file to delete.
                return 0;
            }
            catch
            {
                return -1;
            }

        }
        /// <summary>
        /// Deletes the threaded file under the same gid-or-name rule. It returns 0 when the file is
        /// gone or never existed, and -1 if the delete throws.
        /// </summary>
        public static int clearNiceLabelFiles_threaded()
        {
            string fileNameThreaded = projOptimizer.is_vfab ? projOptimizer.output_folder + projOptimizer.vfm_project_gid.ToString() + "_NICE_T.XML" : projOptimizer.output_folder + projOptimizer.project_name + "_NICE_T.XML";
            try
            {
                if (File.Exists(fileNameThreaded)) { File.Delete(fileNameThreaded); }
                return 0;
            }
            catch
            {
                return -1;
            }

        }
        /// <summary>
        /// Follows the same flow as writeNiceLabelFiles_welded, over threaded_labels, using
        /// doThreadLabels, doThreadRange, threadFrom/threadTo and the _NICE_T.XML name.
        /// </summary>
        public static int writeNiceLabelFiles_threaded()
        {
            bool doThisLabel = true;
            string fileNameThreaded = projOptimizer.output_folder + projOptimizer.project_name + "_NICE_T.XML";
            string fileNameThreadedPath = projOptimizer.output_folder + projOptimizer.vfm_project_gid.ToString() + "_NICE_T.XML";
            string fileNameThreadedSelect = fileNameThreaded;

            if (projOptimizer.is_vfab)
            {
                fileNameThreadedSelect = fileNameThreadedPath;
            }


            List<string> fileLines = new List<string>();
            int textFileLabelCount = 1;
            int currLabel = 0;
            int counter = 0;


            try
            {

                // Deleting first means a disabled or empty threaded job leaves no older file
                // behind for print_nice_labels to send.
                if (File.Exists(fileNameThreadedSelect)) { File.Delete(fileNameThreadedSelect); }
                if (NiceLabelJob.doThreadLabels)
                {
                    if (NiceLabelJob.threaded_labels.Count > 0)
                    {
                        try
                        {

                            //Complete Heading
                            string line = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<NICELABEL_JOB>";
                            fileLines.Add(line);
                            string user_time = "<TIMESTAMP>" + NiceLabelJob.time_stamp.ToString() + "</TIMESTAMP>\r\n";
                            user_time += "<USER>" + NiceLabelJob.user + "</USER>";
                            fileLines.Add(user_time);


                            foreach (threaded_nice_label label in NiceLabelJob.threaded_labels)
                            {


                                textFileLabelCount++;
                                currLabel++;

                                // threadFrom and threadTo filter labels only under the same
                                // conditions as the weld range; a 0 in either means all labels are
                                // written.
                                if (projOptimizer.doThreadRange != 1 && NiceLabelJob.threadFrom != 0 && NiceLabelJob.threadTo != 0)
                                {
                                    if (NiceLabelJob.threadFrom <= NiceLabelJob.threadTo)
                                    {
                                        // Example: threadFrom 2 and threadTo 2 writes only the
                                        // second threaded label.
                                        if (currLabel >= NiceLabelJob.threadFrom && currLabel <= NiceLabelJob.threadTo)
                                        {
                                            doThisLabel = true;
                                        }
                                        else
                                        {
                                            doThisLabel = false;
                                        }
                                    }
                                    else
                                    {
                                        doThisLabel = false;
                                    }
                                }
                                else
                                {
                                    doThisLabel = true;
                                }


                                if (doThisLabel)
                                {
                                    counter++;
                                    fileLines.Add("<IT_LABEL_DATA>");
                                    foreach (nice_label_variable v in label.variables)
                                    {

                                        fileLines.Add(v.variable_file_line);

                                    }
                                    fileLines.Add("</IT_LABEL_DATA>");
                                }
                            }



                            line = "</NICELABEL_JOB>";
                            fileLines.Add(line);





                            //write file
                            System.IO.File.WriteAllLines(fileNameThreadedSelect, fileLines.ToArray());

                        }
                        catch
                        {
                            // Returns -1 before WriteAllLines, so no threaded file exists
                            // afterward.
                            return -1;
                        }
                    }
                }
            }
            catch
            {
                return -1;
            }

            return 0;

        }
        /// <summary>
        /// Process-wide static state shared by the writers. init replaces both label lists but
        /// leaves the flags, ranges, user and time_stamp as they were.
        /// </summary>
        public static class NiceLabelJob
        {
            public static string user { get; set; }

            /// <summary>
            /// Set once during type initialization and not refreshed by the writers, so every file
            /// gets the same stamp unless a caller assigns a new one.
            /// </summary>
            public static DateTime time_stamp { get; set; } = DateTime.Now;

            /// <summary>
            /// Null until init runs. A writer that reads it while its do flag is set then throws
            /// and returns -1.
            /// </summary>
            public static List<welded_nice_label> welded_labels { get; set; }
            public static List<threaded_nice_label> threaded_labels { get; set; }

            /// <summary>
            /// Range bounds are 1-based label positions, and 0 turns the range off.
            /// </summary>
            public static int weldFrom { get; set; } = 0;
            public static int weldTo { get; set; } = 0;
            public static int threadFrom { get; set; } = 0;
            public static int threadTo { get; set; } = 0;


            public static bool doWeldLabels { get; set; }
            public static bool doThreadLabels { get; set; }
            public static int init()
            {
                welded_labels = new List<welded_nice_label>();
                threaded_labels = new List<threaded_nice_label>();
                return 0;
            }
        }
        /// <summary>
        /// Holds one label's variables. init must run before addVar; otherwise variables is null
        /// and addVar returns -1 from the caught NullReferenceException.
        /// </summary>
        public class welded_nice_label
        {
            public string label_type = "welded";
            public List<nice_label_variable> variables { get; set; }
            public int init()
            {
                variables = new List<nice_label_variable>();
                return 0;
            }

            /// <summary>
            /// Appends in call order, and the writer emits variables in that same order. Adding a
            /// name twice keeps both entries.
            /// </summary>
            public int addVar(string variable_name, string variable_value)
            {
                try
                {
                    nice_label_variable var = new nice_label_variable();
                    var.variable_name = variable_name;
                    var.variable_value = variable_value;
                    variables.Add(var);
                    return 0;
                }
                catch
                {
                    return -1;
                }
            }
        }
        public class nice_label_variable
        {
            public string variable_name { get; set; }
            public string variable_value { get; set; }
            /// <summary>
            /// Builds this variable's single-line XML element. &amp; is replaced first so that the
            /// &amp; in the later &amp;lt; and &amp;gt; entities is not escaped again; for example,
            /// "a&lt;b&amp;c" gives "a&amp;lt;b&amp;amp;c". A null value gives an empty element.
            /// </summary>
            public string variable_file_line
            {
                get
                {
                    if (variable_value != null)
                    {
                        return @"<variable name='" + variable_name + "'>" + variable_value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;") + "</variable>";
                    }
                    else
                    {
                        return @"<variable name='" + variable_name + "'></variable>";
                    }

                }
            }

        }
        /// <summary>
        /// Same shape and init-before-addVar rule as welded_nice_label; only label_type differs.
        /// </summary>
        public class threaded_nice_label
        {
            public string label_type = "threaded";
            public List<nice_label_variable> variables { get; set; }

            public int init()
            {
                variables = new List<nice_label_variable>();
                return 0;
            }

            public int addVar(string variable_name, string variable_value)
            {
                try
                {
                    nice_label_variable var = new nice_label_variable();
                    var.variable_name = variable_name;
                    var.variable_value = variable_value;
                    variables.Add(var);
                    return 0;
                }
                catch
                {
                    return -1;
                }
            }
        }
        /// <summary>
        /// Posts each existing label file to the server and port from Options.opt, welded first and
        /// then threaded, and logs the raw response. When the configCommon machine check fails, it
        /// returns -1 without sending anything.
        /// </summary>
        public static int print_nice_labels()
        {
            if (!configNameSpace.configCommon.isZenvizoMachine)
            {
                projOptimizer.opt_log("NICE Label Printing is only available on Zenvizo Machines", "MSG");
                return -1;
            }

            try
            {
                // These paths follow the same gid-or-name rule as the writers, so this method
                // reads exactly the files they produced.
                string weldedFilePath = projOptimizer.output_folder + (projOptimizer.is_vfab ? projOptimizer.vfm_project_gid.ToString() : projOptimizer.project_name) + "_NICE_W.XML";
                string threadedFilePath = projOptimizer.output_folder + (projOptimizer.is_vfab ? projOptimizer.vfm_project_gid.ToString() : projOptimizer.project_name) + "_NICE_T.XML";

                string xmlContent = "";

                string serverAddress = reports.common.Options.opt.niceLabelServer;
                int port = reports.common.Options.opt.niceLabelPort;

                //Welded
                if (File.Exists(weldedFilePath))
                {
                    xmlContent = File.ReadAllText(weldedFilePath);
                    Console.WriteLine("Sending Data - Content-Length: " + System.Text.Encoding.UTF8.GetByteCount(xmlContent));
                    // The request is built by hand. Content-Length counts UTF-8 bytes, matching
                    // the bytes written below; a character count would fall short for non-ASCII
                    // text, since "é" is one char but two bytes. Connection: close tells the
                    // server to end the stream after it replies.
                    string httpPostRequest = $"POST /endpoint HTTP/1.1\r\n" +
                                                           $"Host: {serverAddress}\r\n" +
                                                           $"Content-Type: application/xml\r\n" +
                                                           $"Content-Length: {System.Text.Encoding.UTF8.GetByteCount(xmlContent)}\r\n" +
                                                           $"Connection: close\r\n\r\n" +
                                                           $"{xmlContent}";

                    // Open a TCP connection to the server
                    using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                    {
                        client.Connect(serverAddress, port);
                        using (System.Net.Sockets.NetworkStream networkStream = client.GetStream())
                        {
                            // Send the HTTP request
                            byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(httpPostRequest);
                            networkStream.Write(requestBytes, 0, requestBytes.Length);

                            // Read the response from the server
                            using (StreamReader reader = new StreamReader(networkStream, System.Text.Encoding.UTF8))
                            {
                                // ReadToEnd returns only once the server closes the connection.
                                // The full response, headers included, is logged.
                                string response = reader.ReadToEnd();
                                Console.WriteLine(response);
                                optimizer.projOptimizer.opt_log("NICE: " + response, "MSG");
                            }
                        }
                    }
                }
                else
                {
                    // A missing file is only logged, and the threaded file is still tried.
                    optimizer.projOptimizer.opt_log("No Welded NICE File Found ", "MSG");
                }

                //Threaded
                if (File.Exists(threadedFilePath))
                {
                    xmlContent = File.ReadAllText(threadedFilePath);
                    Console.WriteLine("Sending Data - Content-Length: " + System.Text.Encoding.UTF8.GetByteCount(xmlContent));
                    // Same request format as the welded post.
                    string httpPostRequest = $"POST /endpoint HTTP/1.1\r\n" +
                                                           $"Host: {serverAddress}\r\n" +
                                                           $"Content-Type: application/xml\r\n" +
                                                           $"Content-Length: {System.Text.Encoding.UTF8.GetByteCount(xmlContent)}\r\n" +
                                                           $"Connection: close\r\n\r\n" +
                                                           $"{xmlContent}";

                    // Open a TCP connection to the server
                    using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                    {
                        // A connection failure on either post jumps to the catch. If the welded
                        // post fails, the threaded file is not sent.
                        client.Connect(serverAddress, port);
                        using (System.Net.Sockets.NetworkStream networkStream = client.GetStream())
                        {
                            // Send the HTTP request
                            byte[] requestBytes = System.Text.Encoding.UTF8.GetBytes(httpPostRequest);
                            networkStream.Write(requestBytes, 0, requestBytes.Length);

                            // Read the response from the server
                            using (StreamReader reader = new StreamReader(networkStream, System.Text.Encoding.UTF8))
                            {
                                string response = reader.ReadToEnd();
                                Console.WriteLine(response);
                                optimizer.projOptimizer.opt_log("NICE: " + response, "MSG");
                            }
                        }
                    }
                }
                else
                {
                    optimizer.projOptimizer.opt_log("No Threaded NICE File Found ", "MSG");
                }


                return 0;
            }
            catch (Exception ex)
            {
                // ex.ToString puts the exception type and stack trace into the log along with the
                // message.
                optimizer.projOptimizer.opt_log("Error Printing NICE Labels: " + ex.ToString(), "MSG");
                return -1;
            }
        }
    }
}
