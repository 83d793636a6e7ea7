/*
 * Holds five string fields describing one ribbon entry, with no behavior.
 */
namespace BelsaVia
{
    public class ribbonInfo
    {
        public string shortName;
        public string toolTip;
        public string rfaName;
        public string pngName;
        public string altName;
    }
}
