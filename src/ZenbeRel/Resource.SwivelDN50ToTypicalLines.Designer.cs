namespace ZenbeRel {

    using System;

    internal partial class Resource {
        
        internal static string SwivelTanktoPipe_DN50to2_NPTfor220_280_390_500lbcylinders {
            get {
                return ResourceManager.GetString("SwivelTanktoPipe,DN50to2\"NPTfor220,280,390,500lbcylinders", resourceCulture);
            }
        }
        
        internal static string SymbolLegend {
            get {
                return ResourceManager.GetString("SymbolLegend", resourceCulture);
            }
        }
        
        internal static byte[] SymbolManager {
            get {
                object obj = ResourceManager.GetObject("SymbolManager", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string SymbolManagerApplyToRevitcanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("SymbolManagerApplyToRevitcanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string SymbolManagerCreatePngcanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("SymbolManagerCreatePngcanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string Symbolmapfilenotfound_SymbolManagermaynotfunctioncorrectly_ {
            get {
                return ResourceManager.GetString("Symbolmapfilenotfound.SymbolManagermaynotfunctioncorrectly.", resourceCulture);
            }
        }
        
        internal static string Symbolselection {
            get {
                return ResourceManager.GetString("Symbolselection", resourceCulture);
            }
        }
        
        internal static string SymbolsonAngledSprinklers {
            get {
                return ResourceManager.GetString("SymbolsonAngledSprinklers", resourceCulture);
            }
        }
        
        internal static string SymbolType {
            get {
                return ResourceManager.GetString("SymbolType", resourceCulture);
            }
        }
        
        internal static string SystemDetails {
            get {
                return ResourceManager.GetString("SystemDetails", resourceCulture);
            }
        }
        
        internal static string SystemFittings {
            get {
                return ResourceManager.GetString("SystemFittings", resourceCulture);
            }
        }
        
        internal static string SystemMaterials {
            get {
                return ResourceManager.GetString("SystemMaterials", resourceCulture);
            }
        }
        
        internal static string Systemofunits {
            get {
                return ResourceManager.GetString("Systemofunits", resourceCulture);
            }
        }
        
        internal static string SystemPart {
            get {
                return ResourceManager.GetString("SystemPart", resourceCulture);
            }
        }
        
        internal static string SystemPipe {
            get {
                return ResourceManager.GetString("SystemPipe", resourceCulture);
            }
        }
        
        internal static string SystemPipeandFittings {
            get {
                return ResourceManager.GetString("SystemPipeandFittings", resourceCulture);
            }
        }
        
        internal static string SystemType {
            get {
                return ResourceManager.GetString("SystemType", resourceCulture);
            }
        }
        
        internal static string Tab {
            get {
                return ResourceManager.GetString("Tab", resourceCulture);
            }
        }
        
        internal static string tabName {
            get {
                return ResourceManager.GetString("tabName", resourceCulture);
            }
        }
        
        internal static byte[] Tag_Icon {
            get {
                object obj = ResourceManager.GetObject("Tag_Icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Tag_Icon_H {
            get {
                object obj = ResourceManager.GetObject("Tag_Icon_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string TagBaseTextSize {
            get {
                return ResourceManager.GetString("TagBaseTextSize", resourceCulture);
            }
        }
        
        internal static string TagBaseTextSize_in_ {
            get {
                return ResourceManager.GetString("TagBaseTextSize(in)", resourceCulture);
            }
        }
        
        internal static string TagBaseTextSize_mm_ {
            get {
                return ResourceManager.GetString("TagBaseTextSize(mm)", resourceCulture);
            }
        }
        
        internal static byte[] TagFontSize {
            get {
                object obj = ResourceManager.GetObject("TagFontSize", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] TagOptions {
            get {
                object obj = ResourceManager.GetObject("TagOptions", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string TagPipeElevations {
            get {
                return ResourceManager.GetString("TagPipeElevations", resourceCulture);
            }
        }
        
        internal static string TagpipeelevationsrelativetoachosenLevel_ {
            get {
                return ResourceManager.GetString("TagpipeelevationsrelativetoachosenLevel.", resourceCulture);
            }
        }
        
        internal static byte[] TagPipeSlope {
            get {
                object obj = ResourceManager.GetObject("TagPipeSlope", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string TagPipeSlopes {
            get {
                return ResourceManager.GetString("TagPipeSlopes", resourceCulture);
            }
        }
        
        internal static string Tagpipeslopes_ {
            get {
                return ResourceManager.GetString("Tagpipeslopes.", resourceCulture);
            }
        }
        
        internal static string TagtoChange {
            get {
                return ResourceManager.GetString("TagtoChange", resourceCulture);
            }
        }
        
        internal static string TankBracket_Fits270_370_450lb_360psiandall725psi_ {
            get {
                return ResourceManager.GetString("TankBracket(Fits270,370&450lb.360psiandall725psi)", resourceCulture);
            }
        }
        
        internal static string TankBracket_Fits55_130lb_360psicylinder_ {
            get {
                return ResourceManager.GetString("TankBracket(Fits55,130lb.360psicylinder)", resourceCulture);
            }
        }
        
        internal static string Tap {
            get {
                return ResourceManager.GetString("Tap", resourceCulture);
            }
        }
        
        internal static string TapNextandselectoneormultiplerooms_ {
            get {
                return ResourceManager.GetString("TapNextandselectoneormultiplerooms.", resourceCulture);
            }
        }
        
        internal static byte[] tee {
            get {
                object obj = ResourceManager.GetObject("tee", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Tee_Tap {
            get {
                return ResourceManager.GetString("Tee/Tap", resourceCulture);
            }
        }
        
        internal static string TeeAdjustment {
            get {
                return ResourceManager.GetString("TeeAdjustment", resourceCulture);
            }
        }
        
        internal static string TeeMargin {
            get {
                return ResourceManager.GetString("TeeMargin", resourceCulture);
            }
        }
        
        internal static string Temp {
            get {
                return ResourceManager.GetString("Temp", resourceCulture);
            }
        }
        
        internal static string Temperature {
            get {
                return ResourceManager.GetString("Temperature", resourceCulture);
            }
        }
        
        internal static string Temperature_Rating__ {
            get {
                return ResourceManager.GetString("Temperature Rating##", resourceCulture);
            }
        }
        
        internal static string Temperaturesarestoredincelsius_sosometemperaturesareroundedtothenearestfahrenheittemperature_ {
            get {
                return ResourceManager.GetString("Temperaturesarestoredincelsius,sosometemperaturesareroundedtothenearestfahrenheittemperature.", resourceCulture);
            }
        }
        
        internal static string Thatsideofthefittingisalreadyconnected_ {
            get {
                return ResourceManager.GetString("Thatsideofthefittingisalreadyconnected.", resourceCulture);
            }
        }
        
        internal static string Thatsideofthepipeisalreadyconnected_ {
            get {
                return ResourceManager.GetString("Thatsideofthepipeisalreadyconnected.", resourceCulture);
            }
        }
        
        internal static string The_VikingSprinklerLegend_iscurrentlyopen_Pleasecloseit_runthecommandagain {
            get {
                return ResourceManager.GetString("The\"VikingSprinklerLegend\"iscurrentlyopen.Pleasecloseit,runthecommandagain", resourceCulture);
            }
        }
        
        internal static string Theamountofagentdischargedpernozzleisautomaticallycalculated_Thecalculatedamountmaybeadjustedinthenozzletab_ {
            get {
                return ResourceManager.GetString("Theamountofagentdischargedpernozzleisautomaticallycalculated.Thecalculatedamountmaybeadjustedinthenozzletab.", resourceCulture);
            }
        }
        
        internal static string Theamountofagentdischargedpernozzleisautomaticallycalculated_Thecalculatedamountmaybeadjustedinthetabulartabnozzletab_ {
            get {
                return ResourceManager.GetString("Theamountofagentdischargedpernozzleisautomaticallycalculated.Thecalculatedamountmaybeadjustedinthetabulartabnozzletab.", resourceCulture);
            }
        }
        
        internal static string ThearmoverutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThearmoverutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string Thecalculationallzonefilecouldnotbecreated_ {
            get {
                return ResourceManager.GetString("Thecalculationallzonefilecouldnotbecreated.", resourceCulture);
            }
        }
        
        internal static string Thecalculationworkfilecouldnotbecreated_ {
            get {
                return ResourceManager.GetString("Thecalculationworkfilecouldnotbecreated.", resourceCulture);
            }
        }
        
        internal static string Thecalculationzonefilecouldnotbecreated_ {
            get {
                return ResourceManager.GetString("Thecalculationzonefilecouldnotbecreated.", resourceCulture);
            }
        }
        
        internal static string ThecenterSprinklerutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThecenterSprinklerutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string ThechangetagsizeutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThechangetagsizeutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string TheclassBconcentrationcannotbedetermined {
            get {
                return ResourceManager.GetString("TheclassBconcentrationcannotbedetermined", resourceCulture);
            }
        }
        
        internal static string TheCleanupPipecommandwilldeleteallelementsintheselectionthatarenotsprinklers_ {
            get {
                return ResourceManager.GetString("TheCleanupPipecommandwilldeleteallelementsintheselectionthatarenotsprinklers.", resourceCulture);
            }
        }
        
        internal static string TheconnectpipesatpeakutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("TheconnectpipesatpeakutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string Thecurrentconfigurationrequirestoomanycontainers_ {
            get {
                return ResourceManager.GetString("Thecurrentconfigurationrequirestoomanycontainers.", resourceCulture);
            }
        }
        
        internal static string Thecurrentselectedviewis_0__ {
            get {
                return ResourceManager.GetString("Thecurrentselectedviewis{0}.", resourceCulture);
            }
        }
        
        internal static string ThedownstreampipeutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThedownstreampipeutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string Thefamilyfor_0_isunavailableornotyetavailable_ {
            get {
                return ResourceManager.GetString("Thefamilyfor{0}isunavailableornotyetavailable.", resourceCulture);
            }
        }
        
        internal static string ThefamilyURLwasnotdefined_ {
            get {
                return ResourceManager.GetString("ThefamilyURLwasnotdefined.", resourceCulture);
            }
        }
        
        internal static string Theflex2sprinklerutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("Theflex2sprinklerutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string ThehealpipesutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThehealpipesutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string Thejsonfileisinvalid {
            get {
                return ResourceManager.GetString("Thejsonfileisinvalid", resourceCulture);
            }
        }
        
        internal static string TheLength_Widthisanaccuraterepresentationofthevolume_sfloorarea_Intheeventofasloped {
            get {
                return ResourceManager.GetString("TheLength*Widthisanaccuraterepresentationofthevolume'sfloorarea.Intheeventofasloped", resourceCulture);
            }
        }
        
        internal static string TheLength_Widthisanaccuraterepresentationofthevolume_sfloorarea_Intheeventofaslopedceiling_theheightisarepresentativeheightandthetotalvolumeisaccurate_ {
            get {
                return ResourceManager.GetString("TheLength*Widthisanaccuraterepresentationofthevolume'sfloorarea.Intheeventofaslopedceiling,theheightisarepresentativeheightandthetotalvolumeisaccurate.", resourceCulture);
            }
        }
        
        internal static string ThelengthofthepipeisfromRevit_anddependingonthefittingsused_maynotbetheactualcutlength_ {
            get {
                return ResourceManager.GetString("ThelengthofthepipeisfromRevit,anddependingonthefittingsused,maynotbetheactualcutlength.", resourceCulture);
            }
        }
        
        internal static string Themanifoldmusthavealength {
            get {
                return ResourceManager.GetString("Themanifoldmusthavealength", resourceCulture);
            }
        }
        
        internal static string Theminimumvolumefor {
            get {
                return ResourceManager.GetString("Theminimumvolumefor", resourceCulture);
            }
        }
        
        internal static string Theminimumvolumefor_0_is500_1__ {
            get {
                return ResourceManager.GetString("Theminimumvolumefor{0}is500{1}.", resourceCulture);
            }
        }
        
        internal static string Theminimumvolumefor_0_is700_1__ {
            get {
                return ResourceManager.GetString("Theminimumvolumefor{0}is700{1}.", resourceCulture);
            }
        }
        
        internal static string Theonlysupportedpipesizesare_ {
            get {
                return ResourceManager.GetString("Theonlysupportedpipesizesare:", resourceCulture);
            }
        }
        
        internal static string Thepipeafterapressurereducermustbe2__2_5_or3_ {
            get {
                return ResourceManager.GetString("Thepipeafterapressurereducermustbe2\",2.5\"or3\"", resourceCulture);
            }
        }
        
        internal static string Thepipewascreated_ {
            get {
                return ResourceManager.GetString("Thepipewascreated!", resourceCulture);
            }
        }
        
        internal static string Thepipewasnotcreated_ {
            get {
                return ResourceManager.GetString("Thepipewasnotcreated!", resourceCulture);
            }
        }
        
        internal static string Thepressurereliefventshouldopen_0_safterthebeginningofdischarge__Basedon95_oftotaldischarge_ {
            get {
                return ResourceManager.GetString("Thepressurereliefventshouldopen{0}safterthebeginningofdischarge.(Basedon95%oftotaldischarge)", resourceCulture);
            }
        }
        
        internal static string Theprojectyouaretryingtoopenhasaguidelinevaluethatisnotsupported_Only_NFPA_issupported {
            get {
                return ResourceManager.GetString("Theprojectyouaretryingtoopenhasaguidelinevaluethatisnotsupported.Only\'NFPA\'issupported", resourceCulture);
            }
        }
        
        internal static string Theprojectyouaretryingtoopenhasanagentvaluethatisnotsupported_Only_MX1230_and_MX200_aresupported {
            get {
                return ResourceManager.GetString("Theprojectyouaretryingtoopenhasanagentvaluethatisnotsupported.Only\'MX1230\'and\'MX200\'aresupported", resourceCulture);
            }
        }
        
        internal static string Theprojectyouaretryingtoopenhasanapprovalvaluethatisnotsupported_Only_FM_and_UL_aresupported_ {
            get {
                return ResourceManager.GetString("Theprojectyouaretryingtoopenhasanapprovalvaluethatisnotsupported.Only\'FM\'and\'UL\'aresupported.", resourceCulture);
            }
        }
        
        internal static string Thereare_1_errors {
            get {
                return ResourceManager.GetString("Thereare{1}errors", resourceCulture);
            }
        }
        
        internal static string Therearenopipenodesavailabletoassigntoanozzle_ {
            get {
                return ResourceManager.GetString("Therearenopipenodesavailabletoassigntoanozzle.", resourceCulture);
            }
        }
        
        internal static string Therearenoroom_s_availabletoassignnozzlesto_Pleaseaddrooms_ {
            get {
                return ResourceManager.GetString("Therearenoroom(s)availabletoassignnozzlesto.Pleaseaddrooms!", resourceCulture);
            }
        }
        
        internal static string Therearenoroomsavailabletoassignnozzlesto_Pleaseaddrooms_ {
            get {
                return ResourceManager.GetString("Therearenoroomsavailabletoassignnozzlesto.Pleaseaddrooms!", resourceCulture);
            }
        }
        
        internal static string Theregistrationinformationismissing_PleasereinstallViking_msi_ {
            get {
                return ResourceManager.GetString("Theregistrationinformationismissing.PleasereinstallViking.msi.", resourceCulture);
            }
        }
        
        internal static string Thereisnotacontainerthatmeetsyourconfigurationandvolume_ {
            get {
                return ResourceManager.GetString("Thereisnotacontainerthatmeetsyourconfigurationandvolume.", resourceCulture);
            }
        }
        
        internal static string Thereporttemplatewasnotfound__0_ {
            get {
                return ResourceManager.GetString("Thereporttemplatewasnotfound:{0}", resourceCulture);
            }
        }
        
        internal static string Therewerenoerrorsinthecalculations_ {
            get {
                return ResourceManager.GetString("Therewerenoerrorsinthecalculations.", resourceCulture);
            }
        }
        
        internal static string Theroom_spaceforthisnozzleis_0_ {
            get {
                return ResourceManager.GetString("Theroom/spaceforthisnozzleis{0}", resourceCulture);
            }
        }
        
        internal static string Theschedule_VikingSprinklerLegend_wascreated_ {
            get {
                return ResourceManager.GetString("Theschedule\"VikingSprinklerLegend\"wascreated.", resourceCulture);
            }
        }
        
        internal static string Thesevalueshavebeenprovidedonlyforprelayoutofthepressurereliefchannel_Theyarenottechnicallymandatory {
            get {
                return ResourceManager.GetString("Thesevalueshavebeenprovidedonlyforprelayoutofthepressurereliefchannel.Theyarenottechnicallymandatory", resourceCulture);
            }
        }
        
        internal static string Thesevalueshavebeenprovidedonlyforprelayoutofthepressurereliefchannel_Theyarenottechnicallymandatory_ {
            get {
                return ResourceManager.GetString("Thesevalueshavebeenprovidedonlyforprelayoutofthepressurereliefchannel.Theyarenottechnicallymandatory.", resourceCulture);
            }
        }
        
        internal static string Thesystemmateriallistisonlyavailablewhenyouhaveperformedcalculations_ {
            get {
                return ResourceManager.GetString("Thesystemmateriallistisonlyavailablewhenyouhaveperformedcalculations.", resourceCulture);
            }
        }
        
        internal static string Thetablebelowshowtheerrorsandwarningsfoundduringcalculation_ {
            get {
                return ResourceManager.GetString("Thetablebelowshowtheerrorsandwarningsfoundduringcalculation.", resourceCulture);
            }
        }
        
        internal static string Thetablehasbeencopiedtotheclipboard_ {
            get {
                return ResourceManager.GetString("Thetablehasbeencopiedtotheclipboard.", resourceCulture);
            }
        }
        
        internal static string ThetagpipeelevationutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThetagpipeelevationutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string ThetagpipeslopeutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThetagpipeslopeutilitycanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string Thetotaldischargeamountmustequalthetotalagentquantity {
            get {
                return ResourceManager.GetString("Thetotaldischargeamountmustequalthetotalagentquantity", resourceCulture);
            }
        }
        
        internal static string Thetotaldischargepercentagemustequal100_ {
            get {
                return ResourceManager.GetString("Thetotaldischargepercentagemustequal100%", resourceCulture);
            }
        }
        
        internal static string Theutilityplacessymbolsonslopedsprinklersassociatedwiththesamelevelastheviewyouaretryingtoplacethemin_ {
            get {
                return ResourceManager.GetString("Theutilityplacessymbolsonslopedsprinklersassociatedwiththesamelevelastheviewyouaretryingtoplacethemin.", resourceCulture);
            }
        }
        
        internal static string Thevalveyouselctedisnotavailableusingthisinterface_ {
            get {
                return ResourceManager.GetString("Thevalveyouselctedisnotavailableusingthisinterface.", resourceCulture);
            }
        }
        
        internal static string TheVikingfamilysymbolwasnotfound_ {
            get {
                return ResourceManager.GetString("TheVikingfamilysymbolwasnotfound.", resourceCulture);
            }
        }
        
        internal static string TheVikingfamilywasnotloaded_ {
            get {
                return ResourceManager.GetString("TheVikingfamilywasnotloaded.", resourceCulture);
            }
        }
        
        internal static string TheVikingRevitFamilyfortheselectedsprinklerwillthenbeloadedintoRevit_ {
            get {
                return ResourceManager.GetString("TheVikingRevitFamilyfortheselectedsprinklerwillthenbeloadedintoRevit.", resourceCulture);
            }
        }
        
        internal static string This_labor_charge_already_exists_ {
            get {
                return ResourceManager.GetString("This labor charge already exists.", resourceCulture);
            }
        }
        
        internal static string ThiscanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("ThiscanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string ThisprocesswillregisterandinstalltheVikingRevitaddinsanddesktopapplicationsonyoursystem {
            get {
                return ResourceManager.GetString("ThisprocesswillregisterandinstalltheVikingRevitaddinsanddesktopapplicationsonyoursystem", resourceCulture);
            }
        }
        
        internal static string Thisutilitywillconnectbranchlinestomainswitharisernipple_Afteryoupress_Create_youwillselectthebranchlinesandthenthemainlinestoconnect_ {
            get {
                return ResourceManager.GetString("Thisutilitywillconnectbranchlinestomainswitharisernipple.Afteryoupress\'Create\'youwillselectthebranchlinesandthenthemainlinestoconnect.", resourceCulture);
            }
        }
        
        internal static string Thread {
            get {
                return ResourceManager.GetString("Thread", resourceCulture);
            }
        }
        
        internal static byte[] Thread_AddLine {
            get {
                object obj = ResourceManager.GetObject("Thread_AddLine", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Thread_AddLine_Hover {
            get {
                object obj = ResourceManager.GetObject("Thread_AddLine_Hover", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Thread_AddPiece {
            get {
                object obj = ResourceManager.GetObject("Thread_AddPiece", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Thread_AddPiece_Hover {
            get {
                object obj = ResourceManager.GetObject("Thread_AddPiece_Hover", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Threaded {
            get {
                return ResourceManager.GetString("Threaded", resourceCulture);
            }
        }
        
        internal static string ThreadedDIfittingsandpipe {
            get {
                return ResourceManager.GetString("ThreadedDIfittingsandpipe", resourceCulture);
            }
        }
        
        internal static string ThreadedfitttingsaredownloadedandaVikingThreadedPipeClass150pipetypeiscreated {
            get {
                return ResourceManager.GetString("ThreadedfitttingsaredownloadedandaVikingThreadedPipeClass150pipetypeiscreated", resourceCulture);
            }
        }
        
        internal static string ThreadedMIfittingsandpipe {
            get {
                return ResourceManager.GetString("ThreadedMIfittingsandpipe", resourceCulture);
            }
        }
        
        internal static string ThreadedPipeClass150 {
            get {
                return ResourceManager.GetString("ThreadedPipeClass150", resourceCulture);
            }
        }
        
        internal static string ThreadedPipeClass300 {
            get {
                return ResourceManager.GetString("ThreadedPipeClass300", resourceCulture);
            }
        }
        
        internal static string ThreadedTee {
            get {
                return ResourceManager.GetString("ThreadedTee", resourceCulture);
            }
        }
        
        internal static string ThreadSize {
            get {
                return ResourceManager.GetString("ThreadSize", resourceCulture);
            }
        }
        
        internal static string ThreeOutletManifold {
            get {
                return ResourceManager.GetString("ThreeOutletManifold", resourceCulture);
            }
        }
        
        internal static string ThreeOutletManifoldfor140Ltanks {
            get {
                return ResourceManager.GetString("ThreeOutletManifoldfor140Ltanks", resourceCulture);
            }
        }
        
        internal static string ThruBranch {
            get {
                return ResourceManager.GetString("ThruBranch", resourceCulture);
            }
        }
        
        internal static string Tip_Forsecuringcylinder_s_tostructure_useclampandstrutfamiliesintheaccessoriesmenuoftheCleanAgentFamilies {
            get {
                return ResourceManager.GetString("Tip:Forsecuringcylinder(s)tostructure,useclampandstrutfamiliesintheaccessoriesmenuoftheCleanAgentFamilies", resourceCulture);
            }
        }
        
        internal static string Tip_Ifdesired_youcanclosethewizardfeatureandenterdatamanuallythroughthetabularinputscreen_ {
            get {
                return ResourceManager.GetString("Tip:Ifdesired,youcanclosethewizardfeatureandenterdatamanuallythroughthetabularinputscreen.", resourceCulture);
            }
        }
        
        internal static string Tip_Youmaysubtractasareductionthevolumeoffixedstructuresimpervioustocleanagentvapor_ {
            get {
                return ResourceManager.GetString("Tip:Youmaysubtractasareductionthevolumeoffixedstructuresimpervioustocleanagentvapor.", resourceCulture);
            }
        }
        
        internal static string Toconvertaunionintoareducer_picktheunionastheelementtoconnectto_ {
            get {
                return ResourceManager.GetString("Toconvertaunionintoareducer,picktheunionastheelementtoconnectto.", resourceCulture);
            }
        }
        
        internal static string Toinsertangledsprinklersymbolschangeyouractiveviewtoafloorplanorceilingplanview_ {
            get {
                return ResourceManager.GetString("Toinsertangledsprinklersymbolschangeyouractiveviewtoafloorplanorceilingplanview.", resourceCulture);
            }
        }
        
        internal static string Toomanycontainersinbanktoprovidedefaultrackingconfiguration_Considermorebanks_morerows_orbacktobackfloorracking_ {
            get {
                return ResourceManager.GetString("Toomanycontainersinbanktoprovidedefaultrackingconfiguration.Considermorebanks,morerows,orbacktobackfloorracking.", resourceCulture);
            }
        }
        
        internal static string Toomanycontainersinbanktoprovidedefaultrackingconfiguration_Considermorebanksorrows_ {
            get {
                return ResourceManager.GetString("Toomanycontainersinbanktoprovidedefaultrackingconfiguration.Considermorebanksorrows.", resourceCulture);
            }
        }
        
        internal static string Toopenanexistingprojectclick {
            get {
                return ResourceManager.GetString("Toopenanexistingprojectclick", resourceCulture);
            }
        }
        
        internal static string Top {
            get {
                return ResourceManager.GetString("Top", resourceCulture);
            }
        }
        
        internal static string Topickaroomchangeyourviewtoaceilingorfloorview_ {
            get {
                return ResourceManager.GetString("Topickaroomchangeyourviewtoaceilingorfloorview.", resourceCulture);
            }
        }
        
        internal static string Tostartanewprojectclick {
            get {
                return ResourceManager.GetString("Tostartanewprojectclick", resourceCulture);
            }
        }
        
        internal static string TotalAgentQuantity {
            get {
                return ResourceManager.GetString("TotalAgentQuantity", resourceCulture);
            }
        }
        
        internal static string TotalDischarge {
            get {
                return ResourceManager.GetString("TotalDischarge", resourceCulture);
            }
        }
        
        internal static string TotalDischargedQuantity {
            get {
                return ResourceManager.GetString("TotalDischargedQuantity", resourceCulture);
            }
        }
        
        internal static string TotalDischargedQuantity_0__1_ {
            get {
                return ResourceManager.GetString("TotalDischargedQuantity{0}{1}", resourceCulture);
            }
        }
        
        internal static string TotalDischargeQuantity {
            get {
                return ResourceManager.GetString("TotalDischargeQuantity", resourceCulture);
            }
        }
        
        internal static string Totaldischargequantity_Safe_ {
            get {
                return ResourceManager.GetString("Totaldischargequantity(Safe)", resourceCulture);
            }
        }
        
        internal static string Totallength {
            get {
                return ResourceManager.GetString("Totallength", resourceCulture);
            }
        }
        
        internal static string TotalLengthinfeet {
            get {
                return ResourceManager.GetString("TotalLengthinfeet", resourceCulture);
            }
        }
        
        internal static string Totalpipe {
            get {
                return ResourceManager.GetString("Totalpipe", resourceCulture);
            }
        }
        
        internal static string Totalpipe_0_volume__1__ {
            get {
                return ResourceManager.GetString("Totalpipe{0}volume[{1}]", resourceCulture);
            }
        }
        
        internal static string Totalpipevolume {
            get {
                return ResourceManager.GetString("Totalpipevolume", resourceCulture);
            }
        }
        
        internal static string TotalVolume {
            get {
                return ResourceManager.GetString("TotalVolume", resourceCulture);
            }
        }
        
        internal static string TraceRevitpipingintoCleanAgenttables_ {
            get {
                return ResourceManager.GetString("TraceRevitpipingintoCleanAgenttables.", resourceCulture);
            }
        }
        
        internal static byte[] Trash_Icon {
            get {
                object obj = ResourceManager.GetObject("Trash_Icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Trash_Icon_H {
            get {
                object obj = ResourceManager.GetObject("Trash_Icon_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string trusted {
            get {
                return ResourceManager.GetString("trusted", resourceCulture);
            }
        }
        
        internal static string TrytoResizeFilledRegion {
            get {
                return ResourceManager.GetString("TrytoResizeFilledRegion", resourceCulture);
            }
        }
        
        internal static string TwoOutletManifold {
            get {
                return ResourceManager.GetString("TwoOutletManifold", resourceCulture);
            }
        }
        
        internal static string TwoOutletManifoldfor140Ltanks {
            get {
                return ResourceManager.GetString("TwoOutletManifoldfor140Ltanks", resourceCulture);
            }
        }
        
        internal static string Type {
            get {
                return ResourceManager.GetString("Type", resourceCulture);
            }
        }
        
        internal static string typeName {
            get {
                return ResourceManager.GetString("typeName", resourceCulture);
            }
        }
        
        internal static string Typeofairgrille {
            get {
                return ResourceManager.GetString("Typeofairgrille", resourceCulture);
            }
        }
        
        internal static string TypeofInstallation {
            get {
                return ResourceManager.GetString("TypeofInstallation", resourceCulture);
            }
        }
        
        internal static string Typeofvent {
            get {
                return ResourceManager.GetString("Typeofvent", resourceCulture);
            }
        }
        
        internal static byte[] TypicalLines {
            get {
                object obj = ResourceManager.GetObject("TypicalLines", resourceCulture);
                return ((byte[])(obj));
            }
        }
    }
}
