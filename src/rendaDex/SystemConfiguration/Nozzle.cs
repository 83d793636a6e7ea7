/*
 * Keeps a fixed table of nozzle variants and tracks which one is currently selected. dNozzleInfo
 * builds one NozzleInfo per eNozzleAgent when the class is first used, and each loads its image
 * through res.imageSource. currentNozzleInfo starts as the NCD brass entry and is replaced by
 * setCurrentNozzleFromDuesenkatalog, which matches a catalogue string against the entries. The
 * three family checks read whatever nozzle is current. Several agents share one eNozzle value, so
 * those checks tell families apart but not agents.
 */
using System;
using System.Collections.Generic;
using BelsaVia;
using ZenbeRel;

namespace SystemConfiguration
{
    public static class Nozzle
    {
        /// <summary>
        /// isVNNozzle groups VN, VNL, VN360 and VNMIX, and is1230Nozzle groups the four NCD values.
        /// </summary>
        public enum eNozzle
        {
            VN = 0,
            DCM = 1,
            NCD1230Brass = 2,
            NCD1230SS = 3,
            VNL = 4,
            NCD1230BrassH = 5,
            NCD1230SSH = 6,
            VN360 = 7,
            VNMIX = 8
        }

        /// <summary>
        /// These are the keys of dNozzleInfo. Several share one eNozzle, e.g. VN_AR_PR, VN180PR,
        /// VN180NICF and VN180ARCF all map to eNozzle.VN.
        /// </summary>
        public enum eNozzleAgent
        {
            VN_AR_PR = 0,
            VN180PR = 1,
            VN360PR = 2,
            VNMIXPR = 3,
            VN180NICF = 4,
            VN360NICF = 5,
            VNMIXNICF = 6,
            VN180ARCF = 7,
            VN360ARCF = 8,
            VNMIXARCF = 9,
            DCMArgon = 10,
            DCMNitrogen = 11,
            NCD1230Brass = 12,
            NCD1230SS = 13,
            TFIArgonL = 14,
            NCD1230BrassH = 15,
            NCD1230SSH = 16
        }

        /// <summary>
        /// False when currentNozzleInfo is null, which happens only if a caller assigns null, since
        /// the initial value is a table entry.
        /// </summary>
        public static bool isVNNozzle
        {
            get
            {
                return currentNozzleInfo != null
                    && (currentNozzleInfo.NozzleId == eNozzle.VN
                        || currentNozzleInfo.NozzleId == eNozzle.VNL
                        || currentNozzleInfo.NozzleId == eNozzle.VN360
                        || currentNozzleInfo.NozzleId == eNozzle.VNMIX);
            }
        }

        public static bool isDCMNozzle
        {
            get
            {
                return currentNozzleInfo != null && currentNozzleInfo.NozzleId == eNozzle.DCM;
            }
        }

        public static bool is1230Nozzle
        {
            get
            {
                return currentNozzleInfo != null
                    && (currentNozzleInfo.NozzleId == eNozzle.NCD1230Brass
                        || currentNozzleInfo.NozzleId == eNozzle.NCD1230BrassH
                        || currentNozzleInfo.NozzleId == eNozzle.NCD1230SS
                        || currentNozzleInfo.NozzleId == eNozzle.NCD1230SSH);
            }
        }

        /// <summary>
        /// Takes the first entry whose Duesenkatalog matches exactly. Several entries share a
        /// string: "NCD/M_NPT/ANSI" is used by both brass NCD entries, and "VN_NPT" by every VN
        /// entry. Which of them is picked therefore depends on the dictionary's enumeration order.
        /// A null, empty or unmatched string leaves the current nozzle unchanged; only the
        /// unmatched case logs a warning.
        /// </summary>
        public static void setCurrentNozzleFromDuesenkatalog(string duesenkatalog)
        {
            if (string.IsNullOrEmpty(duesenkatalog))
                return;

            foreach (NozzleInfo info in dNozzleInfo.Values)
            {
                if (info.Duesenkatalog == duesenkatalog)
                {
                    currentNozzleInfo = info;
                    return;
                }
            }
            log.warn(log.eApp.General, "Nozzle.setCurrentNozzleFromDuesenkatalog: unrecognised Duesenkatalog='" + duesenkatalog + "'");
        }

        /// <summary>
        /// Every entry is built when the class is first used. A failed image load only logs and
        /// leaves that entry's NozzleImage null.
        /// </summary>
        public static Dictionary<eNozzleAgent, NozzleInfo> dNozzleInfo = new Dictionary<eNozzleAgent, NozzleInfo>()
        {
            { eNozzleAgent.NCD1230Brass, new NozzleInfo(eNozzle.NCD1230Brass, "NCD", "NCD Brass", "Nozzle_1230", "OBNENIA Nozzle 1230", "NCD/M_NPT/ANSI", "NCD/M") },
            { eNozzleAgent.NCD1230SS, new NozzleInfo(eNozzle.NCD1230SS, "NCD", "NCD Stainless Steel", "Nozzle_1230_s", "OBNENIA Nozzle 1230", "NCD/S_NPT/ANSI", "NCD/S") },
            { eNozzleAgent.NCD1230BrassH, new NozzleInfo(eNozzle.NCD1230BrassH, "NCD", "NCD Brass High Ceiling", "Nozzle_1230", "OBNENIA Nozzle 1230", "NCD/M_NPT/ANSI", "NCD/M") },
            { eNozzleAgent.NCD1230SSH, new NozzleInfo(eNozzle.NCD1230SSH, "NCD", "NCD Stainless Steel High Ceiling", "Nozzle_1230_s", "OBNENIA Nozzle 1230", "NCD/S_NPT/ANSI", "NCD/S") },
            { eNozzleAgent.VN_AR_PR, new NozzleInfo(eNozzle.VN, "VN Argon", "VN Argon 180/360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "xx") },
            { eNozzleAgent.TFIArgonL, new NozzleInfo(eNozzle.VNL, "VN Argon", "VN Argon Long Throw 180/360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "xx") },
            { eNozzleAgent.VN360PR, new NozzleInfo(eNozzle.VN360, "VN", "VN 360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "360") },
            { eNozzleAgent.VN180PR, new NozzleInfo(eNozzle.VN, "VN PR 180", "VN 180", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "180") },
            { eNozzleAgent.VNMIXPR, new NozzleInfo(eNozzle.VNMIX, "VN MIX", "VN 180/360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "MIX") },
            { eNozzleAgent.VN180NICF, new NozzleInfo(eNozzle.VN, "VN CF 180", "VN 180", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "180") },
            { eNozzleAgent.VN360NICF, new NozzleInfo(eNozzle.VN360, "VN", "VN 360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "360") },
            { eNozzleAgent.VNMIXNICF, new NozzleInfo(eNozzle.VNMIX, "VN MIX", "VN 180/360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "MIX") },
            { eNozzleAgent.VN180ARCF, new NozzleInfo(eNozzle.VN, "VN CF 180", "VN 180", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "180") },
            { eNozzleAgent.VN360ARCF, new NozzleInfo(eNozzle.VN360, "VN CF 360", "VN 360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "360") },
            { eNozzleAgent.VNMIXARCF, new NozzleInfo(eNozzle.VNMIX, "VN CF 180/360", "VN 180/360", "Nozzle_VN", "OBNENIA Nozzle VN", "VN_NPT", "MIX") },
            { eNozzleAgent.DCMArgon, new NozzleInfo(eNozzle.DCM, "DCM", "DCM Argon", "Nozzle_DCM", "OBNENIA Nozzle DCM", "DCM_NPT", "DCM") },
            { eNozzleAgent.DCMNitrogen, new NozzleInfo(eNozzle.DCM, "DCM", "DCM Nitrogen", "Nozzle_DCM", "OBNENIA Nozzle DCM", "DCM_NPT", "DCM") }
        };

        /// <summary>
        /// These are the three RevitFamilyName values used in dNozzleInfo.
        /// </summary>
        public static List<string> allRevitFamilyNames = new List<string>()
        {
            "OBNENIA Nozzle 1230", "OBNENIA Nozzle DCM", "OBNENIA Nozzle VN"
        };

        /// <summary>
        /// Static field initializers run in textual order, so this must stay below dNozzleInfo;
        /// placed above it, the lookup would hit a null dictionary and the type would fail to
        /// initialise.
        /// </summary>
        public static NozzleInfo currentNozzleInfo { get; set; } = dNozzleInfo[eNozzleAgent.NCD1230Brass];

        /// <summary>
        /// IsChecked always starts false; every other property comes straight from the constructor.
        /// </summary>
        public class DischargeInfo
        {
            public DischargeInfo(double length, double width, double height, double classAdischarge, double classBdischarge, double classCdischarge, double classDdischarge, string coverageMapImage)
            {
                Length = length;
                Width = width;
                Height = height;
                ClassAdischarge = classAdischarge;
                ClassBdischarge = classBdischarge;
                ClassCdischarge = classCdischarge;
                ClassDdischarge = classDdischarge;
                IsChecked = false;
                CoverageMapImage = coverageMapImage;
            }

            public bool IsChecked { get; set; }
            public double Length { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double ClassAdischarge { get; set; }
            public double ClassBdischarge { get; set; }
            public double ClassCdischarge { get; set; }
            public double ClassDdischarge { get; set; }
            public string CoverageMapImage { get; set; }
        }

        public class NozzleInfo
        {
            public NozzleInfo(eNozzle nozzleId, string shortDesc, string longDesc, string pngName, string revitFamilyName, string duesenkatalog, string sprayAngle)
            {
                NozzleId = nozzleId;
                ShortDesc = shortDesc;
                LongDesc = longDesc;
                PngName = pngName;
                RevitFamilyName = revitFamilyName;
                Duesenkatalog = duesenkatalog;
                SprayAngle = sprayAngle;
                // The catch keeps a failed image load from escaping the constructor. Otherwise it
                // would escape the dNozzleInfo initializer as a TypeInitializationException and
                // make every Nozzle member unusable.
                try
                {
                    NozzleImage = res.imageSource(pngName);
                }
                catch (Exception ex)
                {
                    log.info(log.eApp.vInert, "NozzleInfo error:" + ex.Message);
                }
            }

            public object NozzleImage { get; set; }
            public eNozzle NozzleId { get; set; }
            public string ShortDesc { get; set; }
            public string LongDesc { get; set; }
            public string PngName { get; set; }
            public string RevitFamilyName { get; set; }
            public string Duesenkatalog { get; set; }
            /// <summary>
            /// The constructor does not set this, so it stays null until assigned.
            /// </summary>
            public DischargeInfo Discharge180 { get; set; }
            public string SprayAngle { get; internal set; }
        }
    }
}
