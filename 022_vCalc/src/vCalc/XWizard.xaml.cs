/*
 * Wizard window that shows one page at a time in a frame and moves between pages by PageId.
 * goToPageS and goToPageB translate a command or button name through pages or pagesb and call
 * goToPage. goToPage builds a fresh page, restores the window position stored under the page's
 * command name, and navigates the frame to it. mainWindow and mainFrame are static and set by the
 * constructor, so they point to the newest wizard. Any close clears DalsaVia.appInfo.wizardWindow,
 * and the close button also saves the position for the current page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using vCalc.tabs;
using System.Windows;
using System.Windows.Controls;
using ControlLib;
using RevitCmdNameSpace;
using BelsaVia;
using ZenbeRel;
using System.Windows.Input;
using FenmeRia;
using vCalc.helpers;
using vCalc.controlls;

namespace vCalc
{
    public partial class vWizard : Window
    {
        /// <summary>
        /// The values are explicit and do not follow the numeric prefixes in the names. The two
        /// name maps cast members to int, so go by the member, not its position.
        /// </summary>
        public enum PageId
        {
            p03_GetSource = 0,
            p04_Trace = 1,
            p05_CreateDesignArea = 2,
            p06_ViewDesignArea = 3,
            p07_Mappings = 4,
            p08_NonStandardDiameter = 5,
            p10_Source = 6,
            p20_Results = 7,
            p30_SummarySheet = 8,
            p40_NodeMgr = 9,
            p50_ComMgr = 10,
            p90_OpenUI = 11,
            p14_PeakShift = 12,
            p16_PeakPost = 13,
            p17_PeakResults = 14,
            p25_BillOfMaterials = 15,
            p40_Schedule = 16,
            p50_Optimize = 17,
            p60_FixedFlow = 18,
            p61_Prv = 19,
            p80_DuplicateNodeName = 20,
            p81_Messages = 21
        }

        public static Window mainWindow;
        private static Frame mainFrame;
        /// <summary>
        /// Maps command names to page ids. goToPage also searches it in reverse to get the name a
        /// window position is stored under, so a page id missing here gets no name.
        /// </summary>
        private readonly Dictionary<string, int> pages = new Dictionary<string, int>()
        {
            {"cmdV03_GetSource",(int)PageId.p03_GetSource },
            {"cmdV04_Trace",(int)PageId.p04_Trace },
            {"cmdv05_CreateDesignArea",(int)PageId.p05_CreateDesignArea },
            {"cmdv06_ViewDesignArea",(int)PageId.p06_ViewDesignArea },
            {"cmd07_Mappings",(int)PageId.p07_Mappings },
            {"cmdp08_NonStandardDiameter",(int)PageId.p08_NonStandardDiameter },
            {"cmd10_Source",(int)PageId.p10_Source },
            {"cmd17_PeakResults",(int)PageId.p17_PeakResults },
            {"cmd20_Results",(int)PageId.p20_Results },
            {"cmdV50_ComMgr",(int)PageId.p50_ComMgr },
            {"cmd60_fixedFlows",(int)PageId.p60_FixedFlow },
            {"cmd61_prv",(int)PageId.p61_Prv },
            {"cmdv90_OpenUI",(int)PageId.p90_OpenUI },
            {"cmdv95_Print",(int)PageId.p30_SummarySheet },
            {"cmdv96_Schedule",(int)PageId.p40_Schedule },
        };
        /// <summary>
        /// Maps button names to page ids for goToPageB. Unlike pages, it is not used to name window
        /// positions.
        /// </summary>
        private readonly Dictionary<string, int> pagesb = new Dictionary<string, int>()
        {
            {"btnGetSource",(int)PageId.p03_GetSource },
            {"btnTrace",(int)PageId.p04_Trace },
            {"btnCreateDesignArea",(int)PageId.p05_CreateDesignArea },
            {"btnCalculate",(int)PageId.p06_ViewDesignArea },
            {"btnPage01Mappings",(int)PageId.p07_Mappings },
            {"btnpNonStandardDiameter",(int)PageId.p08_NonStandardDiameter },
            {"btnPage20Results",(int)PageId.p20_Results },
            {"btnPrint",(int)PageId.p30_SummarySheet },
            {"btnComManager",(int)PageId.p50_ComMgr },
            {"cmdv90_OpenUI",(int)PageId.p90_OpenUI },
            {"btnBOM",(int)PageId.p25_BillOfMaterials },
            {"btnSchedule",(int)PageId.p40_Schedule },
        };


        private string pageName = "";
        public vWizard()
        {
            VikingControl.blueTurtle();
            InitializeComponent();
            Icon = res.imageSourceIcon("viking1");

            mainWindow = this;
            mainFrame = _mainFrame;

            wTitleBar.MouseDown += new System.Windows.Input.MouseButtonEventHandler(wTitleBar_MouseDown);
            btnClose.Click += new RoutedEventHandler(btnClose_Click);

            Closed += XWizard_Closed;
        }

        /// <summary>
        /// Runs on every close path. wizardWindow is cleared and the normal cursor restored even
        /// when the window closes without the close button.
        /// </summary>
        private void XWizard_Closed(object sender, EventArgs e)
        {
            DalsaVia.appInfo.wizardWindow = null;
            res.normalCursor(true);
        }

        /// <summary>
        /// Throws KeyNotFoundException for a name that is not in pages. Unlike goToPageB, it does
        /// not show the window.
        /// </summary>
        public void goToPageS(string pgName)
        {
            goToPage((PageId)pages[pgName]);
        }
        public void goToPageB(string pgName)
        {
            goToPage((PageId)pagesb[pgName]);
            base.Show();
        }
        /// <summary>
        /// Each call builds a new page instance, so page state is not kept between visits; only
        /// pages 06, 07, 08, 80 and 81 receive obj. p40_NodeMgr, p50_ComMgr and p90_OpenUI all open
        /// Page01_Open. Ids with no case, such as p25_BillOfMaterials and p30_SummarySheet, reach
        /// default, which logs a fatal entry and throws.
        /// </summary>
        public Page goToPage(PageId pId, object obj = null)
        {
            Page pg;

            switch (pId)
            {
                case PageId.p03_GetSource:
                    pg = new Page03_GetSource();
                    break;
                case PageId.p04_Trace:
                    pg = new Page04_Trace();
                    break;
                case PageId.p05_CreateDesignArea:
                    pg = new Page05_Area();
                    break;
                case PageId.p06_ViewDesignArea:
                    pg = new Page06_ViewDesignArea(obj);
                    break;
                case PageId.p07_Mappings:
                    pg = new Page07_Mappings(obj);
                    break;
                case PageId.p08_NonStandardDiameter:
                    pg = new Page08_NonStandardDiameter(obj);
                    break;
                case PageId.p10_Source:
                    pg = new Page10_Source();
                    break;
                case PageId.p14_PeakShift:
                    pg = new Page14_PeakShift();
                    break;
                case PageId.p16_PeakPost:
                    pg = new Page16_PeakPost();
                    break;
                case PageId.p17_PeakResults:
                    pg = new Page17_PeakResults();
                    break;
                case PageId.p80_DuplicateNodeName:
                    pg = new Page80_DuplicateNodeName(obj);
                    break;
                case PageId.p81_Messages:
                    pg = new Page81_Messages(obj);
                    break;

                case PageId.p20_Results:
                    pg = new Page20_Results();
                    break;
                case PageId.p40_NodeMgr:
                    pg = new Page01_Open();
                    break;
                case PageId.p40_Schedule:
                    pg = new Page40_Schedule();
                    break;
                case PageId.p50_Optimize:
                    pg = new Page50_Optimize();
                    break;
                case PageId.p50_ComMgr:
                    pg = new Page01_Open();
                    break;
                case PageId.p60_FixedFlow:
                    pg = new Page60_FixedFlow();
                    break;
                case PageId.p61_Prv:
                    pg = new Page61_PRV();
                    break;
                case PageId.p90_OpenUI:
                    pg = new Page01_Open();
                    break;
                default:
                    log.fatal(log.eApp.vCalcRevit, "Unknow pageid:" + pId.ToString(), true);
                    throw new Exception("Unknow page" + pId.ToString());
            }
            // Reverse lookup in pages. p20_Results gives "cmd20_Results"; an id with no entry,
            // such as p14_PeakShift, gives a default pair, so pageName becomes null.
            pageName = pages.Where(x => x.Value == (int)pId).FirstOrDefault().Key;

            // Loaded before navigating, under the same name btnClose_Click saves it with.
            WindowPosition.load(mainWindow, pageName);
            mainFrame.Navigate(pg);
            return pg;
        }

        public void btnClose_Click(object sender, RoutedEventArgs e)
        {
            // Saves under the page name set by the last goToPage, then closes. XWizard_Closed also
            // clears wizardWindow.
            WindowPosition.save(this, pageName);
            Close();
            DalsaVia.appInfo.wizardWindow = null;
        }

        private void wTitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove works only while the left button is held, hence the check.
            if (e.ChangedButton == MouseButton.Left) DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }
    }
}
