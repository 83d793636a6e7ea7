/*
 * Holds one sprinkler's element id and K-factor, plus an orientation and connector diameter that
 * default to Unknown and 0 when the two-argument constructor is used.
 */
namespace vCalcData
{

    public class sprinklerInfo
    {
        public long eId;
        public double kFactor;
        /// <summary>
        /// Neither constructor sets it, so it stays null until assigned.
        /// </summary>
        public string nodeName;

        // additional fields
        public SprinklerOrientation orientation;
        public double connectorDiameter;

        public sprinklerInfo(long eId, double kFactor)
        {
            this.eId = eId;
            this.kFactor = kFactor;
            this.orientation = SprinklerOrientation.Unknown;
            this.connectorDiameter = 0;
        }

        public sprinklerInfo(long eId, double kFactor, SprinklerOrientation orientation, double connectorDiameter)
        {
            this.eId = eId;
            this.kFactor = kFactor;
            this.orientation = orientation;
            this.connectorDiameter = connectorDiameter;
        }
    }
}
