/*
 * A list of longs preloaded with the spray angles 180 and 360.
 */
using System.Collections.Generic;

namespace xWizard
{
	public class SprayList : List<long>
	{
		public SprayList()
		{
            Add(180);
            Add(360);
        }
	}
}
