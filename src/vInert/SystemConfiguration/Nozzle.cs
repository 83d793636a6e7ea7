/*
 * Holds a catalogue of nozzle variants and tracks which variant is currently selected. Each
 * eNozzleAgent key maps to a NozzleInfo holding texts, an image, a Revit family name, a spray
 * angle and a DischargeInfo with coverage dimensions and a percentage per fire class.
 * currentNozzleInfo holds the selected entry, and the isVNNozzle, isDCMNozzle and is1230Nozzle
 * checks classify it; ClassBConcentration reads these checks. GetValidNozzles returns the
 * catalogue entries offered for a given agent and mode. DischargeInfo.getDischarge replaces the
 * stored class B value with the table lookup for any nozzle other than a 1230.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Windows.Media;
using xDesignManagerData;

namespace SystemConfiguration
{
    public static class Nozzle
    {
        /// <summary>
        /// Several catalogue keys share one eNozzle value; VN_AR_PR, VN180PR, VN180NICF and
        /// VN180ARCF are all VN, for example. The nozzle kind alone therefore does not tell which
        /// agent or mode an entry belongs to.
        /// </summary>
        public enum eNozzle
        {
            VN, DCM, NCD1230Brass,
            NCD1230SS,
            VNL,
            NCD1230BrassH,
            NCD1230SSH,
            VN360,
            VNMIX,
        }


        public static bool isVNNozzle
        {
            get
            {
                // VNL counts as a VN nozzle here, which is why ClassBConcentration tests for VNL
                // before it tests this property.
                return currentNozzleInfo.NozzleId == eNozzle.VN ||
                    currentNozzleInfo.NozzleId == eNozzle.VNL||
                    currentNozzleInfo.NozzleId == eNozzle.VN360 ||
                    currentNozzleInfo.NozzleId == eNozzle.VNMIX;
            }
        }

        public static bool isDCMNozzle
        {
            get
            {
                return currentNozzleInfo.NozzleId == eNozzle.DCM;
            }
        }

        public static bool is1230Nozzle
        {
            get
            { 
                return
                    currentNozzleInfo.NozzleId == eNozzle.NCD1230Brass ||
                    currentNozzleInfo.NozzleId == eNozzle.NCD1230BrassH ||
                    currentNozzleInfo.NozzleId == eNozzle.NCD1230SS ||
                    currentNozzleInfo.NozzleId == eNozzle.NCD1230SSH;
            }
        }


        /// <summary>
        /// Each call returns a new list, but its items are the shared catalogue objects, so
        /// changing a returned item changes the catalogue entry. MX1230 ignores isOXEOCF. Example:
        /// Argon with isOXEOCF false gives VN_AR_PR, TFIArgonL and DCMArgon. Nitrogen with isOXEOCF
        /// true gives the three NICF entries and no DCM.
        /// </summary>
        public static List<NozzleInfo> GetValidNozzles(xDesignManagerData.Configuration.eAgent ea,bool isOXEOCF=false)
        {
            if (ea == xDesignManagerData.Configuration.eAgent.MX1230)
            {
                return new() { dNozzleInfo[eNozzleAgent.NCD1230Brass], dNozzleInfo[eNozzleAgent.NCD1230SS],
                dNozzleInfo[eNozzleAgent.NCD1230BrassH], dNozzleInfo[eNozzleAgent.NCD1230SSH]};
            }
            
            if (ea == xDesignManagerData.Configuration.eAgent.Nitrogen)
            {
                if(isOXEOCF)
                    return new() { dNozzleInfo[eNozzleAgent.VN180NICF], dNozzleInfo[eNozzleAgent.VN360NICF], dNozzleInfo[eNozzleAgent.VNMIXNICF]};

                return new() { dNozzleInfo[eNozzleAgent.VN180PR], dNozzleInfo[eNozzleAgent.VN360PR], dNozzleInfo[eNozzleAgent.VNMIXPR],
                    dNozzleInfo[eNozzleAgent.DCMNitrogen]};
            }

            if (ea == xDesignManagerData.Configuration.eAgent.Argon)
            {
                if (isOXEOCF)
                    return new() { dNozzleInfo[eNozzleAgent.VN180ARCF], dNozzleInfo[eNozzleAgent.VN360ARCF], dNozzleInfo[eNozzleAgent.VNMIXARCF]};

                return new() {dNozzleInfo[eNozzleAgent.VN_AR_PR],
                    dNozzleInfo[eNozzleAgent.TFIArgonL],
                    dNozzleInfo[eNozzleAgent.DCMArgon] };
            }
            // Any agent other than MX1230, Nitrogen or Argon throws here.
            throw new Exception("GetValidNozzles , unknown agent:" +ea+" isOxeopro:" + isOXEOCF);
        }

        public class DischargeInfo
        {
            /// <summary>
            /// The catalogue calls this positionally: length, width and height, then the
            /// percentages for classes A, AM, B, C, C480 and D, then the coverage image name. A
            /// shifted argument would silently assign a value to the wrong class.
            /// </summary>
            public DischargeInfo( double length,
            double width,
             double height,
            double classAdischarge,
            double classAMdischarge,
            double classBdischarge,
            double classCdischarge,
            double classC480discharge,
            double classDdischarge,
            string coverageMapImage
            )
            {
                Length = length;
                Width = width;
                Height = height;
                ClassAdischarge = classAdischarge;
                ClassAMdischarge = classAMdischarge;
                ClassBdischarge = classBdischarge;
                ClassCdischarge = classCdischarge;
                ClassC480discharge = classC480discharge;
                ClassDdischarge = classDdischarge;
                IsChecked = false;
                CoverageMapImage = coverageMapImage;
            }

            public bool IsChecked { get; set; }

            public double Length { get; set; }

            public double Width { get; set; }

            public double Height { get; set; }

            public double ClassAdischarge { get; set; }

            /// <summary>
            /// Only the constructor can set this value, unlike the other percentages.
            /// </summary>
            public double ClassAMdischarge { get; private set; }

            public double ClassBdischarge { get; set; }

            public double ClassCdischarge { get; set; }

            public double ClassC480discharge { get; set; }

            public double ClassDdischarge { get; set; }

            public string Area
            {
                get
                {
                    // Each dimension is passed through MtoF and formatted with one decimal place
                    // in the current culture, then the three results are joined as "L x W x H".
                    return ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF(Length, true, false).ToString("N1")+ " x "
                        + ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF(Width, true, false).ToString("N1")+ " x "
                        + ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF(Height, true, false).ToString("N1");

                }
            }

            public string Discharge
            {
                get
                {
                    // get all our different numbers
                    if (xDesignManagerData.table.systemConfig.currentAgentInfo.Agent != Configuration.eAgent.Argon)
                        return
                         $"{ClassAdischarge}% {ClassAMdischarge}% {getDischarge(FireClass.eClass.B)}% {ClassCdischarge}% {ClassC480discharge}% ";

                    return
                        $"{ClassAdischarge}% {ClassAMdischarge}% {getDischarge(FireClass.eClass.B)}% {ClassCdischarge}% {ClassC480discharge}% {ClassDdischarge}% ";

                }
            }

            /// <summary>
            /// Returns the stored value for every class except B. For class B, when the globally
            /// current nozzle is not a 1230 nozzle, the ClassBConcentration lookup is first written
            /// into ClassBdischarge, which changes the shared catalogue entry. The is1230Nozzle
            /// test checks currentNozzleInfo, not the nozzle that owns this DischargeInfo.
            /// </summary>
            public double getDischarge(FireClass.eClass c)
            {
                switch (c)
                {
                    case FireClass.eClass.A:
                        return ClassAdischarge;
                    case FireClass.eClass.AM:
                        return ClassAMdischarge;
                    case FireClass.eClass.B:
                        if (!is1230Nozzle)
                        {
                            ClassBdischarge = SystemConfiguration.ClassBConcentration.CurrentClassBConcentration;
                        }

                        return ClassBdischarge;

                    case FireClass.eClass.C:
                        return ClassCdischarge;
                    case FireClass.eClass.C480:
                        return ClassC480discharge;
                        
                    case FireClass.eClass.D:
                        return ClassDdischarge;
                    // Reached only for an enum value outside the declared members, such as an
                    // out-of-range cast.
                    default:
                        return 0;
                }
            }

            public string CoverageMapImage { get; set; }
        }


        /// <summary>
        /// Passed as the class D argument of the Argon entries and of DCMArgon.
        /// </summary>
        public const double maxProtectedAreaVN = 80;

        public class NozzleInfo
        {
            public NozzleInfo(eNozzle nozzleId, string shortDesc, string longDesc, 
                string pngName, string revitFamilyName,
                string duesenkatalog,string sprayAngle, DischargeInfo discharge180)
            {
                NozzleId = nozzleId;
                ShortDesc= shortDesc;
                LongDesc= longDesc;
                PngName = pngName;
                RevitFamilyName = revitFamilyName;
                Duesenkatalog = duesenkatalog;
                Discharge180 = discharge180;
                SprayAngle = sprayAngle;
                // A missing image is only logged, and NozzleImage stays null. Because these
                // objects are built inside the static dictionary initializer, catching here keeps
                // one bad image from failing initialization of the whole class.
                try { NozzleImage = ZenbeRel.res.imageSource(pngName); }
                catch (Exception e)
                { BelsaVia.log.info( BelsaVia.log.eApp.avCli, "NozzleInfo error:" + e.Message + ""); }
            }

            public ImageSource NozzleImage { get; set; }
            public eNozzle NozzleId { get; set; }
            public string ShortDesc { get; set; }
            public string LongDesc { get; set; }
            public string PngName { get; set; }
            public string RevitFamilyName { get; set; }
            public string Duesenkatalog { get; set; }

            public DischargeInfo Discharge180 { get; set; }

            public string SprayAngle { get; internal set; }
        }


        /// <summary>
        /// The 1230 entries are the only ones whose stored class B value is returned unchanged by
        /// getDischarge. The high-ceiling variants differ from the standard ones in height (5.45
        /// instead of 4.27) and in their class A, B and C values.
        /// </summary>
        public static Dictionary<eNozzleAgent, NozzleInfo> dNozzleInfo = new()
        {
            { eNozzleAgent.NCD1230Brass , new(eNozzle.NCD1230Brass, //1230
                "NCD", "NCD Brass",
                "Nozzle_1230",
                "OBNENIA Nozzle 1230",
                "NCD/M_NPT/ANSI",
                "NCD/M",
                new(9.75, 9.75, 4.27, 4.5, 0, 5.9, 4.5, 0, 0,"Coverage_1230")) },

            { eNozzleAgent.NCD1230SS ,new(eNozzle.NCD1230SS,//1230
                "NCD", "NCD Stainless Steel",
                "Nozzle_1230_s",
                "OBNENIA Nozzle 1230",
                "NCD/S_NPT/ANSI",
                 "NCD/S",
                new(9.75, 9.75, 4.27, 4.5, 0, 5.9, 4.5, 0,0,"Coverage_1230")) },

            { eNozzleAgent.NCD1230BrassH , new(eNozzle.NCD1230BrassH, //1230
                "NCD", "NCD Brass High Ceiling",
                "Nozzle_1230",
                "OBNENIA Nozzle 1230",
                "NCD/M_NPT/ANSI",
                "NCD/M",
                new(9.75, 9.75, 5.45, 4.8, 0, 6.3, 4.8, 0, 0,"Coverage_1230")) },

            { eNozzleAgent.NCD1230SSH ,new(eNozzle.NCD1230SSH,//1230
                "NCD", "NCD Stainless Steel High Ceiling",
                "Nozzle_1230_s",
                "OBNENIA Nozzle 1230",
                "NCD/S_NPT/ANSI",
                 "NCD/S",
                new(9.75, 9.75, 5.45, 4.8, 0, 6.3, 4.8, 0,0,"Coverage_1230")) },



            { eNozzleAgent.VN_AR_PR , new(eNozzle.VN,
                "VN Argon", "VN Argon 180/360",
                "Nozzle_VN","OBNENIA Nozzle VN",
                "VN_NPT","xx",
                new(8,8,6.25,49.31 , 53.29,57.98,55.48, 62.92,maxProtectedAreaVN,"Coverage_VN_IG01"))},

            { eNozzleAgent.TFIArgonL , new(eNozzle.VNL,
                "VN Argon", "VN Argon Long Throw 180/360",
                "Nozzle_VN","OBNENIA Nozzle VN",
                "VN_NPT","xx",
                new(10.6,10.6,6.25,52.52 , 56.5,61.75,59.09, 67.76,maxProtectedAreaVN,"Coverage_VN_IG01_Long"))},
            

            { eNozzleAgent.VN360PR , new(eNozzle.VN360,"VN ", "VN 360" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT","360",
                new(8,8,6.25,37.98 , 41.15,42.38,42.73, 56.10,0,"Coverage_VN_IG01"))},

            { eNozzleAgent.VN180PR , new(eNozzle.VN,"VN PR 180", "VN 180" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT" ,"180",
                new(10.6 ,10.6,6.25,37.98,41.15,42.38,42.73, 56.10,0,"Coverage_VN_IG01"))},

            { eNozzleAgent.VNMIXPR , new(eNozzle.VNMIX,"VN MIX ", "VN 180/360" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT" ,"MIX",
                new(8 ,8,6.25,37.98,41.15,42.38,42.73, 56.1,0,"Coverage_VN_IG01"))},

            { eNozzleAgent.VN180NICF , new(eNozzle.VN,"VN CF 180 ", "VN 180" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT" ,"180",
                new(8,8,6.25,33.48 ,36.27,42.38,37.67,56.1,0, "Coverage_VN_IG100"))},

            { eNozzleAgent.VN360NICF , new(eNozzle.VN360,"VN ", "VN 360" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT","360",
                new(8,8,6.25,35.4, 38.33,42.77,39.83,56.66,0,"Coverage_VN_IG01"))},

           { eNozzleAgent.VNMIXNICF , new(eNozzle.VNMIX,"VN MIX", "VN 180/360" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT" ,"MIX",
                new(8,8,6.25,35.4, 38.33,42.77,39.83,56.66,0,"Coverage_VN_IG01"))},

           { eNozzleAgent.VN180ARCF , new(eNozzle.VN,"VN CF 180 ", "VN 180" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT" ,"180",
                new(8,8,6.25,46.32,50.18,55.12,57.25,60.1,maxProtectedAreaVN, "Coverage_VN_IG100"))},

            { eNozzleAgent.VN360ARCF , new(eNozzle.VN360,"VN CF 360 ", "VN 360" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT" ,"360",
                new(8,8,6.25,46.44,50.31,55.13,57.25,60.1,maxProtectedAreaVN,"Coverage_VN_IG100"))},

            { eNozzleAgent.VNMIXARCF , new(eNozzle.VNMIX,"VN CF 180/360 ", "VN 180/360" ,
                "Nozzle_VN", "OBNENIA Nozzle VN",
                "VN_NPT" ,"MIX",
                new(8,8,6.25,46.44,50.31,55.13,57.25,60.1,maxProtectedAreaVN,"Coverage_VN_IG100"))},


            { eNozzleAgent.DCMArgon , new(eNozzle.DCM,"DCM", "DCM Argon" ,
                "Nozzle_DCM","OBNENIA Nozzle DCM",
                "DCM_NPT" ,"DCM",new(8,8,6.25,49.3,53.4,56.2,55.5,67.3,maxProtectedAreaVN, "Coverage_DCM"))},

            { eNozzleAgent.DCMNitrogen , new(eNozzle.DCM,"DCM", "DCM Nitrogen" ,
                "Nozzle_DCM","OBNENIA Nozzle DCM",
                "DCM_NPT" ,"DCM",new(8,8,6.25,41.5,44.5,48.8,46.7,60.5,0,"Coverage_DCM"))},
        };

        /// <summary>
        /// Keys for dNozzleInfo; the member order does not need to match the order of the
        /// dictionary entries.
        /// </summary>
        public enum eNozzleAgent
        {
            VN_AR_PR = 0,
            VN180PR,
            VN360PR,
            VNMIXPR,
            VN180NICF,
            VN360NICF,
            VNMIXNICF,
            VN180ARCF,
            VN360ARCF,
            VNMIXARCF,
            DCMArgon,
            DCMNitrogen,
            NCD1230Brass,
            NCD1230SS,
            TFIArgonL,
            NCD1230BrassH,
            NCD1230SSH,
        }


        /// <summary>
        /// The three distinct family names that the catalogue entries use.
        /// </summary>
        public static List<string> allRevitFamilyNames = new()
        {
            "OBNENIA Nozzle 1230",
            "OBNENIA Nozzle DCM",
            "OBNENIA Nozzle VN"
        };


        /// <summary>
        /// Defaults to NCD1230Brass. This initializer depends on dNozzleInfo being initialized
        /// first, which holds because that field is declared above it.
        /// </summary>
        public static NozzleInfo currentNozzleInfo { get; set; } = dNozzleInfo[eNozzleAgent.NCD1230Brass];


    }
}
