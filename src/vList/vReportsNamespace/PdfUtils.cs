/*
 * Supports PDF reports and PDF import using the Atalasoft library. Logo images, hanger images and
 * fonts are registered in a generated document's resources, and font resource names are cached for
 * the whole process. extractVlist takes base64 project data from a PDF's "vList" metadata field
 * and writes it to a .vlist file beside the PDF. import closes the current project and runs the
 * external vListImportPDF.exe through run. It then reads the exit code as a PdfType, which decides
 * which file beside the PDF is imported or handed to the file manager.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.ResourceHandling;
using System.Windows.Forms;
using Atalasoft.PdfDoc.Generating.Validation;
using Newtonsoft.Json;
using configNameSpace;
using Atalasoft.PdfDoc.Repair;
using BelsaVia;
using ZenbeRel;
using vList.helpers;

namespace vReportsNamespace
{
	internal static class PdfUtils
	{
		public enum PdfType { Unknown, AutoSprink, Slic, SprinkCad };
		public static string LastExtractedText { get; private set; } = string.Empty;
		public static PdfType LastPdfType { get; private set; } = PdfType.Unknown;
		/// <summary>
		/// Static cache that lasts for the whole process. It is keyed only by font name, so a cached
		/// resource name is reused only when the given resources already hold that font.
		/// </summary>
		static readonly Dictionary<string, string> fontNameToResourceName = new Dictionary<string, string>();
		public static double logoWidth = 0.0;
		public static double logoHeight = 0.0;
		public static string logoName = "logo";

		public static void SetLogo(PdfGeneratedDocument pdf, byte[] img)
		{
			try
			{
				var im = System.Drawing.Image.FromStream(new MemoryStream(img));
				// A null or undecodable array throws into the catch, which zeroes logoWidth only;
				// logoHeight keeps its previous value.
				if (img != null)
				{
					pdf.Resources.Images.AddImage(PdfUtils.logoName, im);
					PdfUtils.logoWidth =  im.Width;
					PdfUtils.logoHeight = im.Height;
				}
			}
			catch { PdfUtils.logoWidth=0; }
		}
		public static string GetResourceName(string fontName, GlobalResources resources)
		{
			// A cached name counts only if these resources still hold it. For example, the first
			// call for Arial adds the font, and a repeat on the same resources reuses it. A new
			// document's resources get the font added again, and the cached name is replaced.
			if (fontNameToResourceName.TryGetValue(fontName, out var resourceName) && resources.Fonts.Contains(resourceName))
				return resourceName;
			resourceName = resources.Fonts.AddFromFontName(fontName);
			fontNameToResourceName[fontName] = resourceName;
			return resourceName;
		}

		internal static void SetHanger(PdfGeneratedDocument pdf, string v)
		{
			try
			{
				// The file path serves as both the image source and the image resource name; any
				// failure is swallowed, and the image is simply absent.
				var im = System.Drawing.Image.FromFile(v);
				if (im != null)
				{
					pdf.Resources.Images.AddImage(v, im);
				}
			}
			catch { }
		}

		public static int extractVlist(ref string pdfName)
		{
			var ext = new FileInfo(pdfName).Extension;
			// The .vlist path sits beside the PDF; for example, C:\Jobs\site.pdf gives
			// C:\Jobs\site.vlist.
			var vlistfilename = pdfName.Substring(0, pdfName.Length - ext.Length) + ".vlist";
			try
			{
				Atalasoft.PdfDoc.PdfDocument pdfdoc;
				try
				{
					pdfdoc = new Atalasoft.PdfDoc.PdfDocument(pdfName, new Atalasoft.PdfDoc.Repair.RepairOptions());
				}
				catch (Exception ex)
				{
					try
					{
						log.warn(log.eApp.vListReports, "Failed to open PDF. MaximumAllowableSeverity." + ex.Message);
						// The second attempt raises the repair severity threshold, and the third
						// forces a rebuilt cross-reference table; only if all three fail does the
						// method return 1.
						Atalasoft.PdfDoc.Repair.RepairOptions options =
							new Atalasoft.PdfDoc.Repair.RepairOptions();
						options.MaximumAllowableSeverity = (Atalasoft.PdfDoc.Generating.Validation.Severity)80;
						pdfdoc = new Atalasoft.PdfDoc.PdfDocument(pdfName, options);
					}
					catch (Exception ex0)
					{
						try
						{
							log.warn(log.eApp.vListReports, "Failed to open PDF. attempting xref." + ex0.Message);
							Atalasoft.PdfDoc.Repair.RepairOptions xrefOptions =
								new Atalasoft.PdfDoc.Repair.RepairOptions();
							xrefOptions.StructureOptions.ForceRebuildCrossReferenceTable = true;
							pdfdoc = new Atalasoft.PdfDoc.PdfDocument(pdfName, xrefOptions);
						}
						catch
						{
							log.fatal(log.eApp.vListReports, "Failed to open PDF. the file is severely corrupted .", true);
							return 1;
						}
					}
				}
				if (pdfdoc.Metadata == null)
				{
					MsgBox.Show("vList metadata was not found in the PDF.", MessageBoxButtons.OK, MessageBoxIcon.Information);
					return 1;
				}
				string customField = pdfdoc.Metadata.GetCustomField("vList");
				if (customField == null)
				{
					log.fatal(log.eApp.vListReports, "Failed to open PDF. The PDF must be created by vList.", true);
					return 1;
				}
				// The decoded bytes are written unchanged, and pdfName is replaced with the .vlist
				// path only after that write succeeds; every failure returns 1 and leaves pdfName
				// as it was passed.
				byte[] compressedBytes = Convert.FromBase64String(customField);
				File.WriteAllBytes(vlistfilename,compressedBytes);
				pdfName = vlistfilename;
			}
			catch (Exception ex)
			{
				log.fatal(log.eApp.vListReports, "Metadata extract failed error:" + ex.Message, true);
				return 1;
			}
			return 0;
		}

		public static int import(string pdfPath)
		{
			vList.helpers.fileManager.closeProject();
			vListData.table.close(); // otherwise compile in the file gets locked.
			// The main window is disabled for the whole run and re-enabled even after an
			// exception, because the catch only records -1.
			res.waitCursor();
			if (DalsaVia.appInfo.CAAMainWindow != null)
				DalsaVia.appInfo.CAAMainWindow.IsEnabled = false;
			int ret =-1;
			try
			{
				ret = run(pdfPath);
			}
			catch (Exception ex)
			{
				ret = -1;
				log.info(log.eApp.vListReports, "Error running import " + ex.Message);
			}

			res.normalCursor(true);
			if (DalsaVia.appInfo.CAAMainWindow != null)
				DalsaVia.appInfo.CAAMainWindow.IsEnabled = true;
			// Negative results come from run: -1 for a failure and -2 for a timeout. No tracking
			// is sent for them.
			if (ret < 0) 
			return ret;
			// Any other exit code is cast as it is. For example, 2 becomes Slic and loads
			// site.vlist beside site.pdf, and 0 is Unknown. A value with no name, such as 7, is
			// tracked as "Import 7" and then falls to the warning and returns 1.
			PdfType pdfType = (PdfType)ret;
			var s = pdfType.ToString();
			_ = new BelsaVia.Network.Tracking(configNameSpace.config_vList.trackingId, DalsaVia.appInfo.isDesktop ? "D" : "R", "Import " + s, "", DalsaVia.appInfo.rt.getProjectPath());

			if (pdfType == PdfType.AutoSprink)
			{
				// AutoSprink imports go through the ".lanvozo" file the importer writes next to the
				// PDF; Slic and SprinkCad only point the file manager at the ".vlist" beside it.
				string v_lanvozoPath = System.IO.Path.ChangeExtension(pdfPath, ".lanvozo");
				return LANVOZO.ImportExport.import(v_lanvozoPath, "import");
			}
			else if (pdfType == PdfType.Slic || pdfType == PdfType.SprinkCad)
			{
				string v_vlistPath = System.IO.Path.ChangeExtension(pdfPath, ".vlist");
				fileManager.prjFileName = v_vlistPath;
				return 0;
			}
			else
			{
				log.warn(log.eApp.vListReports, "import: unrecognised PdfType returned: " + ret.ToString());
			}
			return 1;
		}

		static Process process;
		public static int run(string pathSource)
		{
			try
				{
				//construct the command line
				process = new Process();

				// The source path is quoted so spaces survive; with UseShellExecute on,
				// ErrorDialog lets the shell show a dialog if the program cannot be started.
				process.StartInfo.FileName = Path.Combine(configCommon.vikingExePath, "vListImportPDF.exe");
				process.StartInfo.Arguments = " \"" + pathSource + "\"";
				process.StartInfo.ErrorDialog = true;
				process.StartInfo.WorkingDirectory = configCommon.vikingExePath;

				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				process.StartInfo.UseShellExecute = true;

				BelsaVia.log.info(log.eApp.vListReports,"Start  " + process.StartInfo.FileName + process.StartInfo.Arguments);
				process.Start();
				// A timeout kills the process and returns -2; otherwise the exit code goes back to
				// import. The finally block disposes the process on every path.
				if (!process.WaitForExit(420000))  // wait up to seven minutes.
				{
					if (!process.HasExited)
						process.Kill();
					return -2;
				}
				return process.ExitCode ;
			}
			catch (Exception ex)
			{
				log.fatal(log.eApp.vListReports, "vListImportExport error=" + ex.ToString(), true);
				return -1;
			}
			finally
			{
				process?.Dispose();
			}
		}
	}
}
