/*
 * Two outcomes of a layout adjustment: accept is 0 and reject is 1.
 */
namespace xUtiltiesLibrary;

public enum eLayoutAdjustResult { accept, reject }
