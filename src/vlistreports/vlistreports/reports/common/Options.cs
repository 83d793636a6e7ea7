/*
 * Keeps the report settings in one shared static instance, opt, which is loaded from and saved
 * back to a JSON file. read must run first, because it sets vListReportsJsonFileName, the path
 * that both save overloads write to. The save overload that takes a source stores the project
 * path, caps options, location and project name and number. The save overload that takes a report
 * type checks the type, sets do_optimization, stores the type, and then writes the whole object
 * again. pdfName and isVFab read the shared opt rather than the instance they are called on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BelsaVia;
using Newtonsoft.Json;

namespace vListReports.reports.common
{
  public class Options
  {
    /// <summary>
    /// Newtonsoft.Json writes these enums as numbers by default, so an alias such as SHOP reads
    /// back as Shop. Unknown is 0 and LooseOnly is 8, html is set to 9, and rebar follows at 10.
    /// </summary>
    public enum eReportType
    {
      unknown,
      StockList,
      Shop,
      Labels,
      Master,
      Field,
      All,
      Quote,
      LooseOnly,
      // the names the report manager and vList use for the types above, and their other reports
      field = Field, FIELD = Field, LOOSE_ONLY = LooseOnly, MASTER_SHEET = Master, SHOP = Shop, shop_report = Shop,
      STOCKLIST = StockList, stock_list = StockList,
      html = 9,
      rebar
    }

    /// <summary>
    /// Unknown is 0, vList 1, vLIstRevit 2 and vFab 3. The aliases design and data share vList's
    /// value, fieldMenu is set to 4, and quote follows at 5.
    /// </summary>
    public enum eSource
    {
      unknown,
      vList,
      vLIstRevit,
      vFab,
      // the desktop sources under the names the report manager uses, and vList's other menus
      design = vList, data = vList,
      fieldMenu = 4,
      quote
    }

    public enum eOptimizationType
    {
      Standard = 1,
      ById = 2,
      ByColor = 3,
      ByColorById = 4,
    }

    public eSource source { get; set; }
    public eReportType reportType { get; set; }
    public int doWelded { get; set; }
    public int doThreaded { get; set; }
    public int doHangers { get; set; }
    public int doWeldLabels { get; set; }
    public int doSepWelded { get; set; }
    public int doWeldRange { get; set; }
    public int wFrom { get; set; }
    public int wTo { get; set; }
    public int doThreadLabels { get; set; }
    public int doNipples { get; set; }
    public int doSepNipples { get; set; }
    public int doThreadRange { get; set; }
    public int tFrom { get; set; }
    public int tTo { get; set; }
    public bool ms_cover_page { get; set; }
    public bool ms_bundle_log { get; set; }
    public bool ms_hanger_prod { get; set; }
    public bool ms_weld_coupons { get; set; }
    public bool ms_load_sheet { get; set; }
    public bool ms_weld_quality { get; set; }
    public string project_number { get; set; }
    public string project_name { get; set; }
    public int force_pdf_to_screen { get; set; }

    [JsonIgnore]
    public string pdfName { get { return Path.ChangeExtension(projectFullPath, null) + " - " + Options.opt.reportType.ToString() + ".pdf"; } }
    public bool isVFab { get { return Options.opt.source == Options.eSource.vFab; } }
    /// <summary>
    /// Every source other than vFab counts as vList, including unknown, fieldMenu and quote.
    /// </summary>
    public bool isVList { get { return !this.isVFab; } }

    public bool isTest { get; set; }

    public string labelsPathName { get { return @"C:\ProgramData\Zenvizo\vList\work\" + this.project_name; } }

    /// <summary>
    /// Maps each optimization type to its own name: Standard to "Standard", ById to "ById", ByColor
    /// to "ByColor" and ByColorById to "ByColorById".
    /// </summary>
    public Dictionary<eOptimizationType, string> optimizations { get; set; } = new Dictionary<eOptimizationType, string> {{eOptimizationType.Standard, eOptimizationType.Standard.ToString()},
      {eOptimizationType.ById, eOptimizationType.ById.ToString()},
      {eOptimizationType.ByColor, eOptimizationType.ByColor.ToString()},
      {eOptimizationType.ByColorById, eOptimizationType.ByColorById.ToString()} };


    public static void save(eReportType typ)
    {

      // Every accepted type turns optimization on except LooseOnly. The default branch throws for
      // unknown, html and rebar; the aliases pass because they share accepted values.
      switch (typ)
      {
        case eReportType.StockList:
          opt.do_optimization = 1;
          break;
        case eReportType.Shop:
          opt.do_optimization = 1;
          break;
        case eReportType.Labels:
          opt.do_optimization = 1;
          break;
        case eReportType.Master:
          opt.do_optimization = 1;
          break;
        case eReportType.Field:
          opt.do_optimization = 1;
          break;
        case eReportType.All:
          opt.do_optimization = 1;
          break;
        case eReportType.Quote:
          opt.do_optimization = 1;
          break;
        case eReportType.LooseOnly:
          opt.do_optimization = 0;
          break;
        default:
          throw new Exception("opt.reportType == eReportType.unknown");
      }
      opt.reportType = typ;

      string json = JsonConvert.SerializeObject(opt, Formatting.Indented);
      // If read has not run, the file name is still empty and WriteAllText throws.
      File.WriteAllText(opt.vListReportsJsonFileName, json);
    }

    public static void save(eSource source, string fullProjectPath, string trakingId, string locationGid = null, string project_name = "unknown", string project_number = "unknown", string include_caps_plugs = "1", long caps_min_length = 6)
    {
      if (source == eSource.unknown)
      {
        throw new Exception("opt.source == eSource.unknown");
      }
      opt.source = source;
      opt.projectFullPath = fullProjectPath;
      opt.trackingProjectPath = trakingId;

      // "N" gives 0 and a numeric string gives its number, so "0" gives 0. Any other text, such as
      // "Y", gives 1.
      if (include_caps_plugs == "N")
      {
        opt.include_caps_plugs = 0;
      }
      else
      {
        opt.include_caps_plugs = int.TryParse(include_caps_plugs, out int result) ? result : 1;
      }
      // Zero or a negative length falls back to the default of 6.
      if (caps_min_length > 0)
      {
        opt.caps_min_length = (int)caps_min_length;
      }
      else
      {
        opt.caps_min_length = 6;
      }
      // A null locationGid keeps whatever location was already loaded or set.
      if (locationGid != null) { opt.LocationGid = locationGid; }

      opt.project_name = project_name;
      opt.project_number = project_number;

      string json = JsonConvert.SerializeObject(opt, Formatting.Indented);
      File.WriteAllText(opt.vListReportsJsonFileName, json);
    }

    public static string ZenvizoLocation = "Zenvizo-Fabrication-Services";

    public string trackingProjectPath { get; set; } = "";
    public string projectFullPath { get; set; } = "";
    public bool ShowCompanyInfo { get; set; } = true;
    public string LocationGid { get; set; } = ZenvizoLocation;
    public Dictionary<string, string> Locations { get; set; } = new Dictionary<string, string>();

    public eOptimizationType optimization_type { get; set; } = eOptimizationType.Standard;
    public int do_optimization { get; set; } = 1;

    public bool doStuds { get; set; } = true;

    public int include_caps_plugs { get; set; } = 1;
    public int caps_min_length { get; set; } = 6;
    public Guid vfm_project_gid { get; set; } = Guid.Empty;

    [JsonIgnore]
    public static Options opt { get; set; } = new Options();
    public string outputPathName { get; set; } = "C:\\ProgramData\\Zenvizo\\vList\\work\\";
    /// <summary>The label print server that the NICE label files are sent to.</summary>
    public string niceLabelServer { get; set; } = "labelserver.example";
    public int niceLabelPort { get; set; } = 5670;
    /// <summary>
    /// This is a public field, so Newtonsoft.Json also writes it to the JSON file. read overwrites
    /// it with the actual path after loading.
    /// </summary>
    public string vListReportsJsonFileName = "";
    public static int read(string jsonName)
    {
      try
      {
        // A missing file is not an error. It starts fresh defaults that will be saved to this
        // path.
        if (!File.Exists(jsonName))
        {
          Options.opt = new Options
          {
            vListReportsJsonFileName = jsonName
          };
          return 0;
        }
        string json = File.ReadAllText(jsonName);
        // An empty file leaves the current opt in place and only updates its file name.
        if (json.Length > 0)
        {
          Options.opt = JsonConvert.DeserializeObject<Options>(json);
        }
        Options.opt.vListReportsJsonFileName = jsonName;

        return 0;
      }
      catch (Exception ex)
      {
        log.fatal(log.eApp.vMergeConsole, " read/DeserializeObject error:" + ex.Message, true);
        // On failure the error is logged and opt keeps its previous object.
        return 1;
      }
    }
  }
}
