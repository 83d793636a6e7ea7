using System;
using BelsaVia;

namespace vCalcData
{
    /// <summary>
    /// Runs the pre-calculation checks in order and stops at the first one that fails. Later checks
    /// can rely on the earlier ones having passed; for example, the curve and component checks
    /// assume valid pipes.
    /// </summary>
    public static class Validate
    {
        /// <summary>validate all exported sqlite tables</summary>
        public static long validation()
        {
            try
            {
                // Old messages are cleared first, so the first message logged becomes the current
                // validation message.
                table.messages.clearAll();
                //clear all curves of null values
                table.curves.noNulls();

                // Each validator returns nonzero on failure, and all of them are folded into the
                // single result 1.
                if (table.projectInformation.validate_density_viscosity() != 0) { return 1; }
                //don't export if there are no pipes
                if (table.pipes.validatePipe() != 0) { return 1; }
                //don't export if there are no supply
                if (table.supply.validate_static_residual_pressure() != 0) { return 1; }
                //cfactor and roughness cannot be zero
                if (table.pipes.validate_CfactorRoughness() != 0) { return 1; }
                //start and end node cannot be the same
                if (table.pipes.validate_DuplicateStartEndNodes() != 0) { return 1; }
                //pipe diameter cannot be zero
                if (table.pipes.validate_pipe_diameter() != 0) { return 1; }
                //node A (source node) must match one of the start nodes in pipe table
                if (table.pipes.validateSourceNode() != 0) { return 1; }
                //there must be at least one design area
                if (table.designAreas.validate_design_area() != 0) { return 1; }
                //validate the sprinkler table - No null or empty pipe values for start_end_node
                if (table.pipes.validateSprinklers() != 0) { return 1; }
                //validate the fixed flow table
                if (table.fixedFlows.validateFixedFlows() != 0) { return 1; }
                //validate the prv table
                if (table.prv.validatiePrv() != 0) { return 1; }
                //validate the curve for component and size in the pipe table
                if (table.pipes.validateCurves() != 0) { return 1; }
                //validate the components in the pipe table
                if (table.pipes.validateComponents() != 0) { return 1; }
                // 0 means every check passed. 1 means a validator failed. 99 means an exception
                // was thrown.
                return 0;

            }
            catch (Exception ex)
            {
                // An exception is logged as fatal instead of being thrown to the caller.
                log.fatal(log.eApp.rp, "Validation error:" + ex.Message, true);
                return 99;
            }
        } //validation
    }
}
