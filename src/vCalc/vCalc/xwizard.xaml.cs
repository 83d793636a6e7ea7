/*
 * Hosts the wizard: one window whose frame shows one page at a time, chosen by PageId. The
 * constructor stores the window and frame in static fields; the pages shown read
 * vWizard.mainWindow in their field initializers, so a vWizard must exist before any page is
 * built. Callers switch pages by id through goToPage, or by command or button name through
 * goToPageS and goToPageB. Each switch builds a new page, restores the window position saved under
 * the page's command name, and navigates. Closing saves that position and clears
 * appInfo.wizardWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI;

using Autodesk.Revit.UI.Events;

using DalsaVia;
using BelsaVia;
using ZenbeRel;

namespace vCalc {
   public partial class vWizard: System.Windows.Window {

      /// <summary>
      /// This is static, so each new vWizard replaces the reference that pages use to set the title
      /// and size.
      /// </summary>
      public static new Window    mainWindow;
      static System.Windows.Controls.Frame mainFrame;

      /// <summary>
      /// Holds the command-name key of the current page, found by reverse lookup in pages; it keys
      /// the saved window position.
      /// </summary>
      string pageName;

      /// <summary>
      /// Values follow declaration order, not the digits in the names: p03_GetSource is 0 and
      /// p81_Messages is 21. p40_NodeMgr and p40_Schedule are distinct members, and so are
      /// p50_ComMgr and p50_Optimize.
      /// </summary>
      public enum PageId {
         p03_GetSource,
         p04_Trace,
         p05_CreateDesignArea,
         p06_ViewDesignArea,
         p07_Mappings,
         p08_NonStandardDiameter,
         p10_Source,
         p20_Results,
         p30_SummarySheet,
         p40_NodeMgr,
         p50_ComMgr,
         p90_OpenUI,
         p14_PeakShift,
         p16_PeakPost,
         p17_PeakResults,
         p25_BillOfMaterials,
         p40_Schedule,
         p50_Optimize,
         p60_FixedFlow,
         p61_Prv,
       
         p80_DuplicateNodeName,
         p81_Messages
      }

      /// <summary>
      /// Maps command names to ids for goToPageS. Each id appears once, which makes the reverse
      /// lookup in goToPage unambiguous. Keys are case-sensitive and mix prefixes (cmdV, cmdv, cmd,
      /// cmdp), so callers must match them exactly.
      /// </summary>
      private readonly Dictionary<string, int> pages = new Dictionary<string, int>()  {
            { "cmdV03_GetSource",                  (int) PageId.p03_GetSource },
            { "cmdV04_Trace",                      (int) PageId.p04_Trace },
            { "cmdv05_CreateDesignArea",           (int) PageId.p05_CreateDesignArea },
            { "cmdv06_ViewDesignArea",             (int) PageId.p06_ViewDesignArea },
            { "cmd07_Mappings",                    (int) PageId.p07_Mappings },
            { "cmdp08_NonStandardDiameter",        (int) PageId.p08_NonStandardDiameter },
            { "cmd10_Source",                      (int) PageId.p10_Source },
            { "cmd17_PeakResults",                 (int) PageId.p17_PeakResults },
            { "cmd20_Results",                     (int) PageId.p20_Results},
            { "cmdV50_ComMgr",                     (int) PageId.p50_ComMgr },
            { "cmd60_fixedFlows",                  (int) PageId.p60_FixedFlow },
            { "cmd61_prv",                         (int) PageId.p61_Prv },
            { "cmdv90_OpenUI",                     (int) PageId.p90_OpenUI },
            { "cmdv95_Print",                      (int) PageId.p30_SummarySheet },
            { "cmdv96_Schedule",                   (int) PageId.p40_Schedule }
         };

      /// <summary>
      /// Maps button names to ids for goToPageB. For example, btnCalculate opens
      /// p06_ViewDesignArea, and the cmdv90_OpenUI key also appears in pages.
      /// </summary>
      private readonly Dictionary<string, int> pagesb = new Dictionary<string, int>()  {
            { "btnGetSource",                      (int) PageId.p03_GetSource },
            { "btnTrace",                          (int) PageId.p04_Trace },
            { "btnCreateDesignArea",               (int) PageId.p05_CreateDesignArea },
            { "btnCalculate",                      (int) PageId.p06_ViewDesignArea },
            { "btnPage01Mappings",                 (int) PageId.p07_Mappings },
            { "btnpNonStandardDiameter",           (int) PageId.p08_NonStandardDiameter },
            { "btnPage20Results",                  (int) PageId.p20_Results},
            { "btnPrint",                          (int) PageId.p30_SummarySheet },
            { "btnComManager",                     (int) PageId.p50_ComMgr },
            { "cmdv90_OpenUI",                     (int) PageId.p90_OpenUI },
            { "btnBOM",                            (int) PageId.p25_BillOfMaterials },
            { "btnSchedule",                       (int) PageId.p40_Schedule }
         };

      public vWizard() {
         ControlLib.VikingControl.blueTurtle();
         InitializeComponent();
         Icon = res.imageSourceIcon("viking1");
         // This is set before any page is created, because each page casts vWizard.mainWindow when
         // it is constructed.
         mainWindow = this;
         mainFrame  = _mainFrame;

         wTitleBar.MouseDown += new System.Windows.Input.MouseButtonEventHandler(wTitleBar_MouseDown);
         btnClose.Click += new RoutedEventHandler(btnClose_Click);
         this.Closed += new EventHandler(XWizard_Closed);
      }

      private void XWizard_Closed(object sender, EventArgs e) {
         // Runs on every close, not only through btnClose, so the app reference is always cleared
         // and the cursor restored.
         DalsaVia.appInfo.wizardWindow = null;
         res.normalCursor(true);
      }
      public void goToPageS(string pgName) {
         // The indexer throws KeyNotFoundException for a name missing from pages; unlike
         // goToPageB, this does not call Show.
         goToPage((PageId)pages[pgName]);
      }

      public void goToPageB(string pgName) {
         goToPage((PageId)pagesb[pgName]);
         Show();
      }

      /// <summary>
      /// A new page is built on every call. obj reaches only the constructors that take it (p06,
      /// p07, p08, p80, p81); the others ignore it.
      /// </summary>
      public Page goToPage(PageId pId, object obj = null) {
         Page page = null;
         switch (pId) {
            case PageId.p03_GetSource:                   page = new Page03_GetSource();break;
            case PageId.p04_Trace:                       page = new Page04_Trace();    break;
            case PageId.p05_CreateDesignArea:            page = new Page05_Area();     break;
            case PageId.p06_ViewDesignArea:              page = new Page06_ViewDesignArea(obj); break;
            case PageId.p07_Mappings:                    page = new Page07_Mappings(obj);  break;
            case PageId.p08_NonStandardDiameter:         page = new Page08_NonStandardDiameter(obj); break;
            case PageId.p10_Source:                      page = new Page10_Source();  break;
            case PageId.p14_PeakShift:                   page = new Page14_PeakShift(); break;
            case PageId.p16_PeakPost:                    page = new Page16_PeakPost(); break;
            case PageId.p17_PeakResults:                 page = new Page17_PeakResults(); break;
            case PageId.p80_DuplicateNodeName:           page = new Page80_DuplicateNodeName(obj); break;
            case PageId.p81_Messages:                    page = new Page81_Messages(obj); break;
            case PageId.p20_Results:                      page = new Page20_Results();  break;
            // p40_NodeMgr, p50_ComMgr and p90_OpenUI all show Page01_Open.
            case PageId.p40_NodeMgr:                     page = new Page01_Open();     break;
            case PageId.p40_Schedule:                    page = new Page40_Schedule(); break;
            case PageId.p50_Optimize:                    page = new Page50_Optimize(); break;
            case PageId.p50_ComMgr:                      page = new Page01_Open();     break;
            case PageId.p60_FixedFlow:                   page = new Page60_FixedFlow();break;
            case PageId.p61_Prv:                         page = new Page61_PRV();      break;
            case PageId.p90_OpenUI:                      page = new Page01_Open();     break;

            // Ids with no case, p25_BillOfMaterials and p30_SummarySheet, are logged as fatal and
            // then thrown, so nothing is navigated. For example, goToPageS("cmdv95_Print") maps to
            // p30_SummarySheet and throws here.
            default:
               log.fatal(log.eApp.vCalc, "Unknow pageid:" + pId.ToString(), true);
               throw new Exception("Unknow page" + pId.ToString());
         }
         // This is a reverse lookup by value. Ids absent from pages, such as p14_PeakShift or
         // p81_Messages, give the default pair, so pageName becomes null; p40_Schedule gives
         // cmdv96_Schedule.
         pageName = pages.FirstOrDefault(x => x.Value == (int)pId).Key;
         WindowPosition.load(mainWindow, pageName);
         mainFrame.Navigate(page);
         return page;
      }

      public void btnClose_Click(object sender, RoutedEventArgs e) {
         // Saves the position under the current page's name before closing; the Closed handler
         // then clears appInfo.wizardWindow too.
         WindowPosition.save(this, pageName);
         Close();
         DalsaVia.appInfo.wizardWindow = null;
      }

      private void wTitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e) {
         if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            this.DragMove();     // drag window
      }

      private void Window_Loaded(object sender, RoutedEventArgs e) {
      }
   }
}
