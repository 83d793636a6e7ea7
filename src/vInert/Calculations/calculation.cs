/*
 * Holds the shared AgentQuantity and CalcContainer instances. Both stay null until init runs.
 */
namespace Calculations
{
    public static class calculation
    {
        public static AgentQuantity volume
        {
            get;
            set;
        }
        public static CalcContainer container
        {
            get;
            set;
        }
        public static void close()
        {
        }
        /// <summary>
        /// Calling init again replaces both instances with new ones.
        /// </summary>
        public static void init()
        {
            BelsaVia.log.info(BelsaVia.log.eApp.Calc,"Calculation initialization start");
            volume=new AgentQuantity();
            container=new CalcContainer();

            BelsaVia.log.info(BelsaVia.log.eApp.Calc,"Calculation initialization finish");
        }
    }

}
