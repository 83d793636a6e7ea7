using System;

namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>
/// Especificação canônica de uma Layer de uma disciplina:
/// nome, descrição, cor, tipo de linha, espessura, impressão e se a layer
/// é periódica (vigas, pilares, trechos, blocos).
/// </summary>
public sealed class LayerSpec
{
    /// <summary>Nome técnico da layer, ex: "E-TUB-QDE".</summary>
    public string Name { get; set; } = "";

    /// <summary>Descrição da layer.</summary>
    public string Description { get; set; } = "";

    /// <summary>Cor por ACI (7 = branco/preto).</summary>
    public short Color { get; set; } = 7;

    /// <summary>Tipo de linha (ex: "Continuous").</summary>
    public string Linetype { get; set; } = "Continuous";

    /// <summary>Espessura da linha. -1 por padrão.</summary>
    public double Lineweight { get; set; } = -1d;

    /// <summary>Habilita impressão/plot para esta layer.</summary>
    public bool Plot { get; set; } = true;

    /// <summary>
    /// Layer Periódica: elementos repetidos ao longo de um caminho (vigas, pilares,
    /// trechos, blocos).
    /// </summary>
    public bool Periodic { get; set; }

    /// <summary>
    /// Grupo/Sistema — parte anterior ao primeiro '-' do nome.
    /// Ex: "E-TUB-QDE" → grupo "E".
    /// </summary>
    public string Group => Name.Split('-')[0];

    /// <summary>Cria uma cópia superficial da especificação.</summary>
    public LayerSpec Clone() => (LayerSpec)MemberwiseClone();
}
