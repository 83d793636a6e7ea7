namespace ZenbeRel;

internal partial class Resource {
    
    /// <summary>
    ///   Looks up a localized string similar to Maximum temperature must be between {0} and {1}.
    /// </summary>
    internal static string Maximumtemperaturemustbebetween_0_and_1_ {
        get => ResourceManager.GetString("Maximumtemperaturemustbebetween{0}and{1}", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Max pressure.
    /// </summary>
    internal static string MaxPressure {
        get => ResourceManager.GetString("MaxPressure", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Max pressure with existing vent area.
    /// </summary>
    internal static string Maxpressurewithexistingventarea {
        get => ResourceManager.GetString("Maxpressurewithexistingventarea", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Max Size.
    /// </summary>
    internal static string MaxSize {
        get => ResourceManager.GetString("MaxSize", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Max Spacing.
    /// </summary>
    internal static string MaxSpacing {
        get => ResourceManager.GetString("MaxSpacing", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Mechanical release.
    /// </summary>
    internal static string MechanicalRelease {
        get => ResourceManager.GetString("MechanicalRelease", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MechTee (Coupling-Grooved).
    /// </summary>
    internal static string MechTee_CouplingGrooved_ {
        get => ResourceManager.GetString("MechTee(CouplingGrooved)", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MechTee (Coupling-Threaded).
    /// </summary>
    internal static string MechTee_CouplingThreaded_ {
        get => ResourceManager.GetString("MechTee(CouplingThreaded)", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized string similar to MechTee (Strap).
    /// </summary>
    internal static string MechTee_Strap_ {
        get => ResourceManager.GetString("MechTee(Strap)", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] MendPipe {
        get => ((byte[])(ResourceManager.GetObject("MendPipe", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Metric.
    /// </summary>
    internal static string Metric {
        get => ResourceManager.GetString("Metric", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min:.
    /// </summary>
    internal static string Min_ {
        get => ResourceManager.GetString("Min:", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min:{0} to Max:{1}.
    /// </summary>
    internal static string Min__0_toMax__1_ {
        get => ResourceManager.GetString("Min:{0}toMax:{1}", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min:{0} to Max:{1}.  This determines the quantity for selector valves, pressure reducers etc..
    /// </summary>
    internal static string Min__0_toMax__1__Thisdeterminesthequantityforselectorvalves_pressurereducersetc_ {
        get => ResourceManager.GetString("Min:{0}toMax:{1}.Thisdeterminesthequantityforselectorvalves,pressurereducersetc.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min Fill.
    /// </summary>
    internal static string MinFill {
        get => ResourceManager.GetString("MinFill", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min Fitting Distance.
    /// </summary>
    internal static string MinFittingDistance {
        get => ResourceManager.GetString("MinFittingDistance", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Minimize_16x16 {
        get => ((byte[])(ResourceManager.GetObject("Minimize_16x16", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Minimum.
    /// </summary>
    internal static string Minimum {
        get => ResourceManager.GetString("Minimum", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min Offset.
    /// </summary>
    internal static string MinOffset {
        get => ResourceManager.GetString("MinOffset", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min Pipe Length.
    /// </summary>
    internal static string MinPipeLength {
        get => ResourceManager.GetString("MinPipeLength", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min Size.
    /// </summary>
    internal static string MinSize {
        get => ResourceManager.GetString("MinSize", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Min Spacing.
    /// </summary>
    internal static string MinSpacing {
        get => ResourceManager.GetString("MinSpacing", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Minus_DarkBlue {
        get => ((byte[])(ResourceManager.GetObject("Minus_DarkBlue", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Minus_LightBlue {
        get => ((byte[])(ResourceManager.GetObject("Minus_LightBlue", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Minutes.
    /// </summary>
    internal static string Minutes {
        get => ResourceManager.GetString("Minutes", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to mm per 1000mm.
    /// </summary>
    internal static string mmper1000mm {
        get => ResourceManager.GetString("mmper1000mm", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Model.
    /// </summary>
    internal static string Model {
        get => ResourceManager.GetString("Model", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Model##.
    /// </summary>
    internal static string Model__ {
        get => ResourceManager.GetString("Model##", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to ModelVXD.
    /// </summary>
    internal static string ModelVXD {
        get => ResourceManager.GetString("ModelVXD", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to ModelVXR.
    /// </summary>
    internal static string ModelVXR {
        get => ResourceManager.GetString("ModelVXR", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Monitored Blocking Valve Assembly.
    /// </summary>
    internal static string MonitoredBlockingValveAssembly {
        get => ResourceManager.GetString("MonitoredBlockingValveAssembly", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] More {
        get => ((byte[])(ResourceManager.GetObject("More", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] MoreH {
        get => ((byte[])(ResourceManager.GetObject("MoreH", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to More then one manifold found?.
    /// </summary>
    internal static string Morethenonemanifoldfound_ {
        get => ResourceManager.GetString("Morethenonemanifoldfound?", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to More then one pressure reducer?.
    /// </summary>
    internal static string Morethenonepressurereducer_ {
        get => ResourceManager.GetString("Morethenonepressurereducer?", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to More then one pressure reducer endpoint?.
    /// </summary>
    internal static string Morethenonepressurereducerendpoint_ {
        get => ResourceManager.GetString("Morethenonepressurereducerendpoint?", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Move.
    /// </summary>
    internal static string Move {
        get => ResourceManager.GetString("Move", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Move any line with a groove to weld.
    /// </summary>
    internal static string Moveanylinewithagroovetoweld {
        get => ResourceManager.GetString("Moveanylinewithagroovetoweld", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] moveGrooved {
        get => ((byte[])(ResourceManager.GetObject("moveGrooved", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] moveGrooved_H {
        get => ((byte[])(ResourceManager.GetObject("moveGrooved_H", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Move Grooved to Weld.
    /// </summary>
    internal static string MoveGroovedtoWeld {
        get => ResourceManager.GetString("MoveGroovedtoWeld", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Move only grooved pieces to weld.
    /// </summary>
    internal static string Moveonlygroovedpiecestoweld {
        get => ResourceManager.GetString("Moveonlygroovedpiecestoweld", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MVPipe.
    /// </summary>
    internal static string MVPipe {
        get => ResourceManager.GetString("MVPipe", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MVPipeGalvanized.
    /// </summary>
    internal static string MVPipeGalvanized {
        get => ResourceManager.GetString("MVPipeGalvanized", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MVPipeGalvanizedUK.
    /// </summary>
    internal static string MVPipeGalvanizedUK {
        get => ResourceManager.GetString("MVPipeGalvanizedUK", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MVPipeStandard.
    /// </summary>
    internal static string MVPipeStandard {
        get => ResourceManager.GetString("MVPipeStandard", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MVPipeStandardUK.
    /// </summary>
    internal static string MVPipeStandardUK {
        get => ResourceManager.GetString("MVPipeStandardUK", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] MX_Error {
        get => ((byte[])(ResourceManager.GetObject("MX_Error", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] MX_Warning {
        get => ((byte[])(ResourceManager.GetObject("MX_Warning", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to MXDM build 1.7.5.4628 Oxeo V1.1, OxeoCF V2.2, MX1230 V2.0, MX200 V1.2.
    /// </summary>
    internal static string MxdmBuildVersionInfo {
        get => ResourceManager.GetString("MXDMBuild1.7.5.4628OxeoV1.1,OxeoCFV2.2,MX1230V2.0,MX200V1.2", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] N1_Rename_Node {
        get => ((byte[])(ResourceManager.GetObject("N1_Rename_Node", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] N1_Rename_Node_Hover {
        get => ((byte[])(ResourceManager.GetObject("N1_Rename_Node_Hover", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Name.
    /// </summary>
    internal static string Name {
        get => ResourceManager.GetString("Name", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Name your schedule.
    /// </summary>
    internal static string Nameyourschedule {
        get => ResourceManager.GetString("Nameyourschedule", resourceCulture);
    }
    
    internal static string netcoreversion {
        get => ResourceManager.GetString("netcoreversion", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] New_Icon {
        get => ((byte[])(ResourceManager.GetObject("New_Icon", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] New_Icon_H {
        get => ((byte[])(ResourceManager.GetObject("New_Icon_H", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to New Flex Pipe.
    /// </summary>
    internal static string NewFlexPipeName {
        get => ResourceManager.GetString("NewFlexPipeName", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to New Project.
    /// </summary>
    internal static string NewProject {
        get => ResourceManager.GetString("NewProject", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to New Projects.
    /// </summary>
    internal static string NewProjects {
        get => ResourceManager.GetString("NewProjects", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to News.
    /// </summary>
    internal static string News {
        get => ResourceManager.GetString("News", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to New Selection.
    /// </summary>
    internal static string NewSelection {
        get => ResourceManager.GetString("NewSelection", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Next.
    /// </summary>
    internal static string Next {
        get => ResourceManager.GetString("Next", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nipple Length.
    /// </summary>
    internal static string NippleLength {
        get => ResourceManager.GetString("NippleLength", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No Available Levels.
    /// </summary>
    internal static string NoAvailableLevels {
        get => ResourceManager.GetString("NoAvailableLevels", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No Control Panel.
    /// </summary>
    internal static string NoControlPanel {
        get => ResourceManager.GetString("NoControlPanel", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Node Size.
    /// </summary>
    internal static string NodeSize {
        get => ResourceManager.GetString("NodeSize", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No errors.
    /// </summary>
    internal static string Noerrors {
        get => ResourceManager.GetString("Noerrors", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No errors!.
    /// </summary>
    internal static string Noerrors_ {
        get => ResourceManager.GetString("Noerrors!", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No existing pipe types found to duplicate!.
    /// </summary>
    internal static string Noexistingpipetypesfoundtoduplicate_ {
        get => ResourceManager.GetString("Noexistingpipetypesfoundtoduplicate!", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No flex pipe connector found at the sprinkler..
    /// </summary>
    internal static string Noflexpipeconnectorfoundatthesprinkler_ {
        get => ResourceManager.GetString("Noflexpipeconnectorfoundatthesprinkler.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No Flex Pipe Types found in project.
    /// </summary>
    internal static string NoFlexPipeTypesfoundinproject {
        get => ResourceManager.GetString("NoFlexPipeTypesfoundinproject", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No FlexPipe types found in the project. Please load a FlexPipe type and try again..
    /// </summary>
    internal static string NoFlexPipetypesfoundintheproject_PleaseloadaFlexPipetypeandtryagain_ {
        get => ResourceManager.GetString("NoFlexPipetypesfoundintheproject.PleaseloadaFlexPipetypeandtryagain.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No FlexPipe Type was found in the project. Please load or create a FlexPipe Type and try again..
    /// </summary>
    internal static string NoFlexPipeTypewasfoundintheproject_PleaseloadorcreateaFlexPipeTypeandtryagain_ {
        get => ResourceManager.GetString("NoFlexPipeTypewasfoundintheproject.PleaseloadorcreateaFlexPipeTypeandtryagain.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No grooved pieces found.
    /// </summary>
    internal static string Nogroovedpiecesfound {
        get => ResourceManager.GetString("Nogroovedpiecesfound", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No Last Hanger.
    /// </summary>
    internal static string NoLastHanger {
        get => ResourceManager.GetString("NoLastHanger", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No lines match the selected filters.
    /// </summary>
    internal static string Nolinesmatchtheselectedfilters {
        get => ResourceManager.GetString("Nolinesmatchtheselectedfilters", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nominal Fill.
    /// </summary>
    internal static string NominalFill {
        get => ResourceManager.GetString("NominalFill", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No pipes were joined..
    /// </summary>
    internal static string Nopipeswerejoined_ {
        get => ResourceManager.GetString("Nopipeswerejoined.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No Pipe type selected.
    /// </summary>
    internal static string NoPipeTypeSelected {
        get => ResourceManager.GetString("NoPipeTypeSelected", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No pipe type selected!.
    /// </summary>
    internal static string Nopipetypeselected_ {
        get => ResourceManager.GetString("Nopipetypeselected!", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Normal temperature.
    /// </summary>
    internal static string Normaltemperature {
        get => ResourceManager.GetString("Normaltemperature", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No rooms are defined.
    /// </summary>
    internal static string Noroomsaredefined {
        get => ResourceManager.GetString("Noroomsaredefined", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No rooms are present in the model to perform a layout on..
    /// </summary>
    internal static string Noroomsarepresentinthemodeltoperformalayouton_ {
        get => ResourceManager.GetString("Noroomsarepresentinthemodeltoperformalayouton.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No rooms were selected..
    /// </summary>
    internal static string Noroomswereselected_ {
        get => ResourceManager.GetString("Noroomswereselected.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No screenshot images.
    /// </summary>
    internal static string Noscreenshotimages {
        get => ResourceManager.GetString("Noscreenshotimages", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No spaces are present in the model to perform a layout on..
    /// </summary>
    internal static string Nospacesarepresentinthemodeltoperformalayouton_ {
        get => ResourceManager.GetString("Nospacesarepresentinthemodeltoperformalayouton.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No spaces were selected..
    /// </summary>
    internal static string Nospaceswereselected_ {
        get => ResourceManager.GetString("Nospaceswereselected.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No sprinkler connector found..
    /// </summary>
    internal static string Nosprinklerconnectorfound_ {
        get => ResourceManager.GetString("Nosprinklerconnectorfound.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to No sprinklers were found within the selection. Please drag a rectangle to select the sprinklers you would like to connect..
    /// </summary>
    internal static string Nosprinklerswerefoundwithintheselection_Pleasedragarectangletoselectthesprinklersyouwouldliketoconnect_ {
        get => ResourceManager.GetString("Nosprinklerswerefoundwithintheselection.Pleasedragarectangletoselectthesprinklersyouwouldliketoconnect.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Not all items could be tagged..
    /// </summary>
    internal static string Notallitemscouldbetagged_ {
        get => ResourceManager.GetString("Notallitemscouldbetagged.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Not Calculated (no error information).
    /// </summary>
    internal static string Notcalculated_noerrorinformation_ {
        get => ResourceManager.GetString("Notcalculated(noerrorinformation)", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Not enough containers to form rows, minimum 2 containers per row.
    /// </summary>
    internal static string Notenoughcontainerstoformrows_minimum2containersperrow {
        get => ResourceManager.GetString("Notenoughcontainerstoformrows,minimum2containersperrow", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] NotePipeElevation {
        get => ((byte[])(ResourceManager.GetObject("NotePipeElevation", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Note that the Sprinkler Selector will be minimized so you can place the family in Revit. You can reopen the window by clinking on the icon in the taskbar.
    /// </summary>
    internal static string NotethattheSprinklerSelectorwillbeminimizedsoyoucanplacethefamilyinRevit_Youcanreopenthewindowbyclinkingontheiconinthetaskbar {
        get => ResourceManager.GetString("NotethattheSprinklerSelectorwillbeminimizedsoyoucanplacethefamilyinRevit.Youcanreopenthewindowbyclinkingontheiconinthetaskbar", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Novec 1230 Fluid Factory Fill (per lb)..
    /// </summary>
    internal static string Novec1230FluidFactoryFillPerLb_ {
        get => ResourceManager.GetString("Novec1230FluidFactoryFillPerLb.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle.
    /// </summary>
    internal static string Nozzle {
        get => ResourceManager.GetString("Nozzle", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle {0} Nodes.
    /// </summary>
    internal static string Nozzle_0_Nodes {
        get => ResourceManager.GetString("Nozzle{0}Nodes", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Nozzle1230Icon {
        get => ((byte[])(ResourceManager.GetObject("Nozzle_1230", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Nozzle1230SmallIcon {
        get => ((byte[])(ResourceManager.GetObject("Nozzle_1230_s", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Nozzle36Icon {
        get => ((byte[])(ResourceManager.GetObject("Nozzle_36", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] NozzleDcmIcon {
        get => ((byte[])(ResourceManager.GetObject("Nozzle_DCM", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Nozzle_Icon {
        get => ((byte[])(ResourceManager.GetObject("Nozzle_Icon", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Nozzle_Icon_H {
        get => ((byte[])(ResourceManager.GetObject("Nozzle_Icon_H", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] NozzleVnIcon {
        get => ((byte[])(ResourceManager.GetObject("Nozzle_VN", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle 1230.
    /// </summary>
    internal static string Nozzle1230 {
        get => ResourceManager.GetString("Nozzle1230", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle 200.
    /// </summary>
    internal static string Nozzle200 {
        get => ResourceManager.GetString("Nozzle200", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle at Node.
    /// </summary>
    internal static string NozzleatNode {
        get => ResourceManager.GetString("NozzleatNode", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle at node {0}.
    /// </summary>
    internal static string Nozzleatnode_0_ {
        get => ResourceManager.GetString("Nozzleatnode{0}", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle estimation.
    /// </summary>
    internal static string Nozzleestimation {
        get => ResourceManager.GetString("Nozzleestimation", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle input.
    /// </summary>
    internal static string Nozzleinput {
        get => ResourceManager.GetString("Nozzleinput", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle No..
    /// </summary>
    internal static string NozzleNumberLabel {
        get => ResourceManager.GetString("NozzleNo.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle part number:.
    /// </summary>
    internal static string Nozzlepartnumber_ {
        get => ResourceManager.GetString("Nozzlepartnumber:", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzles.
    /// </summary>
    internal static string Nozzles {
        get => ResourceManager.GetString("Nozzles", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzles have a maximum effective height of 16.4&apos;. A volume with a height exceeding the maximum effective height was detected..
    /// </summary>
    internal static string Nozzleshaveamaximumeffectiveheightof16_4__Avolumewithaheightexceedingthemaximumeffectiveheightwasdetected_ {
        get => ResourceManager.GetString("Nozzleshaveamaximumeffectiveheightof16.4'.Avolumewithaheightexceedingthemaximumeffectiveheightwasdetected.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzles have a maximum extended effective height of 17.9&apos;. A volume with a height exceeding the maximum extended effective height was detected.
    /// </summary>
    internal static string Nozzleshaveamaximumextendedeffectiveheightof17_9__Avolumewithaheightexceedingthemaximumextendedeffectiveheightwasdetected {
        get => ResourceManager.GetString("Nozzleshaveamaximumextendedeffectiveheightof17.9'.Avolumewithaheightexceedingthemaximumextendedeffectiveheightwasdetected", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzles have a maximum standard effective height of 14&apos;and a maximum extended coverage height of  17.9&apos;.  A volume with a height exceeding the maximum standard effective height was detected. If you intend to cover this height with a single level of nozzles..
    /// </summary>
    internal static string Nozzleshaveamaximumstandardeffectiveheightof14_andamaximumextendedcoverageheightof17_9__Avolumewithaheightexceedingthemaximumstandardeffectiveheightwasdetected_Ifyouintendtocoverthisheightwithasinglelevelofnozzles_ {
        get => ResourceManager.GetString("Nozzleshaveamaximumstandardeffectiveheightof14'andamaximumextendedcoverageheightof17.9'.Avolumewithaheightexceedingthemaximumstandardeffectiveheightwasdetected.Ifyouintendtocoverthisheightwithasinglelevelofnozzles.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle size.
    /// </summary>
    internal static string Nozzlesize {
        get => ResourceManager.GetString("Nozzlesize", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzles must be at least 1 foot from any obstructions. Place nozzles based on the diagram below..
    /// </summary>
    internal static string Nozzlesmustbeatleast1footfromanyobstructions_Placenozzlesbasedonthediagrambelow_ {
        get => ResourceManager.GetString("Nozzlesmustbeatleast1footfromanyobstructions.Placenozzlesbasedonthediagrambelow.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle Type.
    /// </summary>
    internal static string NozzleType {
        get => ResourceManager.GetString("NozzleType", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Nozzle was not found.
    /// </summary>
    internal static string Nozzlewasnotfound {
        get => ResourceManager.GetString("Nozzlewasnotfound", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Number of Orifices.
    /// </summary>
    internal static string NumberofOrifices {
        get => ResourceManager.GetString("NumberofOrifices", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Number of Zones.
    /// </summary>
    internal static string NumberofZones {
        get => ResourceManager.GetString("NumberofZones", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to OK.
    /// </summary>
    internal static string OK {
        get => ResourceManager.GetString("OK", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to On a single container system, the pipe after a pressure reducer must be 3/4&quot;..
    /// </summary>
    internal static string Onasinglecontainersystem_thepipeafterapressurereducermustbe3_4__ {
        get => ResourceManager.GetString("Onasinglecontainersystem,thepipeafterapressurereducermustbe3/4\".", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Once your pipe and nozzles are drawn, click NEXT..
    /// </summary>
    internal static string Onceyourpipeandnozzlesaredrawn_clickNEXT_ {
        get => ResourceManager.GetString("Onceyourpipeandnozzlesaredrawn,clickNEXT.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Open.
    /// </summary>
    internal static string Open {
        get => ResourceManager.GetString("Open", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Open_Icon {
        get => ((byte[])(ResourceManager.GetObject("Open_Icon", resourceCulture)));
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] Open_Icon_H {
        get => ((byte[])(ResourceManager.GetObject("Open_Icon_H", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Open existing mxdm project and create Revit pipe..
    /// </summary>
    internal static string OpenexistingmxdmprojectandcreateRevitpipe_ {
        get => ResourceManager.GetString("OpenexistingmxdmprojectandcreateRevitpipe.", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] options {
        get => ((byte[])(ResourceManager.GetObject("options", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Ordinary solid combustibles such as paper, wood, cloth and some plastics..
    /// </summary>
    internal static string Ordinarysolidcombustiblessuchaspaper_wood_clothandsomeplastics_ {
        get => ResourceManager.GetString("Ordinarysolidcombustiblessuchaspaper,wood,clothandsomeplastics.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Orientation.
    /// </summary>
    internal static string Orientation {
        get => ResourceManager.GetString("Orientation", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Orifice.
    /// </summary>
    internal static string Orifice {
        get => ResourceManager.GetString("Orifice", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Orifice Size##.
    /// </summary>
    internal static string Orifice_Size__ {
        get => ResourceManager.GetString("Orifice Size##", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Outlet Type.
    /// </summary>
    internal static string OutletType {
        get => ResourceManager.GetString("OutletType", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Output setup.
    /// </summary>
    internal static string Outputsetup {
        get => ResourceManager.GetString("Outputsetup", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Outside Warning sign, Argon, English.
    /// </summary>
    internal static string OutsideWarningsign_Argon_English {
        get => ResourceManager.GetString("OutsideWarningsign,Argon,English", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Outside Warning sign, Argon, French.
    /// </summary>
    internal static string OutsideWarningsign_Argon_French {
        get => ResourceManager.GetString("OutsideWarningsign,Argon,French", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Outside Warning sign, Argon, Spanish.
    /// </summary>
    internal static string OutsideWarningsign_Argon_Spanish {
        get => ResourceManager.GetString("OutsideWarningsign,Argon,Spanish", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Outside Warning sign, Nitrogen, English.
    /// </summary>
    internal static string OutsideWarningsign_Nitrogen_English {
        get => ResourceManager.GetString("OutsideWarningsign,Nitrogen,English", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Outside Warning sign, Nitrogen, French.
    /// </summary>
    internal static string OutsideWarningsign_Nitrogen_French {
        get => ResourceManager.GetString("OutsideWarningsign,Nitrogen,French", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Outside Warning sign, Nitrogen, Spanish.
    /// </summary>
    internal static string OutsideWarningsign_Nitrogen_Spanish {
        get => ResourceManager.GetString("OutsideWarningsign,Nitrogen,Spanish", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Over+Down.
    /// </summary>
    internal static string Over_Down {
        get => ResourceManager.GetString("Over+Down", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Over+Down+Flex.
    /// </summary>
    internal static string Over_Down_Flex {
        get => ResourceManager.GetString("Over+Down+Flex", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Over+Up.
    /// </summary>
    internal static string Over_Up {
        get => ResourceManager.GetString("Over+Up", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Over+Up+Flex.
    /// </summary>
    internal static string Over_Up_Flex {
        get => ResourceManager.GetString("Over+Up+Flex", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Oxeo Containers by zone.
    /// </summary>
    internal static string OxeoContainersbyzone {
        get => ResourceManager.GetString("OxeoContainersbyzone", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Oxeo Manual.
    /// </summary>
    internal static string OxeoManual {
        get => ResourceManager.GetString("OxeoManual", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Oxeo Product.
    /// </summary>
    internal static string OxeoProduct {
        get => ResourceManager.GetString("OxeoProduct", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Page {0} of {1}.
    /// </summary>
    internal static string Page_0_of_1_ {
        get => ResourceManager.GetString("Page{0}of{1}", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Page70_Zone_Nozzleopen: {0}.
    /// </summary>
    internal static string Page70_Zone_Nozzleopen__0_ {
        get => ResourceManager.GetString("Page70_Zone_Nozzleopen:{0}", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pan camera: Left Mouse/ Middle Mouse + Drag Mouse.
    /// </summary>
    internal static string PanCameraLeftMouse_MiddleMouse_DragMouse {
        get => ResourceManager.GetString("PanCameraLeftMouse/MiddleMouse+DragMouse", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Part Number.
    /// </summary>
    internal static string PartNumber {
        get => ResourceManager.GetString("PartNumber", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Parts database from the manufacturer has NOT been updated..
    /// </summary>
    internal static string PartsdatabasefromVikinghasNOTbeenupdated_ {
        get => ResourceManager.GetString("PartsdatabasefromVikinghasNOTbeenupdated.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PeakPipeConnect {
        get => ((byte[])(ResourceManager.GetObject("PeakPipeConnect", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pendant Plain Barrel.
    /// </summary>
    internal static string PendantPlainBarrel {
        get => ResourceManager.GetString("PendantPlainBarrel", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pendent.
    /// </summary>
    internal static string Pendent {
        get => ResourceManager.GetString("Pendent", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentAdjustableEscutcheon {
        get => ((byte[])(ResourceManager.GetObject("PendentAdjustableEscutcheon", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentESFR {
        get => ((byte[])(ResourceManager.GetObject("PendentESFR", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pendent Flex.
    /// </summary>
    internal static string PendentFlex {
        get => ResourceManager.GetString("PendentFlex", resourceCulture);
    }

    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentFlexDrop {
        get => ((byte[])(ResourceManager.GetObject("PendentFlexDrop", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentFlush {
        get => ((byte[])(ResourceManager.GetObject("PendentFlush", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentOutlet {
        get => ((byte[])(ResourceManager.GetObject("PendentOutlet", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentOverDownFlexDrop {
        get => ((byte[])(ResourceManager.GetObject("PendentOverDownFlexDrop", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentOverElbowFlexDrop {
        get => ((byte[])(ResourceManager.GetObject("PendentOverElbowFlexDrop", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentPlainBarrel {
        get => ((byte[])(ResourceManager.GetObject("PendentPlainBarrel", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentRecessedEscutcheon {
        get => ((byte[])(ResourceManager.GetObject("PendentRecessedEscutcheon", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentUpOverDownFlexDrop {
        get => ((byte[])(ResourceManager.GetObject("PendentUpOverDownFlexDrop", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized resource of type System.Byte[].
    /// </summary>
    internal static byte[] PendentUpOverElbowFlexDrop {
        get => ((byte[])(ResourceManager.GetObject("PendentUpOverElbowFlexDrop", resourceCulture)));
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick adjacent corner of ceiling tile (along longest edge).
    /// </summary>
    internal static string Pickadjacentcornerofceilingtile_alonglongestedge_ {
        get => ResourceManager.GetString("Pickadjacentcornerofceilingtile(alonglongestedge)", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Again.
    /// </summary>
    internal static string PickAgain {
        get => ResourceManager.GetString("PickAgain", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Angled Layout.
    /// </summary>
    internal static string PickAngledLayout {
        get => ResourceManager.GetString("PickAngledLayout", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Branch.
    /// </summary>
    internal static string PickBranch {
        get => ResourceManager.GetString("PickBranch", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick branch lines.
    /// </summary>
    internal static string Pickbranchlines {
        get => ResourceManager.GetString("Pickbranchlines", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Corner Layout.
    /// </summary>
    internal static string PickCornerLayout {
        get => ResourceManager.GetString("PickCornerLayout", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick corner opposite of point 1 or 2 on the side you want the sprinkler offset to.
    /// </summary>
    internal static string Pickcorneroppositeofpoint1or2onthesideyouwantthesprinkleroffsetto {
        get => ResourceManager.GetString("Pickcorneroppositeofpoint1or2onthesideyouwantthesprinkleroffsetto", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick first corner of ceiling tile.
    /// </summary>
    internal static string Pickfirstcornerofceilingtile {
        get => ResourceManager.GetString("Pickfirstcornerofceilingtile", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Linked Rooms to Layout.
    /// </summary>
    internal static string PickLinkedRoomstoLayout {
        get => ResourceManager.GetString("PickLinkedRoomstoLayout", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Linked Spaces to Layout.
    /// </summary>
    internal static string PickLinkedSpacestoLayout {
        get => ResourceManager.GetString("PickLinkedSpacestoLayout", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick main.
    /// </summary>
    internal static string Pickmain {
        get => ResourceManager.GetString("Pickmain", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick one or multiple linked rooms to use to layout sprinklers..
    /// </summary>
    internal static string Pickoneormultiplelinkedroomstousetolayoutsprinklers_ {
        get => ResourceManager.GetString("Pickoneormultiplelinkedroomstousetolayoutsprinklers.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick one or multiple linked spaces to use to layout sprinklers..
    /// </summary>
    internal static string Pickoneormultiplelinkedspacestousetolayoutsprinklers_ {
        get => ResourceManager.GetString("Pickoneormultiplelinkedspacestousetolayoutsprinklers.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick one or multiple spaces to use to layout sprinklers..
    /// </summary>
    internal static string Pickoneormultiplespacestousetolayoutsprinklers_ {
        get => ResourceManager.GetString("Pickoneormultiplespacestousetolayoutsprinklers.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Rooms to layout.
    /// </summary>
    internal static string PickRoomstolayout {
        get => ResourceManager.GetString("PickRoomstolayout", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick second corner of ceiling tile (diagonally opposite the first corner).
    /// </summary>
    internal static string Picksecondcornerofceilingtilediagonallyoppositethefirstcorner {
        get => ResourceManager.GetString("Picksecondcornerofceilingtilediagonallyoppositethefirstcorner", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick Spaces to Layout.
    /// </summary>
    internal static string PickSpacestoLayout {
        get => ResourceManager.GetString("PickSpacestoLayout", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick three points to create a rectangle to use to layout sprinklers..
    /// </summary>
    internal static string Pickthreepointstocreatearectangletousetolayoutsprinklers_ {
        get => ResourceManager.GetString("Pickthreepointstocreatearectangletousetolayoutsprinklers.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pick two points to create a rectangle to use to layout sprinklers..
    /// </summary>
    internal static string Picktwopointstocreatearectangletousetolayoutsprinklers_ {
        get => ResourceManager.GetString("Picktwopointstocreatearectangletousetolayoutsprinklers.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pieces to move.
    /// </summary>
    internal static string Piecestomove {
        get => ResourceManager.GetString("Piecestomove", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pilot Cylinder.
    /// </summary>
    internal static string PilotCylinder {
        get => ResourceManager.GetString("PilotCylinder", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pilot Hose 24 in..
    /// </summary>
    internal static string PilotHose24in_ {
        get => ResourceManager.GetString("PilotHose24in.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pilot Hose 39 in..
    /// </summary>
    internal static string PilotHose39in_ {
        get => ResourceManager.GetString("PilotHose39in.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pilot Hose 59 in..
    /// </summary>
    internal static string PilotHose59in_ {
        get => ResourceManager.GetString("PilotHose59in.", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pilot hose (pressure relief, automatic).
    /// </summary>
    internal static string Pilothosepressurereliefautomatic {
        get => ResourceManager.GetString("Pilothosepressurereliefautomatic", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pilot hose (pressure relief, automatic with manual release).
    /// </summary>
    internal static string Pilothosepressurereliefautomaticwithmanualrelease {
        get => ResourceManager.GetString("Pilothosepressurereliefautomaticwithmanualrelease", resourceCulture);
    }
    
    /// <summary>
    ///   Looks up a localized string similar to Pilot Line Converter.
    /// </summary>
    internal static string PilotLineConverter {
        get => ResourceManager.GetString("PilotLineConverter", resourceCulture);
    }
}
