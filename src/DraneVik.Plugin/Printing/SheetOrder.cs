/*
 * Order of the sheet frames found on a drawing: as drawn, rows left to right then top to bottom, or columns.
 */
namespace DraneVik.Plugin.Features.Printing;

public enum SheetOrder
{
    DrawingOrder,
    LeftToRightTopToBottom,
    TopToBottomLeftToRight
}
