/*
 * Numbers the kinds of request a command can pass on. None is zero, so it is also the enum's
 * default value.
 */
namespace RevitCmdNameSpace
{
    public enum xRequestId
    {
        /// <summary>
        /// A field of this type that was never assigned reads as None.
        /// </summary>
        None = 0,
        Delete = 1,
        FlipLeftRight = 2,
        FlipInOut = 3,
        MakeRight = 4,
        MakeLeft = 5,
        TurnOut = 6,
        TurnIn = 7,
        Rotate = 8,
        GetVolume = 9,
        PlaceContainer = 10,
        TracePipe = 11,
        CreateManifold = 12,
        UpdatePipeDiameter = 13,
        UpdateAllPipeDiameters = 14,
        TagElements = 15,
        LoadFamilies = 16,
        DrawPipe = 17,
        CreateSchedule = 18,
        goToDockedPanel = 19,
        showMe = 20,
    }
}
