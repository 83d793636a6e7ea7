using System;

namespace configNameSpace
{
    public static partial class configCommon
    {
        public const string DigitalSolutionsDownloadsConst = "https://digital.vendor.example/download/";

        public static string DigitalSolutionsCAAMail => baseURL + "mail/sendCAAMail";

        public enum BarPSI { eKilopascal = 1 }

        public static bool isFenmenixMachine => (Environment.MachineName == "FENMENIX");
        public static bool isDordevanMachine => (Environment.MachineName == "DORDEVAN");
        public static bool isRalvedorMachine => (Environment.MachineName == "RALVEDOR");
    }
}
