/*
 * Request identifiers numbered without gaps from zero to fifteen, so each value can be stored or
 * compared as an integer.
 */
namespace RevitCmdNameSpace
{
    public enum xRequestId
    {
        /// <summary>
        /// Default for an unassigned identifier.
        /// </summary>
        None = 0,
        insertSource = 1,
        goToDockedPanel = 2,
        pickDesignAreaSprinklers = 3,
        drawDesignAreaSprinklers = 4,
        tracePipe = 5,
        pickSupply = 6,
        showMe = 7,
        SetSupply = 8,
        refreshDesignAreaSprinklers = 9,
        pickDesignAreaRegion = 10,
        CreateSchedule = 11,
        showReachablePipe = 12,
        ChangeNodeName = 13,
        pickFixedFlowPrv = 14,
        ChangeNodeNameBulk = 15,
    }
}
