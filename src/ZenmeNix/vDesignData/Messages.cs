/*
 * Keeps a static table of message entries keyed by eNumber, with a level, text, report flag and
 * optional help-video link. processVideoUrls adds fatal entries from the help video list without
 * replacing entries that are already present, and getVideo and getVideoMessage look entries up,
 * returning null when none exists.
 */
using System;
using static BelsaVia.HelpVideos;
using System.Linq;
using System.Collections.Generic;

namespace vDesignData
{
    public static class Messages
    {
        /// <summary>
        /// The first constructor builds report messages, whose url stays null; the second builds
        /// help-video entries, whose ShowOnReports stays false.
        /// </summary>
        public class MD
        {
            public eLevel ELevel { get; set; }
            public string Msg { get; set;}
            public bool ShowOnReports { get; set;}
            public string url { get; internal set;}

            public MD(eLevel e, bool showOnReports, string msg)
            {
                ELevel = e;
                Msg = msg;
                ShowOnReports = showOnReports;
            }

             public MD(eLevel e, string title, string url)
            {
                ELevel = e;
                this.url = url;
                Msg = title;
            }
        }

        /// <summary>
        /// Indexing with eLevel.none throws KeyNotFoundException because none has no entry, and
        /// helpVideo gives "F" because it shares fatal's value 3.
        /// </summary>
        public static Dictionary<eLevel, string> dLevel = new Dictionary<eLevel, string>()
        {
            { eLevel.info,  "I"},
            { eLevel.warn,  "W"},
            { eLevel.fatal, "F"},
        };

       

        public static Dictionary<eNumber, MD> MessageText = new Dictionary<eNumber, MD>();

        /// <summary>
        /// The first entry for an eNumber wins: if two videos report error 1500, only the first
        /// one's title and link are stored. The cast accepts any integer, not only the named
        /// members.
        /// </summary>
        public static void processVideoUrls()
        {
            List<Video> videoList = BelsaVia.HelpVideos.getList(utilsNameSpace.config.title);
            foreach (Video v in videoList)
            {
                Messages.eNumber en = (Messages.eNumber)v.error;
                if (!MessageText.Keys.Contains(en))
                {
                    MessageText[en] = new Messages.MD(Messages.eLevel.fatal, v.title, v.video);
                }
            }
        }

        public static string getVideo(Messages.eNumber e)
        {
            if (MessageText.ContainsKey(e))
            {
                return MessageText[e].url;
            }
            return null;
        }

        /// <summary>
        /// Both out values are null when e has no entry.
        /// </summary>
        public static void getVideoMessage(Messages.eNumber e,out string url,out string text)
        {
            if (MessageText.ContainsKey(e))
            {
                url = MessageText[e].url;
                text = MessageText[e].Msg;
            }
            else
            {
                url = null;
                text = null;
            }
        }

        public enum eLevel
        {
            none = 0,
            info = 1,
            warn = 2,
            fatal = 3,
            helpVideo = 3,
        }

        

        /// <summary>
        /// Values step by 100 and are matched against the integer error number of each help video.
        /// </summary>
        public enum eNumber
        {
            eNone = 0,
            eProductLibrary=100,
            eSprinklerSelector=200,
            eValveConfigurator=300,
            eSymbolManager=400,
            eSprinklerEstimator=500,
            eShowCoverage=600,
            eHideCoverage=700,
            eArmover=800,
            eRiserNipple=900,
            eConnectViaTapTee=1000,
            eConnectToFitting=1100,
            eCutsAndCouplings=1200,
            eBulkPipeFilter=1300,
            eSelectDownstream=1400,
            eFlex2Sprinkler=1500,
            eTagPipeElevation=1600,
            eTagPipeSlope=1700,
            eCenterSprinkler=1800,
            eChangeTagTextSize=1900,
            eHealPipes=2000,
            eConnectSlopedPipe=2100,
            eConnectPipeToFitting=2200,
            eConnectFittingToPipe=2300,
            ePipeManager=2400,
            eFlexManager=2500,
            ePipeAndFittings=2600,
        }
    }
}
