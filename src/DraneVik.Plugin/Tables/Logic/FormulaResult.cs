namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>
/// Resultado de calcular una fórmula.
///
/// <para><see cref="Text"/> es lo que se escribe en la celda; <see cref="Error"/>
/// lleva el mensaje cuando el cálculo falla.</para>
/// </summary>
public sealed record FormulaResult(TableFormulaEntry Entry, double? Value, string? Error, string Text);
