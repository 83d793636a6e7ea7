namespace DraneVik.Plugin.Features.Learning
{
    // Một điểm đo trong file điểm của hồ sơ mẫu.
    public sealed record DemoPoint(string Name, double East, double North, double Z, string Code);

    // Lỗi ở một điểm đo: loại lỗi, mô tả và cao độ đúng.
    public sealed record DemoPointError(string Name, string Kind, string Detail, double TrueZ = 0);

    // Điểm khống chế của hồ sơ mẫu.
    public sealed record DemoControl(string Name, double East, double North, double Z);
}
