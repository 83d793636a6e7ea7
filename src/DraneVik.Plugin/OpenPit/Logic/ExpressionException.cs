/*
 * Defines the error thrown for a mistyped formula, carrying where in the expression it failed.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

// Lỗi gõ công thức; Position chỉ vị trí lỗi trong biểu thức.
public sealed class ExpressionException : FormatException
{
    public ExpressionException(string message, int position) : base(message) => Position = position;
    public int Position { get; }
}
