/*
 * Enumerates request identifiers, with None as the default zero value, for actions such as picking
 * sprinklers, tracing pipes or renaming nodes.
 */
namespace RevitCmdNameSpace {


    public enum xRequestId {
        None,
        insertSource,
        goToDockedPanel,
        pickDesignAreaSprinklers,
        drawDesignAreaSprinklers,
        tracePipe,
        pickSupply,
        showMe,
        SetSupply,
        refreshDesignAreaSprinklers,
        pickDesignAreaRegion,
        CreateSchedule,
        showReachablePipe,
        ChangeNodeName,
        pickFixedFlowPrv,
        ChangeNodeNameBulk
    }
}
