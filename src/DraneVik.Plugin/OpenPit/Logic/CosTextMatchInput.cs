namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Cặp chỉ mục (phần nguyên, phần thập phân) kèm vị trí và cao độ.</summary>
public readonly record struct CosPair(int IntIndex, int DecIndex, double X, double Y, double Z);

/// <summary>Một dòng chữ cao độ đã đọc từ bản vẽ.</summary>
public readonly record struct ElevLabel(int Index, string Text, double Left, double Right,
    double Baseline, double Height, double Rotation);
