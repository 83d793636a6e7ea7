/*
 * Holds message metadata keyed by eNumber. It also maps levels to one-letter codes.
 * processVideoUrls fills MessageText from the help video list for the configured title and stores
 * each video's title and URL at level fatal. getVideo and getVideoMessage read those entries and
 * return null when a number has no entry. The dictionaries are static and shared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BelsaVia;
using ZenbeRel;

namespace vDesignData
{
    public static class Messages
    {
        
        /// <summary>
        /// There is no entry for none. helpVideo has the same value as fatal, so it maps to "F".
        /// </summary>
        public static Dictionary<eLevel, string> dLevel = new Dictionary<eLevel, string>
        {
            {eLevel.info, "I" },
            {eLevel.warn, "W" },
            {eLevel.fatal, "F"  }
        };

        public static Dictionary<eNumber, MD> MessageText = new Dictionary<eNumber, MD>();

        /// <summary>
        /// The first constructor leaves url null. The second, used for videos, leaves ShowOnReports
        /// false.
        /// </summary>
        public class MD
        {
            public eLevel ELevel { get; set; }
            public string Msg { get; set; }
            public bool ShowOnReports { get; set; }
            public string url { get; internal set; }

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

        public static void processVideoUrls()
        {
                                    
            foreach(HelpVideos.Video v in HelpVideos.getList(utilsNameSpace.config.title))
            {
                // The video's error value is converted through int, so it must match an eNumber
                // value such as 1000 for eConnectViaTapTee.
                eNumber en = (eNumber)(int)v.error;
                // An existing entry for the same number is kept, so if two videos share a number
                // only the first is stored.
                if (MessageText.Keys.Contains(en)) continue;
                MessageText[en] = new MD(eLevel.fatal, v.title, v.video);

                
            }
        }

        public static string getVideo(eNumber e)
        {
            if (!MessageText.ContainsKey(e)) return null;
            return MessageText[e].url;
        }

        /// <summary>
        /// Both outputs are null when the number has no entry.
        /// </summary>
        public static void getVideoMessage(eNumber e, out string url, out string text)
        {
            if (!MessageText.ContainsKey(e)) 
            {
                url = null;
                text = null;
                return;
            }

            url = MessageText[e].url;
            text = MessageText[e].Msg;                        
        }

        /// <summary>
        /// The values step by 100; eNone is 0.
        /// </summary>
        public enum eNumber
        {
            eNone = 000,
            eProductLibrary = 100,
            eSprinklerSelector = 200,
            eValveConfigurator = 300,
            eSymbolManager = 400,
            eSprinklerEstimator = 500,
            eShowCoverage = 600,
            eHideCoverage = 700,
            eArmover = 800,
            eRiserNipple = 900,
            eConnectViaTapTee = 1000,
            eConnectToFitting = 1100,
            eCutsAndCouplings = 1200,
            eBulkPipeFilter = 1300,
            eSelectDownstream = 1400,
            eFlex2Sprinkler = 1500,
            eTagPipeElevation = 1600,
            eTagPipeSlope = 1700,
            eCenterSprinkler = 1800,
            eChangeTagTextSize = 1900,
            eHealPipes = 2000,
            eConnectSlopedPipe = 2100,
            eConnectPipeToFitting = 2200,
            eConnectFittingToPipe = 2300,
            ePipeManager = 2400,
            eFlexManager = 2500,
            ePipeAndFittings = 2600,






        }


        public enum eLevel
        {
            none = 0,
            info = 1,
            warn = 2,
            fatal = 3,
            /// <summary>
            /// An alias with value 3, so helpVideo and fatal compare equal.
            /// </summary>
            helpVideo = fatal
        }


    }




}
