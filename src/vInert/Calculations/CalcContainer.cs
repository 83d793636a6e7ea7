/*
 * Works out how many containers of one article number hold the room's total agent quantity,
 * rounding up. quantity(long) chooses the MX1230 path or the inert path from the system
 * configuration, while the three-argument overload always takes the MX1230 path and hands back the
 * usable fill through ref. Each path reads the flask row for the article before asking for its
 * maximum fill, and each returns 0 when the total quantity is zero.
 */
namespace Calculations
{
    using ConvertMetricImperialCAA;
    using System;
    using xDesignManagerData;

    public class CalcContainer
    { 
        /// <summary>
        /// The locals f and c only satisfy the ref parameters, and their values are dropped.
        /// </summary>
        public int quantity(long artNr)
        {
            double f=0;
            double c = 0;
            if(table.systemConfig.isMX1230)
            return quantity1230(artNr, ref f, ref c);
            return quantityInert(artNr);
        }

        public int quantity(long artNr, ref double fill, ref double calcfill)
        {
            return quantity1230(artNr,ref fill, ref calcfill);
        }

        private int quantity1230(long artNr, ref double fill_us, ref double calculatedMaxFill)
        {
            double M_LMges = table.room.TotalAgentQty;

            if (M_LMges == 0) return 0;

            table.flask.read(artNr);
            double container_max_fill = Math.Floor(convertMetricImperialCAA.KgToLb(table.flask.get_max_fill(table.flask.Volumen), true,false));
            // The usable fill is the floored maximum fill reduced by the fraction
            // maxContainerFillValue. For 200 and 0.1 that gives 180.
            calculatedMaxFill = container_max_fill - (container_max_fill * table.velriRix.maxContainerFillValue);
            double container_delta = convertMetricImperialCAA.KgToLb(table.flask.Zuschlagmenge,true,false);
            // Zuschlagmenge is taken off each container's usable fill. For a total of 250, a
            // usable fill of 100 and a delta of 10, that is 250/90, about 2.78, which rounds up to
            // 3.
            double quantity = M_LMges / (calculatedMaxFill - container_delta);
            // Article numbers in the 10-inch list always give exactly one container, whatever the
            // quantity.
            if(SystemConfiguration.Containers.validMX1230Containers_10Inch.Contains(artNr))
                    quantity = 1;
            return (int)Math.Ceiling(quantity);
        }

        public int quantityInert(long artNr)
        {
            long container_nr = artNr;
            double anzahl = table.plant.FlaschenAnzahl;
            table.flask.read(container_nr);
            double M_LMges = table.room.TotalAgentQty;
            if (M_LMges == 0) return 0;
            double container_volume = table.flask.get_max_fill(table.flask.Volumen);

            // The total is converted from lb to kg before it is divided by the maximum fill per
            // container, and no fill margin or Zuschlagmenge is applied here.
            double quantity = convertMetricImperialCAA.LbToKg( M_LMges) / container_volume;
           
            return (int)Math.Ceiling(quantity);
        }

    }
}
