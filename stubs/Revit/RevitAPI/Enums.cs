// Stand-in for Revit's built-in categories and parameters. The category numbers that the
// project's code compares with literally (pipes, fittings, sprinklers, ...) are those numbers; the
// others are this stand-in's own.
namespace Autodesk.Revit.DB
{
    public enum BuiltInCategory : long
    {
        OST_MechanicalEquipment = -2001140,
        OST_DetailComponents = -2002000,
        OST_PipeCurves = -2008044,
        OST_PipeFitting = -2008049,
        OST_FlexPipeCurves = -2008050,
        OST_PipeAccessory = -2008055,
        OST_Sprinklers = -2008099,
        OST_PipingSystem = -9000001,
        OST_PipeSegments = -9000002,
        OST_PipeSchedules = -9000003,
        OST_Materials = -9000004,
        OST_Views = -9000005,
        OST_RasterImages = -9000006,
        OST_Tags = -9000007,
        OST_Levels = -9000008,
        OST_GenericModel = -9000009,
        OST_Walls = -2000011,
        OST_Windows = -2000014,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
    }

    public enum BuiltInParameter : long
    {
        SYMBOL_NAME_PARAM = -9100001,
        SYMBOL_FAMILY_NAME_PARAM = -9100002,
        RBS_CALCULATED_SIZE = -9100003,
        RBS_PIPE_DIAMETER_PARAM = -9100004,
        RBS_PIPING_SYSTEM_TYPE_PARAM = -9100005,
        ALL_MODEL_MANUFACTURER = -9100006,
        MATERIAL_PARAM_COLOR = -9100007,
        ALL_MODEL_MARK = -9200001,
        ELEM_TEXT_MARK = -9200002,
        ALL_MODEL_INSTANCE_COMMENTS = -9200003,
        CURVE_ELEM_LENGTH = -9200004,
        REVIT_PARAM_HH_K_FACTOR = -9200005,
        SPRINKLERFACTOR = -9200006,
        RBS_PIPE_MANUFACTURER_PARAM = -9200007,
        RBS_PIPESEGMENT_DIAMETER_PARAM = -9200008,
        RBS_MATERIAL_MENU_NAME_PARAM = -9200009,
        RBS_FITTING_SIZE_PARAM = -9200010,
    }
}
