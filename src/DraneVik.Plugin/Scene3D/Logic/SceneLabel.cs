namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Chữ đặt trong không gian — tên phòng, dòng ghi chú.
/// </summary>
/// <param name="Text">Chữ hiển thị.</param>
/// <param name="X">Vị trí ngang.</param>
/// <param name="Y">Vị trí dọc.</param>
/// <param name="Z">Cao độ.</param>
/// <param name="Height">Chiều cao chữ, mét.</param>
/// <param name="Layer">Lớp chứa chữ.</param>
/// <param name="Role">Vai trò vị trí.</param>
/// <param name="Uid">Mã định danh của đối tượng; mặc định <c>""</c>.</param>
public sealed record SceneLabel(string    Text,
                                double    X,
                                double    Y,
                                double    Z,
                                double    Height,
                                string    Layer,
                                SceneRole Role,
                                string    Uid = "");
