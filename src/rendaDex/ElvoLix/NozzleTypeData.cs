/*
 * Looks up the nozzle part number assigned to an orifice part number and spray angle, limited to
 * NPT thread and the first matching row of the schema's assignment table. Every failure path
 * returns 0: no row, a value that does not parse as a whole number, or an exception, which is
 * logged as a warning.
 */
namespace ElvoLix {
    using System;
    using System.Data.SQLite;
    using BelsaVia;

    public class NozzleTypeData {

        public long getNozzlePartNumber(long orificePartNumber, long sprayAngle) {
            try {
                var query = $@"
                    SELECT Duese
                    FROM {table.MxdmSchema}.DuesenBlendenZuordnung
                    WHERE Blende = {orificePartNumber}
                      AND Spruehwinkel = {sprayAngle}
                      AND Gewinde = 'NPT'
                    LIMIT 1";

                var result = SqlUtils.executeScalar(query, true);

                if (result == null) {
                    return 0;
                }

                if (long.TryParse(result.ToString(), out long nozzlePartNumber)) {
                    return nozzlePartNumber;
                }

                return 0;
            }
            catch (Exception ex) {
                log.warn(log.eApp.drawing, "NozzleTypeData.getNozzlePartNumber: " + ex.Message);
                return 0;
            }
        }
    }
}
