/*
 * Returns a new, empty dictionary for any family name, so callers always get zero cabinets.
 */
using System.Collections.Generic;

namespace RevitCmdNameSpace {
  class GetValidCabinets {
    public static Dictionary<string, string> getValidCabinets(string familyName) {
      return new System.Collections.Generic.Dictionary<string, string>();
    }
  }
}
