/*
 * Sends the current project and a PDF to the mail service. create builds a fresh Payload, saves it
 * as JSON beside the project file, zips the PDF and posts both files. The shared data table is
 * closed for the upload, and afterwards the project is reopened from the name saved before the
 * close. The server's status decides the outcome: OK shows a confirmation, 422 lists the
 * validation messages, and anything else is logged as fatal.
 */
using System;
using System.Collections.Generic;
using BelsaVia;
using ZenbeRel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using Newtonsoft.Json;
namespace vReportsNamespace
{
	internal static class BuildForEmail 
	{
		public class EmailOptions
		{
			/// <summary>
			/// These values are read from VikingEmail.Options when the object is serialised, except
			/// PhoneNumber, which is a field copied once when the object is built.
			/// </summary>
			public string FirstName { get { return BelsaVia.VikingEmail.Options.FirstName; } }
			public string LastName { get { return BelsaVia.VikingEmail.Options.LastName; } }
			public string Email { get { return BelsaVia.VikingEmail.Options.Email; } }
			public string PhoneNumber = VikingEmail.Options.Phone;
			public string Company { get { return BelsaVia.VikingEmail.Options.Company; } }
			public string Branch { get { return BelsaVia.CYNOTORBranch.BranchVFS; } }
			public EmailOptions() { }
		}
		public class Payload
		{
			/// <summary>
			/// Computed on each read from ConvertMetricImperial.isMetric, so the JSON carries the
			/// unit setting in force at serialisation time.
			/// </summary>
			public string displayUnits { get { return ConvertMetricImperial.isMetric ? "metric" : "imperial"; } }
			public bool selfOnly = false;
			public Dictionary<long, EmailOptions> emailOptions = new Dictionary<long, EmailOptions>();
			public Dictionary<string, string> version = new Dictionary<string, string>();
			public Payload() {}
		}
		public static string name(string prjFileName)
		{
			string d = new FileInfo(prjFileName).FullName;
			string ext = new FileInfo(prjFileName).Extension;
			// Replaces the extension with .json; for example, C:\Jobs\site.vlist becomes
			// C:\Jobs\site.json, and a name with no extension just gains .json.
			string loggingFileName = d.Substring(0, d.Length - ext.Length) + ".json";
			return loggingFileName;
		}
		public static Payload payload = new Payload();
		public static void create(string prjFileName, string pdfName, bool isSelfOnly = false)
		{
			// A new Payload per call keeps the Add calls in insert_version and insert_EmailOptions
			// from meeting keys already present.
			payload = new Payload
			{
				selfOnly = isSelfOnly
			};
			_ = new BelsaVia.Network.Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", isSelfOnly ? "emailself" : "emailquote", isSelfOnly ? "emailself" : "emailquote", DalsaVia.appInfo.rt.getProjectPath());
			insert_version();
			insert_EmailOptions();
			string result ;
			HttpStatusCode statusCode ;
			//create json (and save locally).
			string str = JsonConvert.SerializeObject(payload);

			string d = new FileInfo(prjFileName).FullName;
			string ext = new FileInfo(prjFileName).Extension;
			string loggingFileName = d.Substring(0, d.Length - ext.Length) + ".json";
			File.WriteAllText(name(prjFileName), str);

			//send to server
			var  mailURL = configNameSpace.configCommon.DigitalSolutionsVListMail;
			Dictionary<string,string> dicFileList = new Dictionary<string, string>();
			string v_prjFileName = vList.helpers.fileManager.prjFileName;
			vListData.table.close(); // otherwise compile in the file gets locked.
			dicFileList["project"] = loggingFileName;
			string zipName = compress(pdfName);
			dicFileList["pdf"] = zipName;
			result = BelsaVia.Network.Network.postFiles(mailURL, out statusCode, dicFileList);

			// Reopening uses the name saved before the table was closed, and it runs whatever the
			// server replied.
			vList.helpers.fileManager.openProject(false, v_prjFileName);

			//use the server's response
			if (statusCode == System.Net.HttpStatusCode.OK)
			{
				MsgBox.Show("E-mail request processed.", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
			}
			else if (statusCode == (HttpStatusCode)422)
			{
				Dictionary<string, List<string>> dic = JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(result);
				if (dic.Count > 0)
				{
					string msg = "";
					foreach (string key in dic.Keys)
					{
						foreach (string v in dic[key])
						{
							// Every message under every key becomes one line, with the literal
							// "options.0. " text removed.
							msg += v.Replace("options.0. ", "") + Environment.NewLine;
						}
					}
					MsgBox.Show(msg, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
				}
			}
			else
			{
				log.fatal(log.eApp.vList, res.Str("Unexpected response from server: " + result), true);
			}
		}

		private static string compress(string fileName)
		{
			// FileMode.Create overwrites an older archive; for report.pdf the result is
			// report.pdf.zip, holding one entry named report.pdf.
			using (FileStream targetStream = new FileStream(fileName + ".zip", FileMode.Create))
			using (var archive = new ZipArchive(targetStream, ZipArchiveMode.Create))
			{
				FileInfo fi = new FileInfo(fileName);
				archive.CreateEntryFromFile(fileName, fi.Name);
			}
			return fileName + ".zip";
		}

		private static void insert_EmailOptions()
		{
			payload.emailOptions.Add(0, new EmailOptions());
		}
		private static void insert_version()
		{
			payload.version.Add("version", "vList" + Assembly.GetExecutingAssembly().GetName().Version.ToString());
		}
	}
}
