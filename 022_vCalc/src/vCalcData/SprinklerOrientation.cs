/*
 * Enumerates sprinkler orientations, with Unknown as the default zero value.
 */
namespace vCalcData {
  public enum SprinklerOrientation { Unknown, Upright, Pendent, Horizontal };
}
