/*
 * Gives each command request one fixed integer. The values run 0 to 32 with no gaps or duplicates,
 * so a stored or passed integer always maps back to a single member.
 */
namespace RevitCmdNameSpace
{
    public enum RequestId
    {
        /// <summary>
        /// None is 0, which is also the default of any RequestId field or array slot that is never
        /// assigned.
        /// </summary>
        None = 0,
        LoadSprinklerFamilies = 1,
        LoadProductLibraryFamily = 2,
        GetServerInfo = 3,
        LoadDrySprinklersFamilies = 4,
        CreatePipe = 5,
        CreatePipeEMEA = 6,

        ArmoverTool = 7,

        RiserNippleTool = 8,

        Layout = 9,
        LayoutDraw = 10,
        LayoutRollBack = 11,
        SymbolManagerCreatePng = 12,
        SymbolManagerApplyToRevit = 13,
        SymbolManagerInsertAngledSprinklerAnnotation=14,
        SymbolManagerRemoveAngledSprinklerAnnotation = 15,
        SymbolManagerCreateScheduleLegend = 16,

        LoadRelatedProductLibraryFamily = 17,

        CutsNCouplingsTool = 18,

        showMe = 19,

        CreatePipeManagerPipe= 20,

        Flex2Sprinkler = 21,
        CreateFlexManagerPipe = 22,
        TagPipeElevation = 23,
        CenterSprinkler = 24,
        ChangeTagSize = 25,
        LoadEMEAStandaloneRFA = 26,

        TagPipeSlope = 27,

        DownstreamPipe = 28,

        HealPipes = 29,
        PipesAtPeak = 30,

        pickHanger = 31,

        placeHanger = 32
    }
}
