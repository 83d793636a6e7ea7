namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Góc nhìn đặt sẵn của cảnh.
/// </summary>
/// <param name="Name">Tên hiển thị của góc nhìn.</param>
/// <param name="X">Tọa độ X của máy ảnh.</param>
/// <param name="Y">Tọa độ Y của máy ảnh.</param>
/// <param name="Z">Chiều cao đặt máy ảnh.</param>
/// <param name="TargetX">Tọa độ X của điểm nhìn.</param>
/// <param name="TargetY">Tọa độ Y của điểm nhìn.</param>
/// <param name="TargetZ">Cao độ của điểm nhìn.</param>
/// <param name="Lens">Tiêu cự ống kính, <c>mm</c>.</param>
/// <param name="Uid">Mã định danh của máy ảnh; mặc định <c>""</c>.</param>
public sealed record SceneCamera(string Name,
                                 double X,
                                 double Y,
                                 double Z,
                                 double TargetX,
                                 double TargetY,
                                 double TargetZ,
                                 double Lens,
                                 string Uid = "");
