/*
 * Caches the design's calculation status in a static field that only read updates, taking it from
 * the CalculationState column of the first row of the viking table. calcState exposes the raw
 * value, and getCalcStateText maps it to a localized message, reporting any unlisted value as
 * unknown.
 */
namespace ElvoLix {
    using System;
    using BelsaVia;
    using ZenbeRel;

    public static class designManager {
        private static eCalcStatus _state;

        public static eCalcStatus calcState {
            get {
                return _state;
            }
        }

        public static string getCalcStateText {
            get {
                switch (_state) {
                    case eCalcStatus.noErrors:
                        return res.Str("Calculation finished successfully, with no errors found by calculation software.");
                    case eCalcStatus.warnings:
                        return res.Str("Calculation finished with warnings.");
                    case eCalcStatus.errors:
                        return res.Str("Calculation finished with errors.");
                    case eCalcStatus.outofDate:
                        return res.Str("Calculation is out of date. Please recalculate.");
                    default:
                        return res.Str("Unknown calculation state.");
                }
            }
        }

        public static void read() {
            try {
                var result = SqlUtils.executeScalar(
                    "SELECT CalculationState FROM viking LIMIT 1",
                    logError: false
                );

                if (result != null) {
                    // The scalar is unboxed to long before the enum conversion; if it holds
                    // another type the cast throws and the catch marks the state out of date.
                    _state = (eCalcStatus)(long)result;
                }
                else {
                    _state = eCalcStatus.outofDate;
                }
            }
            catch (Exception e) {
                log.warn(log.eApp.app, "designManager.read error: " + e.Message);
                _state = eCalcStatus.outofDate;
            }
        }
    }
}
