// Stand-in for the vList quote manager, a separate program that is not in the repo and is not
// rebuilt: vList hands it the report options (Quote) or a project's loose parts (CSR mode). The
// stand-in takes the call and reports that no quote manager is here.
using System;

namespace vList.QuoteManager
{
    public static class App
    {
        /// <summary>Quotes the project named by the report options file that vList has just saved.</summary>
        public static void process() =>
            Console.WriteLine("[quote manager] not installed: no quote is made");

        /// <summary>Moves the project's loose parts into an unsaved bill of materials.</summary>
        public static void sendLooseToCYNOTOR(string projectFileName) =>
            Console.WriteLine("[quote manager] not installed: the loose parts of " + projectFileName + " are not sent");
    }
}
