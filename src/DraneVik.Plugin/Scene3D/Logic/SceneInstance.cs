namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Một vật thể 3D đặt trong cảnh, dùng lại một định nghĩa (<see cref="Key"/>) tại một vị trí.
/// </summary>
/// <param name="Role">Vai trò vị trí.</param>
/// <param name="Group">Nhóm chứa vật thể này.</param>
/// <param name="Key">Đầu mục tài sản (ví dụ <c>balcony-plant/cham-hoa-pine</c>).</param>
/// <param name="Layer">Lớp sẽ xếp vật thể đã dựng.</param>
/// <param name="X">Vị trí ngang trong không gian bản đồ.</param>
/// <param name="Y">Vị trí dọc trong không gian bản đồ.</param>
/// <param name="Z">Cao độ.</param>
/// <param name="Rotation">Góc xoay quanh trục Z, độ.</param>
/// <param name="Scale">Hệ số phóng chung.</param>
/// <param name="Canopy">Độ rộng tán (mét).</param>
/// <param name="Height">Chiều cao (mét).</param>
/// <param name="Source">Dữ liệu nguồn tham khảo.</param>
/// <param name="Uid">Mã định danh của đối tượng; mặc định <c>""</c>.</param>
public sealed record SceneInstance(SceneRole Role,
                                   string    Group,
                                   string    Key,
                                   string    Layer,
                                   double    X,
                                   double    Y,
                                   double    Z,
                                   double    Rotation,
                                   double    Scale,
                                   double    Canopy,
                                   double    Height,
                                   string    Source,
                                   string    Uid = "");
