/*
 * Holds a static dictionary of ribbon entries keyed by command id. The static constructor fills it
 * with a display name and an icon name for each entry, leaving the other fields null.
 */
using System.Collections.Generic;

namespace configNameSpace
{
    public static class configAnalysis
    {

        /// <summary>
        /// Plain holder for a ribbon button's text, tooltip, family, icon and alternate names;
        /// unset fields stay null.
        /// </summary>
        public class ribbonInfo
        {
            public string? shortName;
            public string? toolTip;
            public string? rfaName;
            public string? pngName;
            public string? altName;
        };
        public static Dictionary<string, ribbonInfo> infItems;

        static configAnalysis()
        {
            infItems = new Dictionary<string, ribbonInfo>
            {
                { "contactusds", new ribbonInfo { shortName="Contact us", pngName="contactus" } },
                { "information", new ribbonInfo { shortName="Information", pngName="information" } },
                { "webpage", new ribbonInfo { shortName="Digital Solutions Web Page", pngName="webpage" } },
            };

        }
    }
}
