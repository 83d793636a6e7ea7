/*
 * An immutable positional record of eleven strings, compared by value rather than reference.
 */
namespace DraneVik.Plugin.Features.Survey.UI;

public sealed record TravRow(
string Name,
string Beta, 
string VBeta,
string Az,
string Dist,
string DX,
string VX,
string DY,
string VY,
string X,
string Y
);
