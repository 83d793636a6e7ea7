/*
 * Lists three heal modes, ALL, BOX and SPECIFIC, numbered 0 to 2.
 */
namespace ZaldeTia.UtilitiesLibrary.xHealPipe;
public enum HealType { ALL, BOX, SPECIFIC };
