/*
 * Holds a static table from feature numbers to message or help-video entries, and fills it with
 * video links from the help-video list for the configured title. Lookups by number return the
 * stored link and title, or null when the number has no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BelsaVia;
using static BelsaVia.log;

namespace vDesignData
{
    public static class Messages
    {
        /// <summary>
        /// helpVideo has the same value as fatal, so the two cannot be told apart at run time and
        /// both map to "F" in dLevel.
        /// </summary>
        public enum eLevel { none, info, warn, fatal, helpVideo = fatal };    // dictionary 'MessageText' can be used to map to real text

        public enum eNumber   // from xaml for ProductLibrary using data binding - use eNumber n.GetString to get description
        {                     // from xaml for libraryApp  using data binding - use eNumber n.GetString to get description
            eNone = 0,       // control for no description
            eSprinklerSelector = 200,       // SprinklerHeadSelector Product Library launched from Revit
            eValveConfigurator =300,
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
            eProductLibrary =100// Full ProductLibrary
        }

        /// <summary>
        /// none has no entry, so indexing dLevel with it throws KeyNotFoundException; use
        /// TryGetValue or ContainsKey for that level.
        /// </summary>
        public static Dictionary<eLevel,string> dLevel = new Dictionary<eLevel, string>() { {eLevel.info,"I"},{eLevel.warn,"W"},{eLevel.fatal,"F"} };
        public static Dictionary<eNumber,MD> MessageText = new Dictionary<eNumber, MD>();

        public class MD
        {
            public eLevel ELevel { get; set; }
            public string Msg { get; set; }
            public bool ShowOnReports { get; set; }
            public string url { get; internal set; }
            /// <summary>
            /// Message form: url stays null.
            /// </summary>
            public MD(eLevel e, bool showOnReports, string msg)
            {
                this.ELevel = e; this.Msg = msg; this.ShowOnReports = showOnReports;
            }
            /// <summary>
            /// Video form: the title is stored as Msg and ShowOnReports stays false.
            /// </summary>
            public MD(eLevel e, string title, string url)
            {
                this.ELevel = e; this.url = url; this.Msg = title;
            }
        }
        public static void processVideoUrls()
        {
            foreach(var v in HelpVideos.getList(utilsNameSpace.config.title))
            {
                // The error value is cast through int, so a number with no named eNumber member
                // still becomes a key.
                eNumber n = (eNumber)((int)v.error);
                // Entries already present are kept, so the first video for a number wins and
                // repeated calls add nothing new.
                if(!MessageText.Keys.Contains(n)) MessageText[n] = new MD(eLevel.fatal, v.title, v.video);
            }
        }
        static public string getVideo(eNumber e)
        {
            if(MessageText.ContainsKey(e)) return MessageText[e].url;
            return null;
        }
        /// <summary>
        /// Both outputs are null when the number has no entry.
        /// </summary>
        static public void getVideoMessage(eNumber e,out string url, out string text)
        {
            if(MessageText.ContainsKey(e)) { url = MessageText[e].url; text= MessageText[e].Msg;}
            else {url = null; text= null;}
        }



    }
}
