namespace ZaldeTia.Network
{
    /// <summary>
    /// The Rohrnetz columns that the statistics read.
    /// </summary>
    public enum ePipeInfo
    {
        rp_ein,
        rp_aus,
        Nennweite,
        Laenge,
        SystemPart,
    }

    /// <summary>
    /// An element of the pipe network as the statistics class it: upstream of the selector
    /// valves, or a distribution pipe.
    /// </summary>
    public class busItem
    {
        public enum eSystemPart
        {
            PIPE = xDesignManagerData.PipeData.eSystemPart.Pipe,
            UPSTREAM_AGENT = xDesignManagerData.PipeData.eSystemPart.Upstream,
        }
    }
}
