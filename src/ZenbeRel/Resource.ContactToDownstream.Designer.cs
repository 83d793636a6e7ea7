namespace ZenbeRel {
    internal partial class Resource {

        internal static byte[] contactTechService {
            get {
                object obj = ResourceManager.GetObject("contactTechService", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] contactus {
            get {
                object obj = ResourceManager.GetObject("contactus", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Container {
            get {
                return ResourceManager.GetString("Container", resourceCulture);
            }
        }
        
        internal static byte[] container_horizontal {
            get {
                object obj = ResourceManager.GetObject("container_horizontal", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Container_Icon {
            get {
                object obj = ResourceManager.GetObject("Container_Icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Container_Icon_H {
            get {
                object obj = ResourceManager.GetObject("Container_Icon_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] container_swivel {
            get {
                object obj = ResourceManager.GetObject("container_swivel", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] container_vertical {
            get {
                object obj = ResourceManager.GetObject("container_vertical", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] container_vertical_noCheck {
            get {
                object obj = ResourceManager.GetObject("container_vertical_noCheck", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string ContainerBalance__0__1_ {
            get {
                return ResourceManager.GetString("ContainerBalance:{0}{1}", resourceCulture);
            }
        }
        
        internal static string Containerlength {
            get {
                return ResourceManager.GetString("Containerlength", resourceCulture);
            }
        }
        
        internal static string ContainerQuantity {
            get {
                return ResourceManager.GetString("ContainerQuantity", resourceCulture);
            }
        }
        
        internal static string Containers {
            get {
                return ResourceManager.GetString("Containers", resourceCulture);
            }
        }
        
        internal static string ContainerSize {
            get {
                return ResourceManager.GetString("ContainerSize", resourceCulture);
            }
        }
        
        internal static string ContainerValve {
            get {
                return ResourceManager.GetString("ContainerValve", resourceCulture);
            }
        }
        
        internal static string Containspneumatictimedate_pneumatichorn_regulator_adapters_andfittingstoconnecttopilotcylinder_Addmonitoredblockingdeviceandpilotcylinder {
            get {
                return ResourceManager.GetString("Containspneumatictimedate,pneumatichorn,regulator,adapters,andfittingstoconnecttopilotcylinder.Addmo" +
                        "nitoredblockingdeviceandpilotcylinder", resourceCulture);
            }
        }
        
        internal static string Context {
            get {
                return ResourceManager.GetString("Context", resourceCulture);
            }
        }
        
        internal static string ControlPanel {
            get {
                return ResourceManager.GetString("ControlPanel", resourceCulture);
            }
        }
        
        internal static string Conventionalcontrolpanel {
            get {
                return ResourceManager.GetString("Conventionalcontrolpanel", resourceCulture);
            }
        }
        
        internal static string Copiesentiretabletotheclipboard_YoucanthenpasteintoExcelloryourdocument_ {
            get {
                return ResourceManager.GetString("Copiesentiretabletotheclipboard.YoucanthenpasteintoExcelloryourdocument.", resourceCulture);
            }
        }
        
        internal static string Copy_leaveinthisproject_ {
            get {
                return ResourceManager.GetString("Copy(leaveinthisproject)", resourceCulture);
            }
        }
        
        internal static string Copy_Utilities {
            get {
                return ResourceManager.GetString("Copy Utilities", resourceCulture);
            }
        }
        
        internal static string CopyAdvanced {
            get {
                return ResourceManager.GetString("CopyAdvanced", resourceCulture);
            }
        }
        
        internal static string Copycomplete {
            get {
                return ResourceManager.GetString("Copycomplete", resourceCulture);
            }
        }
        
        internal static string Copyinformationfromanotherprojectandcreateanewprojectwithjustthejobinformation {
            get {
                return ResourceManager.GetString("Copyinformationfromanotherprojectandcreateanewprojectwithjustthejobinformation", resourceCulture);
            }
        }
        
        internal static string Copyinformationtoanewproject {
            get {
                return ResourceManager.GetString("Copyinformationtoanewproject", resourceCulture);
            }
        }
        
        internal static string Copyjobbycolor {
            get {
                return ResourceManager.GetString("Copyjobbycolor", resourceCulture);
            }
        }
        
        internal static string Copyjobbytab {
            get {
                return ResourceManager.GetString("Copyjobbytab", resourceCulture);
            }
        }
        
        internal static string Copyjobheader {
            get {
                return ResourceManager.GetString("Copyjobheader", resourceCulture);
            }
        }
        
        internal static string Copynipples {
            get {
                return ResourceManager.GetString("Copynipples", resourceCulture);
            }
        }
        
        internal static byte[] CopyProjectHeader {
            get {
                object obj = ResourceManager.GetObject("CopyProjectHeader", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] CopyProjectHeader_Hover {
            get {
                object obj = ResourceManager.GetObject("CopyProjectHeader_Hover", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string CopyRow {
            get {
                return ResourceManager.GetString("CopyRow", resourceCulture);
            }
        }
        
        internal static string CopytoClipboard {
            get {
                return ResourceManager.GetString("CopytoClipboard", resourceCulture);
            }
        }
        
        internal static string Couldnotconverttheselectedunionintoareducer__0_ {
            get {
                return ResourceManager.GetString("Couldnotconverttheselectedunionintoareducer.{0}", resourceCulture);
            }
        }
        
        internal static string Couldnotdeterminealevelforthenewflexpipe_ {
            get {
                return ResourceManager.GetString("Couldnotdeterminealevelforthenewflexpipe.", resourceCulture);
            }
        }
        
        internal static string Couldnotdetermineavalidrotationaxisfortheselectedelement_ {
            get {
                return ResourceManager.GetString("Couldnotdetermineavalidrotationaxisfortheselectedelement.", resourceCulture);
            }
        }
        
        internal static string Couldnotdeterminetheoppositeendoftheselectedflexpipe_ {
            get {
                return ResourceManager.GetString("Couldnotdeterminetheoppositeendoftheselectedflexpipe.", resourceCulture);
            }
        }
        
        internal static string Couldnotdeterminetheoppositesideoftheselectedunion_ {
            get {
                return ResourceManager.GetString("Couldnotdeterminetheoppositesideoftheselectedunion.", resourceCulture);
            }
        }
        
        internal static string Couldnotdeterminethepipingsystemtypefortheflexpipe_ {
            get {
                return ResourceManager.GetString("Couldnotdeterminethepipingsystemtypefortheflexpipe.", resourceCulture);
            }
        }
        
        internal static string Couldnotdeterminetheselectedpipegeometry_ {
            get {
                return ResourceManager.GetString("Couldnotdeterminetheselectedpipegeometry.", resourceCulture);
            }
        }
        
        internal static string Couldnotdeterminethetargetpipegeometry_ {
            get {
                return ResourceManager.GetString("Couldnotdeterminethetargetpipegeometry.", resourceCulture);
            }
        }
        
        internal static string CouldnotfindaFloorPlanviewfamilytypeinthisdocument_ {
            get {
                return ResourceManager.GetString("CouldnotfindaFloorPlanviewfamilytypeinthisdocument.", resourceCulture);
            }
        }
        
        internal static string Couldnotfindapipesidebehindtheselectedcouplingtoconvertitintoareducer_ {
            get {
                return ResourceManager.GetString("Couldnotfindapipesidebehindtheselectedcouplingtoconvertitintoareducer.", resourceCulture);
            }
        }
        
        internal static string Couldnotfindavalidunconnectedpipeconnectoronthefirstchosenelement_ {
            get {
                return ResourceManager.GetString("Couldnotfindavalidunconnectedpipeconnectoronthefirstchosenelement.", resourceCulture);
            }
        }
        
        internal static string Couldnotfindavalidunconnectedpipeconnectoronthesecondchosenelement_ {
            get {
                return ResourceManager.GetString("Couldnotfindavalidunconnectedpipeconnectoronthesecondchosenelement.", resourceCulture);
            }
        }
        
        internal static string CouldnotfindrendaDex_exeat__0_ {
            get {
                return ResourceManager.GetString("CouldnotfindrendaDex.exeat:{0}", resourceCulture);
            }
        }
        
        internal static string Couldnotloadfamilysymbolfrom__0_ {
            get {
                return ResourceManager.GetString("Couldnotloadfamilysymbolfrom:{0}", resourceCulture);
            }
        }
        
        internal static string Couldnotloadsymbolmap_SymbolManagermaynotfunctioncorrectly_ {
            get {
                return ResourceManager.GetString("Couldnotloadsymbolmap.SymbolManagermaynotfunctioncorrectly.", resourceCulture);
            }
        }
        
        internal static string CouldnotoverwriteexistingPNG_thefilemaystillbeinuse_CloseandreopenSymbolManagerthentryagain_ {
            get {
                return ResourceManager.GetString("CouldnotoverwriteexistingPNG;thefilemaystillbeinuse.CloseandreopenSymbolManagerthentryagain.", resourceCulture);
            }
        }
        
        internal static string Couldnotpositionthechosenelementforreducercreation_ {
            get {
                return ResourceManager.GetString("Couldnotpositionthechosenelementforreducercreation.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolvebothpipeendsneededtomergetheselectedpipes_ {
            get {
                return ResourceManager.GetString("Couldnotresolvebothpipeendsneededtomergetheselectedpipes.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolveconnectorsonthereplacementflexpipe_ {
            get {
                return ResourceManager.GetString("Couldnotresolveconnectorsonthereplacementflexpipe.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolvethechosenconnectorsafterupdatingelementgeometry_ {
            get {
                return ResourceManager.GetString("Couldnotresolvethechosenconnectorsafterupdatingelementgeometry.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolvetheconnectorsneededtoreplacetheunionwithareducer_ {
            get {
                return ResourceManager.GetString("Couldnotresolvetheconnectorsneededtoreplacetheunionwithareducer.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolvetheselectedconnectoraftermovingtheconnectedgroup_ {
            get {
                return ResourceManager.GetString("Couldnotresolvetheselectedconnectoraftermovingtheconnectedgroup.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolvetheselectedconnectorafterrotatingtheconnectedgroup_ {
            get {
                return ResourceManager.GetString("Couldnotresolvetheselectedconnectorafterrotatingtheconnectedgroup.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolvetheselectedconnectorafterrotatingtheelement_ {
            get {
                return ResourceManager.GetString("Couldnotresolvetheselectedconnectorafterrotatingtheelement.", resourceCulture);
            }
        }
        
        internal static string Couldnotresolvetheselectedpipeconnectoraftermovingthepipe_ {
            get {
                return ResourceManager.GetString("Couldnotresolvetheselectedpipeconnectoraftermovingthepipe.", resourceCulture);
            }
        }
        
        internal static string Coupling {
            get {
                return ResourceManager.GetString("Coupling", resourceCulture);
            }
        }
        
        internal static string Coupling_Reducer {
            get {
                return ResourceManager.GetString("Coupling/Reducer", resourceCulture);
            }
        }
        
        internal static byte[] Coverage_1230 {
            get {
                object obj = ResourceManager.GetObject("Coverage_1230", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Coverage_DCM {
            get {
                object obj = ResourceManager.GetObject("Coverage_DCM", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Coverage_VN_IG01 {
            get {
                object obj = ResourceManager.GetObject("Coverage_VN_IG01", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Coverage_VN_IG01_Long {
            get {
                object obj = ResourceManager.GetObject("Coverage_VN_IG01_Long", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] Coverage_VN_IG100 {
            get {
                object obj = ResourceManager.GetObject("Coverage_VN_IG100", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string CoverageLength {
            get {
                return ResourceManager.GetString("CoverageLength", resourceCulture);
            }
        }
        
        internal static string CoverageWidth {
            get {
                return ResourceManager.GetString("CoverageWidth", resourceCulture);
            }
        }
        
        internal static string Create {
            get {
                return ResourceManager.GetString("Create", resourceCulture);
            }
        }
        
        internal static string Createanewpipetype {
            get {
                return ResourceManager.GetString("Createanewpipetype", resourceCulture);
            }
        }
        
        internal static string Createanewproject {
            get {
                return ResourceManager.GetString("Createanewproject", resourceCulture);
            }
        }
        
        internal static string Createanuprighthardpipesprig_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createanuprighthardpipesprig,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string Createapendentdroptothesprinkler {
            get {
                return ResourceManager.GetString("Createapendentdroptothesprinkler", resourceCulture);
            }
        }
        
        internal static string Createapendenthardpipedrop_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createapendenthardpipedrop,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string CreateArmovers {
            get {
                return ResourceManager.GetString("CreateArmovers", resourceCulture);
            }
        }
        
        internal static string Createashortpipedirectlytothehorizontalsidewallsprinkler {
            get {
                return ResourceManager.GetString("Createashortpipedirectlytothehorizontalsidewallsprinkler", resourceCulture);
            }
        }
        
        internal static string Createasprigtotheuprightsprinkler {
            get {
                return ResourceManager.GetString("Createasprigtotheuprightsprinkler", resourceCulture);
            }
        }
        
        internal static string CreateCIflangedPipeandFittings {
            get {
                return ResourceManager.GetString("CreateCIflangedPipeandFittings", resourceCulture);
            }
        }
        
        internal static string CreateDIthreadedPipeandFittings {
            get {
                return ResourceManager.GetString("CreateDIthreadedPipeandFittings", resourceCulture);
            }
        }
        
        internal static string Createfinalcoupling_reducer {
            get {
                return ResourceManager.GetString("Createfinalcoupling/reducer", resourceCulture);
            }
        }
        
        internal static string CreateFlexPipeconfigurations {
            get {
                return ResourceManager.GetString("CreateFlexPipeconfigurations", resourceCulture);
            }
        }
        
        internal static string CreateGroovedPipeandFittings {
            get {
                return ResourceManager.GetString("CreateGroovedPipeandFittings", resourceCulture);
            }
        }
        
        internal static string Createhardpipetowardthehorizontalsidewallsprinkler_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createhardpipetowardthehorizontalsidewallsprinkler,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string Createhorizontalsidewallhardpipedownandover_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createhorizontalsidewallhardpipedownandover,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string Createhorizontalsidewallhardpipeupandover_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createhorizontalsidewallhardpipeupandover,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string CreateLegend {
            get {
                return ResourceManager.GetString("CreateLegend", resourceCulture);
            }
        }
        
        internal static string CreateMIthreadedPipeandFittings {
            get {
                return ResourceManager.GetString("CreateMIthreadedPipeandFittings", resourceCulture);
            }
        }
        
        internal static string Creatependenthardpipeoveranddown_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Creatependenthardpipeoveranddown,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string Creatependenthardpipeup_over_anddown_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Creatependenthardpipeup,over,anddown,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string CreatePipe {
            get {
                return ResourceManager.GetString("CreatePipe", resourceCulture);
            }
        }
        
        internal static string CreatepipecanonlyrunintheRevitprojectthatwasactivewhenitwasstarted_ {
            get {
                return ResourceManager.GetString("CreatepipecanonlyrunintheRevitprojectthatwasactivewhenitwasstarted.", resourceCulture);
            }
        }
        
        internal static string Createpipedown_over_thenuptotheuprightsprinkler {
            get {
                return ResourceManager.GetString("Createpipedown,over,thenuptotheuprightsprinkler", resourceCulture);
            }
        }
        
        internal static string Createpipedown_thenovertothehorizontalsidewallsprinkler {
            get {
                return ResourceManager.GetString("Createpipedown,thenovertothehorizontalsidewallsprinkler", resourceCulture);
            }
        }
        
        internal static string Createpipeover_thendowntothependentsprinkler {
            get {
                return ResourceManager.GetString("Createpipeover,thendowntothependentsprinkler", resourceCulture);
            }
        }
        
        internal static string Createpipeover_thenuptotheuprightsprinkler {
            get {
                return ResourceManager.GetString("Createpipeover,thenuptotheuprightsprinkler", resourceCulture);
            }
        }
        
        internal static string CreatePipeRoutingTables {
            get {
                return ResourceManager.GetString("CreatePipeRoutingTables", resourceCulture);
            }
        }
        
        internal static string Createpipeup_over_thendowntothependentsprinkler {
            get {
                return ResourceManager.GetString("Createpipeup,over,thendowntothependentsprinkler", resourceCulture);
            }
        }
        
        internal static string Createpipeup_over_thenuptotheuprightsprinkler {
            get {
                return ResourceManager.GetString("Createpipeup,over,thenuptotheuprightsprinkler", resourceCulture);
            }
        }
        
        internal static string Createpipeup_thenovertothehorizontalsidewallsprinkler {
            get {
                return ResourceManager.GetString("Createpipeup,thenovertothehorizontalsidewallsprinkler", resourceCulture);
            }
        }
        
        internal static string CreateRise_Drop_Teeover_Armoversforoneormanyspriklers {
            get {
                return ResourceManager.GetString("CreateRise,Drop,Teeover,Armoversforoneormanyspriklers", resourceCulture);
            }
        }
        
        internal static string CreateRiserNipple {
            get {
                return ResourceManager.GetString("CreateRiserNipple", resourceCulture);
            }
        }
        
        internal static string Createschedules {
            get {
                return ResourceManager.GetString("Createschedules", resourceCulture);
            }
        }
        
        internal static string CreateschedulesinRevitproject_ {
            get {
                return ResourceManager.GetString("CreateschedulesinRevitproject.", resourceCulture);
            }
        }
        
        internal static string CreatetagsinthecurrentRevitview_ {
            get {
                return ResourceManager.GetString("CreatetagsinthecurrentRevitview.", resourceCulture);
            }
        }
        
        internal static string CreateThreadedPipeClass150 {
            get {
                return ResourceManager.GetString("CreateThreadedPipeClass150", resourceCulture);
            }
        }
        
        internal static string CreateThreadedPipeClass300 {
            get {
                return ResourceManager.GetString("CreateThreadedPipeClass300", resourceCulture);
            }
        }
        
        internal static string Createuprighthardpipedown_over_andup_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createuprighthardpipedown,over,andup,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string Createuprighthardpipeoverandup_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createuprighthardpipeoverandup,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string Createuprighthardpipeup_over_andup_thenflextothesprinkler {
            get {
                return ResourceManager.GetString("Createuprighthardpipeup,over,andup,thenflextothesprinkler", resourceCulture);
            }
        }
        
        internal static string CreatevCalcdesktopshortcut {
            get {
                return ResourceManager.GetString("CreatevCalcdesktopshortcut", resourceCulture);
            }
        }
        
        internal static string CreatevInertdesktopshortcut {
            get {
                return ResourceManager.GetString("CreatevInertdesktopshortcut", resourceCulture);
            }
        }
        
        internal static string CreatevListdesktopshortcut {
            get {
                return ResourceManager.GetString("CreatevListdesktopshortcut", resourceCulture);
            }
        }
        
        internal static string Cross {
            get {
                return ResourceManager.GetString("Cross", resourceCulture);
            }
        }
        
        internal static string CrossMargin {
            get {
                return ResourceManager.GetString("CrossMargin", resourceCulture);
            }
        }
        
        internal static string CrossOutletType {
            get {
                return ResourceManager.GetString("CrossOutletType", resourceCulture);
            }
        }
        
        internal static string Custom {
            get {
                return ResourceManager.GetString("Custom", resourceCulture);
            }
        }
        
        internal static string Customer {
            get {
                return ResourceManager.GetString("Customer", resourceCulture);
            }
        }
        
        internal static string Cut_removefromthisproject_ {
            get {
                return ResourceManager.GetString("Cut(removefromthisproject)", resourceCulture);
            }
        }
        
        internal static string CutAllConnectedPipes {
            get {
                return ResourceManager.GetString("CutAllConnectedPipes", resourceCulture);
            }
        }
        
        internal static string CutPipe {
            get {
                return ResourceManager.GetString("CutPipe", resourceCulture);
            }
        }
        
        internal static byte[] CutPipeAddCoupling_32 {
            get {
                object obj = ResourceManager.GetObject("CutPipeAddCoupling_32", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string CutsandCouplings {
            get {
                return ResourceManager.GetString("CutsandCouplings", resourceCulture);
            }
        }
        
        internal static string Cylinder_0_ {
            get {
                return ResourceManager.GetString("Cylinder{0}", resourceCulture);
            }
        }
        
        internal static string CylinderSwivel {
            get {
                return ResourceManager.GetString("CylinderSwivel", resourceCulture);
            }
        }
        
        internal static string CylinderVertical {
            get {
                return ResourceManager.GetString("CylinderVertical", resourceCulture);
            }
        }
        
        internal static string CylinderVerticalwithcheckvalve {
            get {
                return ResourceManager.GetString("CylinderVerticalwithcheckvalve", resourceCulture);
            }
        }
        
        internal static string CylinderWarningsignEnglish {
            get {
                return ResourceManager.GetString("CylinderWarningsignEnglish", resourceCulture);
            }
        }
        
        internal static string CylinderWarningsignFrench {
            get {
                return ResourceManager.GetString("CylinderWarningsignFrench", resourceCulture);
            }
        }
        
        internal static string CylinderWarningsignSpanish {
            get {
                return ResourceManager.GetString("CylinderWarningsignSpanish", resourceCulture);
            }
        }
        
        internal static string DatabaseNewerThanProgram {
            get {
                return ResourceManager.GetString("DatabaseNewerThanProgram", resourceCulture);
            }
        }
        
        internal static string DataSheet {
            get {
                return ResourceManager.GetString("DataSheet", resourceCulture);
            }
        }
        
        internal static string Date {
            get {
                return ResourceManager.GetString("Date", resourceCulture);
            }
        }
        
        internal static string DDimension {
            get {
                return ResourceManager.GetString("DDimension", resourceCulture);
            }
        }
        
        internal static string Decimalpointresoultion {
            get {
                return ResourceManager.GetString("Decimalpointresoultion", resourceCulture);
            }
        }
        
        internal static string DefaultConcentration {
            get {
                return ResourceManager.GetString("DefaultConcentration", resourceCulture);
            }
        }
        
        internal static string defaultisPilotLineLockout_withManualValveasasecond_SafetykitdefaultstoPilotLineLockout {
            get {
                return ResourceManager.GetString("defaultisPilotLineLockout,withManualValveasasecond.SafetykitdefaultstoPilotLineLockout", resourceCulture);
            }
        }
        
        internal static string DeflectorHeight {
            get {
                return ResourceManager.GetString("DeflectorHeight", resourceCulture);
            }
        }
        
        internal static string DEL {
            get {
                return ResourceManager.GetString("DEL", resourceCulture);
            }
        }
        
        internal static string Delete {
            get {
                return ResourceManager.GetString("Delete", resourceCulture);
            }
        }
        
        internal static string DeleteAll {
            get {
                return ResourceManager.GetString("DeleteAll", resourceCulture);
            }
        }
        
        internal static string DeleteAllNozzles {
            get {
                return ResourceManager.GetString("DeleteAllNozzles", resourceCulture);
            }
        }
        
        internal static string Deletedefinition {
            get {
                return ResourceManager.GetString("Deletedefinition", resourceCulture);
            }
        }
        
        internal static string DeleteinView {
            get {
                return ResourceManager.GetString("DeleteinView", resourceCulture);
            }
        }
        
        internal static string deleteNozzleunexpectederror {
            get {
                return ResourceManager.GetString("deleteNozzleunexpectederror", resourceCulture);
            }
        }
        
        internal static string DeletePipe {
            get {
                return ResourceManager.GetString("DeletePipe", resourceCulture);
            }
        }
        
        internal static string Deletepipetype {
            get {
                return ResourceManager.GetString("Deletepipetype", resourceCulture);
            }
        }
        
        internal static string DelugeValveModelE {
            get {
                return ResourceManager.GetString("DelugeValveModelE", resourceCulture);
            }
        }
        
        internal static string DelugeValveModelF {
            get {
                return ResourceManager.GetString("DelugeValveModelF", resourceCulture);
            }
        }
        
        internal static string Description {
            get {
                return ResourceManager.GetString("Description", resourceCulture);
            }
        }
        
        internal static string Description__ {
            get {
                return ResourceManager.GetString("Description##", resourceCulture);
            }
        }
        
        internal static string Design {
            get {
                return ResourceManager.GetString("Design", resourceCulture);
            }
        }
        
        internal static string Design3DisnotsupportedinRevit2026andlater_Pleaseusethedesktopversion_ {
            get {
                return ResourceManager.GetString("Design3DisnotsupportedinRevit2026andlater.Pleaseusethedesktopversion.", resourceCulture);
            }
        }
        
        internal static byte[] DesignCalc_Icon {
            get {
                object obj = ResourceManager.GetObject("DesignCalc_Icon", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static byte[] DesignCalc_Icon_H {
            get {
                object obj = ResourceManager.GetObject("DesignCalc_Icon_H", resourceCulture);
                return ((byte[])(obj));
            }
        }
        
        internal static string Designconcentration {
            get {
                return ResourceManager.GetString("Designconcentration", resourceCulture);
            }
        }
        
        internal static string DesignConcentrationfor {
            get {
                return ResourceManager.GetString("DesignConcentrationfor", resourceCulture);
            }
        }
        
        internal static string Designguidanceforareaswithuncloseableopeningswhenusingnitrogen {
            get {
                return ResourceManager.GetString("Designguidanceforareaswithuncloseableopeningswhenusingnitrogen", resourceCulture);
            }
        }
        
        internal static string DesignManagerManual {
            get {
                return ResourceManager.GetString("DesignManagerManual", resourceCulture);
            }
        }
        
        internal static string DesignManualPage {
            get {
                return ResourceManager.GetString("DesignManualPage", resourceCulture);
            }
        }
        
        internal static string Designquantityfactor {
            get {
                return ResourceManager.GetString("Designquantityfactor", resourceCulture);
            }
        }
        
        internal static string Desiredminimumoffsetexceedsspacingrequirements_werecommendplacinganintermediatehangerbetweenthelastoneandthecurrentposition_ {
            get {
                return ResourceManager.GetString("Desiredminimumoffsetexceedsspacingrequirements,werecommendplacinganintermediatehangerbetweenthelas" +
                        "toneandthecurrentposition.", resourceCulture);
            }
        }
        
        internal static string DetermineDesignConcentration {
            get {
                return ResourceManager.GetString("DetermineDesignConcentration", resourceCulture);
            }
        }
        
        internal static string Determinespressureguagetype_NormallyOpenforconventialcontrolpanels_Normallyclosedforaddressablecontrolpanels {
            get {
                return ResourceManager.GetString("Determinespressureguagetype.NormallyOpenforconventialcontrolpanels.Normallyclosedforaddressablecontro" +
                        "lpanels", resourceCulture);
            }
        }
        
        internal static string Diameter {
            get {
                return ResourceManager.GetString("Diameter", resourceCulture);
            }
        }
        
        internal static string DiameterUS {
            get {
                return ResourceManager.GetString("DiameterUS", resourceCulture);
            }
        }
        
        internal static string DigitalSolutionsWebPage {
            get {
                return ResourceManager.GetString("DigitalSolutionsWebPage", resourceCulture);
            }
        }
        
        internal static string Digitsafterdecimalpoint {
            get {
                return ResourceManager.GetString("Digitsafterdecimalpoint", resourceCulture);
            }
        }
        
        internal static string DimensionOffset {
            get {
                return ResourceManager.GetString("DimensionOffset", resourceCulture);
            }
        }
        
        internal static string Direct {
            get {
                return ResourceManager.GetString("Direct", resourceCulture);
            }
        }
        
        internal static string Direct_Flex {
            get {
                return ResourceManager.GetString("Direct+Flex", resourceCulture);
            }
        }
        
        internal static string Direction {
            get {
                return ResourceManager.GetString("Direction", resourceCulture);
            }
        }
        
        internal static string DirectPipe {
            get {
                return ResourceManager.GetString("DirectPipe", resourceCulture);
            }
        }
        
        internal static string DirtTrap {
            get {
                return ResourceManager.GetString("DirtTrap", resourceCulture);
            }
        }
        
        internal static string Discharge {
            get {
                return ResourceManager.GetString("Discharge", resourceCulture);
            }
        }
        
        internal static string DischargePressureSwitch {
            get {
                return ResourceManager.GetString("DischargePressureSwitch", resourceCulture);
            }
        }
        
        internal static string DischargeTime {
            get {
                return ResourceManager.GetString("DischargeTime", resourceCulture);
            }
        }
        
        internal static string Dischargetimeat95_ {
            get {
                return ResourceManager.GetString("Dischargetimeat95%", resourceCulture);
            }
        }
        
        internal static string Dischargetimeoutsideagentmin_maxrange_Dischargetimesettodefault {
            get {
                return ResourceManager.GetString("Dischargetimeoutsideagentmin/maxrange.Dischargetimesettodefault", resourceCulture);
            }
        }
        
        internal static string DischargetimeQspec {
            get {
                return ResourceManager.GetString("DischargetimeQspec", resourceCulture);
            }
        }
        
        internal static string Dischargetimesetto_0_seconds {
            get {
                return ResourceManager.GetString("Dischargetimesetto{0}seconds", resourceCulture);
            }
        }
        
        internal static string Displayunits {
            get {
                return ResourceManager.GetString("Displayunits", resourceCulture);
            }
        }
        
        internal static string Distance {
            get {
                return ResourceManager.GetString("Distance", resourceCulture);
            }
        }
        
        internal static string Doc_Create_NewFamilyInstanceerror__0_ {
            get {
                return ResourceManager.GetString("Doc.Create.NewFamilyInstanceerror:{0}", resourceCulture);
            }
        }
        
        internal static string Done {
            get {
                return ResourceManager.GetString("Done", resourceCulture);
            }
        }
        
        internal static string DoubleInterlock {
            get {
                return ResourceManager.GetString("DoubleInterlock", resourceCulture);
            }
        }
        
        internal static string Down_Over {
            get {
                return ResourceManager.GetString("Down+Over", resourceCulture);
            }
        }
        
        internal static string Down_Over_Flex {
            get {
                return ResourceManager.GetString("Down+Over+Flex", resourceCulture);
            }
        }
        
        internal static string Down_Over_Up {
            get {
                return ResourceManager.GetString("Down+Over+Up", resourceCulture);
            }
        }
        
        internal static string Down_Over_Up_Flex {
            get {
                return ResourceManager.GetString("Down+Over+Up+Flex", resourceCulture);
            }
        }
        
        internal static string Downloading__0_ {
            get {
                return ResourceManager.GetString("Downloading:{0}", resourceCulture);
            }
        }
        
        internal static string Downstream {
            get {
                return ResourceManager.GetString("Downstream", resourceCulture);
            }
        }
    }
}
