/*
 * Holds one shared static flag, Processing, which starts false.
 */
namespace RevitCmdNameSpace {
  class StockList {
    public static bool Processing = false;
  }
}
