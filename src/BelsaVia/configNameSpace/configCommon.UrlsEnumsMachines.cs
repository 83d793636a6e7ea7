using System;

namespace configNameSpace
{
    public static partial class configCommon
    {
        public const string DigitalSolutionsDownloadsConst = "https://digital.vendor.example/download/";

        public static string DigitalSolutionsCAAMail => baseURL + "mail/sendCAAMail";

        public enum BarPSI { eKilopascal = 1 }

        /// <summary>
        /// The kinds of elements a vList category holds, by its e_type: the part categories
        /// (fittings, grooved, weld and loose parts) and the four pipe categories.
        /// </summary>
        public enum ElementType { Piping = 1, FabMaterial = 2, Pipe = 3, FabPipe = 4, Insulation = 5, Jacket = 6, Ductwrap = 9, EquipmentCategory = 10 }

        public static bool isFenmenixMachine => (Environment.MachineName == "FENMENIX");
        public static bool isDordevanMachine => (Environment.MachineName == "DORDEVAN");
        public static bool isRalvedorMachine => (Environment.MachineName == "RALVEDOR");
    }
}
