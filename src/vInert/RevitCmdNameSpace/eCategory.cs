namespace RevitCmdNameSpace
{
    /// <summary>
    /// What the trace records for an element: a component code (xDesignManagerData.PipeData.eComponent)
    /// as its part number, or a system part (PipeData.eSystemPart) as its system part.
    /// </summary>
    public enum eCategory : long
    {
        // component codes
        XFT5ELB = 1002,
        UWE = 1003,
        XFT6TEE = 1005,
        RMP = 1021,
        XFTG = 9001,
        // system parts
        XsysSelectorValve = 902,
        XsysStraightTee = 903,
        XsysManifold = 904,
        XsysPressureReducer = 906,
        XsysDirtTrap = 907,
        OBNENIA_OXEO_Shutoff_Valve = 905,
        XsysNozzle = 1910,
        XsysInvalidNozzle = 1911,
    }

    /// <summary>
    /// The Revit categories the trace follows, by their category ids.
    /// </summary>
    public enum eRevitCategory : long
    {
        Pipe = Autodesk.Revit.DB.BuiltInCategory.OST_PipeCurves,
        PipeFitting = Autodesk.Revit.DB.BuiltInCategory.OST_PipeFitting,
    }

    /// <summary>
    /// Part numbers of valves that the trace treats apart: the selector valve with a minimum
    /// pressure, and the shutoff valve, recorded as a container valve.
    /// </summary>
    public enum ePartNumber : long
    {
        Shutoff3 = 1017,
        Selector2 = 24815,
    }
}
