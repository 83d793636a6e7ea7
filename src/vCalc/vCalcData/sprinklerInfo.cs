/*
 * Carries one sprinkler's element id, K-factor, node name, orientation, connector diameter and
 * type between data and calculation code.
 */
using BelsaVia;

namespace vCalcData
{
   public class sprinklerInfo
    {
        public long eId;
        public double kFactor;
        public string nodeName;
        public SprinklerOrientation orientation;
        public double connectorDiameter;
        public SprinklerOrientation sprinklerType;
        /// <summary>
        /// Sets orientation to Unknown and diameter to 0; nodeName stays null and sprinklerType
        /// keeps the enum's default value.
        /// </summary>
        public sprinklerInfo(long eId, double kFactor)
        {
            this.eId = eId;
            this.kFactor = kFactor;
            orientation = SprinklerOrientation.Unknown;
            connectorDiameter = 0;
        }

        /// <summary>
        /// sprinklerType defaults to Unknown when omitted; nodeName is left null here too.
        /// </summary>
        public sprinklerInfo(long eId, double kFactor, SprinklerOrientation orientation, double connectorDiameter, SprinklerOrientation sprinklerType = SprinklerOrientation.Unknown)
        {
            this.eId = eId;
            this.kFactor = kFactor;
            this.orientation = orientation;
            this.connectorDiameter = connectorDiameter;
            this.sprinklerType = sprinklerType;
        }
    }
}
