namespace ZenbeRel {
    using System;
    
    
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    internal partial class Resource {
        
        internal static byte[] TypicalLines_H {
            get {
                object obj = ResourceManager.GetObject("TypicalLines_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UL {
            get {
                object obj = ResourceManager.GetObject("UL", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Unabletoachievedesiredminimumoffsetduetolengthofpipe_ {
            get {
                return ResourceManager.GetString("Unabletoachievedesiredminimumoffsetduetolengthofpipe.", resourceCulture);
            }
        }
        
        internal static string Unabletoachieveregularspacingashangerwouldnotfallonselectedpipe_ {
            get {
                return ResourceManager.GetString("Unabletoachieveregularspacingashangerwouldnotfallonselectedpipe.", resourceCulture);
            }
        }
        
        internal static string Unabletocreate {
            get {
                return ResourceManager.GetString("Unabletocreate", resourceCulture);
            }
        }
        
        internal static string Unabletofindavalidadaptivepointforhangerplacement_ {
            get {
                return ResourceManager.GetString("Unabletofindavalidadaptivepointforhangerplacement.", resourceCulture);
            }
        }
        
        internal static string Unabletofindavalidsprinklerfamily_pleaseloadoneandretry_ {
            get {
                return ResourceManager.GetString("Unabletofindavalidsprinklerfamily,pleaseloadoneandretry!", resourceCulture);
            }
        }
        
        internal static string Unabletoinitializespotdimensiontypes_Possiblynoneexistintheprojecttoduplicate_ {
            get {
                return ResourceManager.GetString("Unabletoinitializespotdimensiontypes.Possiblynoneexistintheprojecttoduplicate.", resourceCulture);
            }
        }
        
        internal static string Unabletostartwebview_Pleasetryagain_ {
            get {
                return ResourceManager.GetString("Unabletostartwebview.Pleasetryagain.", resourceCulture);
            }
        }
        
        internal static string Unabletotakescreenshot__0_ {
            get {
                return ResourceManager.GetString("Unabletotakescreenshot:{0}", resourceCulture);
            }
        }
        
        internal static string Unconnected {
            get {
                return ResourceManager.GetString("Unconnected", resourceCulture);
            }
        }
        
        internal static byte[] Undo {
            get {
                object obj = ResourceManager.GetObject("Undo", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static byte[] Undo_Hover {
            get {
                object obj = ResourceManager.GetObject("Undo_Hover", resourceCulture);
                return ((byte[])(obj));
            }
        }

        internal static string UndoText {
            get {
                return ResourceManager.GetString("UndoText", resourceCulture);
            }
        }
        
        internal static string Unexpectedresponsefromserver__0_ {
            get {
                return ResourceManager.GetString("Unexpectedresponsefromserver:{0}", resourceCulture);
            }
        }
        
        internal static string Unit {
            get {
                return ResourceManager.GetString("Unit", resourceCulture);
            }
        }
        
        internal static string UnitType {
            get {
                return ResourceManager.GetString("UnitType", resourceCulture);
            }
        }
        
        internal static string Unknown_ {
            get {
                return ResourceManager.GetString("Unknown?", resourceCulture);
            }
        }
        
        internal static string Unknowncalculationstate_ {
            get {
                return ResourceManager.GetString("Unknowncalculationstate.", resourceCulture);
            }
        }
        
        internal static string Unsupportedpartnumberfornozzle__0_ {
            get {
                return ResourceManager.GetString("Unsupportedpartnumberfornozzle:{0}", resourceCulture);
            }
        }
        
        internal static string Up_Over {
            get {
                return ResourceManager.GetString("Up+Over", resourceCulture);
            }
        }
        
        internal static string Up_Over_Down {
            get {
                return ResourceManager.GetString("Up+Over+Down", resourceCulture);
            }
        }
        
        internal static string Up_Over_Down_Flex {
            get {
                return ResourceManager.GetString("Up+Over+Down+Flex", resourceCulture);
            }
        }
        
        internal static string Up_Over_Flex {
            get {
                return ResourceManager.GetString("Up+Over+Flex", resourceCulture);
            }
        }
        
        internal static string Up_Over_Up {
            get {
                return ResourceManager.GetString("Up+Over+Up", resourceCulture);
            }
        }
        
        internal static string Up_Over_Up_Flex {
            get {
                return ResourceManager.GetString("Up+Over+Up+Flex", resourceCulture);
            }
        }
        
        internal static string Update {
            get {
                return ResourceManager.GetString("Update", resourceCulture);
            }
        }
        
        internal static string UpdateSupply {
            get {
                return ResourceManager.GetString("UpdateSupply", resourceCulture);
            }
        }
        
        internal static string UpgradeRFAfiles {
            get {
                return ResourceManager.GetString("UpgradeRFAfiles", resourceCulture);
            }
        }
        
        internal static string Upright {
            get {
                return ResourceManager.GetString("Upright", resourceCulture);
            }
        }
        
        internal static byte[] UprightDownOverElbowFlexDrop {
            get {
                object obj = ResourceManager.GetObject("UprightDownOverElbowFlexDrop", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UprightDownOverUpFlexDrop {
            get {
                object obj = ResourceManager.GetObject("UprightDownOverUpFlexDrop", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string UprightFlex {
            get {
                return ResourceManager.GetString("UprightFlex", resourceCulture);
            }
        }
        
        internal static byte[] UprightOutlet {
            get {
                object obj = ResourceManager.GetObject("UprightOutlet", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UprightOverElbowFlexDrop {
            get {
                object obj = ResourceManager.GetObject("UprightOverElbowFlexDrop", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UprightOverUpFlexDrop {
            get {
                object obj = ResourceManager.GetObject("UprightOverUpFlexDrop", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UprightPlainBarrel {
            get {
                object obj = ResourceManager.GetObject("UprightPlainBarrel", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UprightSprigFlexDrop {
            get {
                object obj = ResourceManager.GetObject("UprightSprigFlexDrop", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UprightUpOverElbowFlexDrop {
            get {
                object obj = ResourceManager.GetObject("UprightUpOverElbowFlexDrop", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] UprightUpOverUpFlexDrop {
            get {
                object obj = ResourceManager.GetObject("UprightUpOverUpFlexDrop", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Upstream {
            get {
                return ResourceManager.GetString("Upstream", resourceCulture);
            }
        }
        
        internal static string UseCanadiantanknumbers {
            get {
                return ResourceManager.GetString("UseCanadiantanknumbers", resourceCulture);
            }
        }
        
        internal static string UseFixedArmoverElevation {
            get {
                return ResourceManager.GetString("UseFixedArmoverElevation", resourceCulture);
            }
        }
        
        internal static string UseFixedLengthNipple {
            get {
                return ResourceManager.GetString("UseFixedLengthNipple", resourceCulture);
            }
        }
        
        internal static string User {
            get {
                return ResourceManager.GetString("User", resourceCulture);
            }
        }
        
        internal static string UseRefillAdapter {
            get {
                return ResourceManager.GetString("UseRefillAdapter", resourceCulture);
            }
        }
        
        internal static string UserPipeTypes {
            get {
                return ResourceManager.GetString("UserPipeTypes", resourceCulture);
            }
        }
        
        internal static string UseTaps {
            get {
                return ResourceManager.GetString("UseTaps", resourceCulture);
            }
        }
        
        internal static string UsetheproductlibrarytoinsertthisvalveintoRevit_ {
            get {
                return ResourceManager.GetString("UsetheproductlibrarytoinsertthisvalveintoRevit.", resourceCulture);
            }
        }
        
        internal static string UsetheSprinklerSelectortolocateasprinker_thenpresstheLoadFamilybutton_ {
            get {
                return ResourceManager.GetString("UsetheSprinklerSelectortolocateasprinker,thenpresstheLoadFamilybutton.", resourceCulture);
            }
        }
        
        internal static string UsetheValveConfiguratortoconfigureyourvalve_ {
            get {
                return ResourceManager.GetString("UsetheValveConfiguratortoconfigureyourvalve.", resourceCulture);
            }
        }
        
        internal static string UsingDCM360sprayangle {
            get {
                return ResourceManager.GetString("UsingDCM360sprayangle", resourceCulture);
            }
        }
        
        internal static string UsingVN180sprayangle {
            get {
                return ResourceManager.GetString("UsingVN180sprayangle", resourceCulture);
            }
        }
        
        internal static string UsingVN360sprayangle {
            get {
                return ResourceManager.GetString("UsingVN360sprayangle", resourceCulture);
            }
        }
        
        internal static string Utilities {
            get {
                return ResourceManager.GetString("Utilities", resourceCulture);
            }
        }
        
        internal static byte[] utSprinkler {
            get {
                object obj = ResourceManager.GetObject("utSprinkler", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V02_Project {
            get {
                object obj = ResourceManager.GetObject("V02_Project", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V03_Source {
            get {
                object obj = ResourceManager.GetObject("V03_Source", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V03_ViewSource {
            get {
                object obj = ResourceManager.GetObject("V03_ViewSource", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V04_Trace {
            get {
                object obj = ResourceManager.GetObject("V04_Trace", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V05_Area {
            get {
                object obj = ResourceManager.GetObject("V05_Area", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V05_AreaView {
            get {
                object obj = ResourceManager.GetObject("V05_AreaView", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V06_Calc1 {
            get {
                object obj = ResourceManager.GetObject("V06_Calc1", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V06_Calc1DT_H {
            get {
                object obj = ResourceManager.GetObject("V06_Calc1DT_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V06_CalcDT {
            get {
                object obj = ResourceManager.GetObject("V06_CalcDT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V06_CalcDT_H {
            get {
                object obj = ResourceManager.GetObject("V06_CalcDT_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V06_CalcDT1 {
            get {
                object obj = ResourceManager.GetObject("V06_CalcDT1", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V07_Map {
            get {
                object obj = ResourceManager.GetObject("V07_Map", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V10_Results {
            get {
                object obj = ResourceManager.GetObject("V10_Results", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V120_ExtractGeometry {
            get {
                object obj = ResourceManager.GetObject("V120_ExtractGeometry", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V50_ComMgr {
            get {
                object obj = ResourceManager.GetObject("V50_ComMgr", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V50_ComMgrDT {
            get {
                object obj = ResourceManager.GetObject("V50_ComMgrDT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V50_ComMgrDT_H {
            get {
                object obj = ResourceManager.GetObject("V50_ComMgrDT_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V65_SizesMgr {
            get {
                object obj = ResourceManager.GetObject("V65_SizesMgr", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V65_SizesMgrDT {
            get {
                object obj = ResourceManager.GetObject("V65_SizesMgrDT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V65_SizesMgrDT_H {
            get {
                object obj = ResourceManager.GetObject("V65_SizesMgrDT_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V90_OpenUI {
            get {
                object obj = ResourceManager.GetObject("V90_OpenUI", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] v92_Tag {
            get {
                object obj = ResourceManager.GetObject("v92_Tag", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V95_Print {
            get {
                object obj = ResourceManager.GetObject("V95_Print", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V95_PrintDT {
            get {
                object obj = ResourceManager.GetObject("V95_PrintDT", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V95_PrintDT_H {
            get {
                object obj = ResourceManager.GetObject("V95_PrintDT_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] v95Print_Icon {
            get {
                object obj = ResourceManager.GetObject("v95Print_Icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] V96_Schedule {
            get {
                object obj = ResourceManager.GetObject("V96_Schedule", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string validateNozzlesToZonesunexpectederror {
            get {
                return ResourceManager.GetString("validateNozzlesToZonesunexpectederror", resourceCulture);
            }
        }
        
        internal static string Valuemaynotbenegative {
            get {
                return ResourceManager.GetString("Valuemaynotbenegative", resourceCulture);
            }
        }
        
        internal static string Valuemustbebetween_95and1 {
            get {
                return ResourceManager.GetString("Valuemustbebetween.95and1", resourceCulture);
            }
        }
        
        internal static string Valve {
            get {
                return ResourceManager.GetString("Valve", resourceCulture);
            }
        }
        
        internal static byte[] ValveConfigurator {
            get {
                object obj = ResourceManager.GetObject("ValveConfigurator", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string valvedesignation {
            get {
                return ResourceManager.GetString("valvedesignation", resourceCulture);
            }
        }
        
        internal static byte[] ValveRibbon {
            get {
                object obj = ResourceManager.GetObject("ValveRibbon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Valves {
            get {
                return ResourceManager.GetString("Valves", resourceCulture);
            }
        }
        
        internal static string ValveType {
            get {
                return ResourceManager.GetString("ValveType", resourceCulture);
            }
        }
        
        internal static string VaporizationLength {
            get {
                return ResourceManager.GetString("VaporizationLength", resourceCulture);
            }
        }
        
        internal static byte[] vCalc_icon {
            get {
                object obj = ResourceManager.GetObject("vCalc_icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] vCalcCalc {
            get {
                object obj = ResourceManager.GetObject("vCalcCalc", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] vCalcCalc_H {
            get {
                object obj = ResourceManager.GetObject("vCalcCalc_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string vCalcMarket {
            get {
                return ResourceManager.GetString("vCalcMarket", resourceCulture);
            }
        }
        
        internal static byte[] VDCRibbon {
            get {
                object obj = ResourceManager.GetObject("VDCRibbon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] vDesign_Banner {
            get {
                object obj = ResourceManager.GetObject("vDesign_Banner", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string vDesign_c_Copyright20192024byTheZenvizoCorporation_Inc_Allrightsreserved_ {
            get {
                return ResourceManager.GetString("vDesign(c)Copyright20192024byTheZenvizoCorporation,Inc.Allrightsreserved.", resourceCulture);
            }
        }
        
        internal static string vDesignconfigurationoptions {
            get {
                return ResourceManager.GetString("vDesignconfigurationoptions", resourceCulture);
            }
        }
        
        internal static string vDesignMarket {
            get {
                return ResourceManager.GetString("vDesignMarket", resourceCulture);
            }
        }
        
        internal static string vDesignoptions {
            get {
                return ResourceManager.GetString("vDesignoptions", resourceCulture);
            }
        }
        
        internal static string VDesignTextArmover {
            get {
                return ResourceManager.GetString("VDesignTextArmover", resourceCulture);
            }
        }
        
        internal static string VDesignTextContactus {
            get {
                return ResourceManager.GetString("VDesignTextContactus", resourceCulture);
            }
        }
        
        internal static string VDesignTextDuplicate {
            get {
                return ResourceManager.GetString("VDesignTextDuplicate", resourceCulture);
            }
        }
        
        internal static string VDesignTextExtendedCoverage {
            get {
                return ResourceManager.GetString("VDesignTextExtendedCoverage", resourceCulture);
            }
        }
        
        internal static string VDesignTextForsystemswithmanualonlyactuationforordinarysolidcombustiblessuchaspaperwoodclothandsomeplastics {
            get {
                return ResourceManager.GetString("VDesignTextForsystemswithmanualonlyactuationforordinarysolidcombustiblessuchaspaperwoodclothand" +
                        "someplastics", resourceCulture);
            }
        }
        
        internal static string VDesignTextHorizontalSidewallAdjustableEscutcheon {
            get {
                return ResourceManager.GetString("VDesignTextHorizontalSidewallAdjustableEscutcheon", resourceCulture);
            }
        }
        
        internal static string VDesignTextHorizontalSidewallPlainBarrel {
            get {
                return ResourceManager.GetString("VDesignTextHorizontalSidewallPlainBarrel", resourceCulture);
            }
        }
        
        internal static string VDesignTextHorizontalSidewallRecessedEscutcheon {
            get {
                return ResourceManager.GetString("VDesignTextHorizontalSidewallRecessedEscutcheon", resourceCulture);
            }
        }
        
        internal static string VDesignTextInformation {
            get {
                return ResourceManager.GetString("VDesignTextInformation", resourceCulture);
            }
        }
        
        internal static string VDesignTextPendentAdjustableEscutcheon {
            get {
                return ResourceManager.GetString("VDesignTextPendentAdjustableEscutcheon", resourceCulture);
            }
        }
        
        internal static string VDesignTextPendentESFR {
            get {
                return ResourceManager.GetString("VDesignTextPendentESFR", resourceCulture);
            }
        }
        
        internal static string VDesignTextPendentFlush {
            get {
                return ResourceManager.GetString("VDesignTextPendentFlush", resourceCulture);
            }
        }
        
        internal static string VDesignTextPendentRecessedEscutcheon {
            get {
                return ResourceManager.GetString("VDesignTextPendentRecessedEscutcheon", resourceCulture);
            }
        }
        
        internal static string VDesignTextQuickResponse {
            get {
                return ResourceManager.GetString("VDesignTextQuickResponse", resourceCulture);
            }
        }
        
        internal static string VDesignTextRefresh {
            get {
                return ResourceManager.GetString("VDesignTextRefresh", resourceCulture);
            }
        }
        
        internal static string VDesignTextResidential {
            get {
                return ResourceManager.GetString("VDesignTextResidential", resourceCulture);
            }
        }
        
        internal static string VDesignTextSpecial {
            get {
                return ResourceManager.GetString("VDesignTextSpecial", resourceCulture);
            }
        }
        
        internal static string VDesignTextStandardResponse {
            get {
                return ResourceManager.GetString("VDesignTextStandardResponse", resourceCulture);
            }
        }
        
        internal static string VDesignTextStorage {
            get {
                return ResourceManager.GetString("VDesignTextStorage", resourceCulture);
            }
        }
        
        internal static string VDesignTextTee {
            get {
                return ResourceManager.GetString("VDesignTextTee", resourceCulture);
            }
        }
        
        internal static string VDesignTextUprightPlainBarrel {
            get {
                return ResourceManager.GetString("VDesignTextUprightPlainBarrel", resourceCulture);
            }
        }
        
        internal static string VDesignTextVerticalSidewallPlainBarrel {
            get {
                return ResourceManager.GetString("VDesignTextVerticalSidewallPlainBarrel", resourceCulture);
            }
        }
        
        internal static string VDesignTextVFILBPProportioner {
            get {
                return ResourceManager.GetString("VDesignTextVFILBPProportioner", resourceCulture);
            }
        }
        
        internal static string VDesignTextVFVNRWideRangeProportioner {
            get {
                return ResourceManager.GetString("VDesignTextVFVNRWideRangeProportioner", resourceCulture);
            }
        }
        
        internal static string VentEfficiency {
            get {
                return ResourceManager.GetString("VentEfficiency", resourceCulture);
            }
        }
        
        internal static string Venting {
            get {
                return ResourceManager.GetString("Venting", resourceCulture);
            }
        }
        
        internal static string version {
            get {
                return ResourceManager.GetString("version", resourceCulture);
            }
        }
        
        internal static string Version__0_ {
            get {
                return ResourceManager.GetString("Version:{0}", resourceCulture);
            }
        }
        
        internal static string Vertical {
            get {
                return ResourceManager.GetString("Vertical", resourceCulture);
            }
        }
        
        internal static byte[] VerticalSidewallPlainBarrel {
            get {
                object obj = ResourceManager.GetObject("VerticalSidewallPlainBarrel", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFBladderTankorizontal {
            get {
                object obj = ResourceManager.GetObject("VFBladderTankorizontal", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFBladderTankVertical {
            get {
                object obj = ResourceManager.GetObject("VFBladderTankVertical", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFCRatioController {
            get {
                object obj = ResourceManager.GetObject("VFCRatioController", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFFoamChamber {
            get {
                object obj = ResourceManager.GetObject("VFFoamChamber", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFFoamMaker {
            get {
                object obj = ResourceManager.GetObject("VFFoamMaker", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFFoamPourer {
            get {
                object obj = ResourceManager.GetObject("VFFoamPourer", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string VFFomTecBetweenFlangeBFZInductor {
            get {
                return ResourceManager.GetString("VFFomTecBetweenFlangeBFZInductor", resourceCulture);
            }
        }
        
        internal static byte[] VFFomTecBFZInductor {
            get {
                object obj = ResourceManager.GetObject("VFFomTecBFZInductor", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFGrateNozzleAsmb {
            get {
                object obj = ResourceManager.GetObject("VFGrateNozzleAsmb", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFGratePipeHanger {
            get {
                object obj = ResourceManager.GetObject("VFGratePipeHanger", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFGratePipeHanger1 {
            get {
                object obj = ResourceManager.GetObject("VFGratePipeHanger1", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFHelideckGrate {
            get {
                object obj = ResourceManager.GetObject("VFHelideckGrate", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFHelideckNozzle {
            get {
                object obj = ResourceManager.GetObject("VFHelideckNozzle", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFILBPProportioner {
            get {
                object obj = ResourceManager.GetObject("VFILBPProportioner", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFRibbon {
            get {
                object obj = ResourceManager.GetObject("VFRibbon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFSafeTank {
            get {
                object obj = ResourceManager.GetObject("VFSafeTank", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VFVNRWideRangeProportioner {
            get {
                object obj = ResourceManager.GetObject("VFVNRWideRangeProportioner", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string VideoTutorials {
            get {
                return ResourceManager.GetString("VideoTutorials", resourceCulture);
            }
        }
        
        internal static string View {
            get {
                return ResourceManager.GetString("View", resourceCulture);
            }
        }
        
        internal static byte[] zenvizo {
            get {
                object obj = ResourceManager.GetObject("zenvizo", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] zenvizo1 {
            get {
                object obj = ResourceManager.GetObject("zenvizo1", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string ZenvizoASCRelatedProducts {
            get {
                return ResourceManager.GetString("ZenvizoASCRelatedProducts", resourceCulture);
            }
        }
        
        internal static byte[] ZenvizoBlue_V24X24 {
            get {
                object obj = ResourceManager.GetObject("ZenvizoBlue_V24X24", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] ZenvizoBlue_V32X32 {
            get {
                object obj = ResourceManager.GetObject("ZenvizoBlue_V32X32", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Vikingfittingshaveathreadtakeout_andprovideamoreaccuratelength_ {
            get {
                return ResourceManager.GetString("Vikingfittingshaveathreadtakeout,andprovideamoreaccuratelength.", resourceCulture);
            }
        }
        
        internal static string ZenvizoGroovedfittingsandpipe {
            get {
                return ResourceManager.GetString("ZenvizoGroovedfittingsandpipe", resourceCulture);
            }
        }
        
        internal static string ZenvizoInformationandhelp {
            get {
                return ResourceManager.GetString("ZenvizoInformationandhelp", resourceCulture);
            }
        }
        
        internal static string ZenvizoOxeoReport {
            get {
                return ResourceManager.GetString("ZenvizoOxeoReport", resourceCulture);
            }
        }
        
        internal static string ZenvizoPipeManager {
            get {
                return ResourceManager.GetString("ZenvizoPipeManager", resourceCulture);
            }
        }
        
        internal static string ZenvizoPipeTypes {
            get {
                return ResourceManager.GetString("ZenvizoPipeTypes", resourceCulture);
            }
        }
        
        internal static string ZenvizoProductFamily {
            get {
                return ResourceManager.GetString("ZenvizoProductFamily", resourceCulture);
            }
        }
        
        internal static byte[] zenmenix {
            get {
                object obj = ResourceManager.GetObject("zenmenix", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string ZenmenixforRevitandDesktop {
            get {
                return ResourceManager.GetString("ZenmenixforRevitandDesktop", resourceCulture);
            }
        }
        
        internal static byte[] zenvizoSplash {
            get {
                object obj = ResourceManager.GetObject("zenvizoSplash", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string selneRixreCalcunexpectederror {
            get {
                return ResourceManager.GetString("selneRixreCalcunexpectederror", resourceCulture);
            }
        }
        
        internal static string selnerixupdateunexpectederror {
            get {
                return ResourceManager.GetString("selnerixupdateunexpectederror", resourceCulture);
            }
        }
        
        internal static byte[] vInert_icon {
            get {
                object obj = ResourceManager.GetObject("vInert_icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string vInertVersion_ {
            get {
                return ResourceManager.GetString("vInertVersion:", resourceCulture);
            }
        }
        
        internal static byte[] VKVDelugeModelE {
            get {
                object obj = ResourceManager.GetObject("VKVDelugeModelE", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVDelugeModelF {
            get {
                object obj = ResourceManager.GetObject("VKVDelugeModelF", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVDelugeValveModelVXD {
            get {
                object obj = ResourceManager.GetObject("VKVDelugeValveModelVXD", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVDryValveModelF {
            get {
                object obj = ResourceManager.GetObject("VKVDryValveModelF", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVDryValveModelG {
            get {
                object obj = ResourceManager.GetObject("VKVDryValveModelG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVPreActionModelE {
            get {
                object obj = ResourceManager.GetObject("VKVPreActionModelE", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVPreActionModelF {
            get {
                object obj = ResourceManager.GetObject("VKVPreActionModelF", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVPreActionModelG {
            get {
                object obj = ResourceManager.GetObject("VKVPreActionModelG", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVWetValveModelF {
            get {
                object obj = ResourceManager.GetObject("VKVWetValveModelF", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] VKVWetValveModelJ {
            get {
                object obj = ResourceManager.GetObject("VKVWetValveModelJ", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] vList_icon {
            get {
                object obj = ResourceManager.GetObject("vList_icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Volume {
            get {
                return ResourceManager.GetString("Volume", resourceCulture);
            }
        }
        
        internal static string Volume_0___1__ {
            get {
                return ResourceManager.GetString("Volume{0}[{1}]", resourceCulture);
            }
        }
        
        internal static System.Drawing.Bitmap Volume_32 {
            get {
                object obj = ResourceManager.GetObject("Volume_32", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
        
        internal static byte[] Volume_Icon {
            get {
                object obj = ResourceManager.GetObject("Volume_Icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Volume_Icon_H {
            get {
                object obj = ResourceManager.GetObject("Volume_Icon_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string VolumeUS {
            get {
                return ResourceManager.GetString("VolumeUS", resourceCulture);
            }
        }
        
        internal static byte[] OBNENIA1230NozzleLayout {
            get {
                object obj = ResourceManager.GetObject("OBNENIA1230NozzleLayout", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] OBNENIA200NozzleLayout {
            get {
                object obj = ResourceManager.GetObject("OBNENIA200NozzleLayout", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Wallmount {
            get {
                return ResourceManager.GetString("Wallmount", resourceCulture);
            }
        }
        
        internal static string Wallmounted1Row12Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted1Row12Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted1Row15Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted1Row15Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted1Row18Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted1Row18Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted1Row3Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted1Row3Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted1Row6Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted1Row6Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted1Row9Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted1Row9Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted2Rows12Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted2Rows12Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted2Rows15Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted2Rows15Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted2Rows18Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted2Rows18Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted2Rows3Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted2Rows3Cylinders", resourceCulture);
            }
        }
        
        internal static string Wallmounted2Rows6Cylinders {
            get {
                return ResourceManager.GetString("Wallmounted2Rows6Cylinders", resourceCulture);
            }
        }
    }
}
