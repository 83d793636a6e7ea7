using System.Collections.Generic;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

/// <summary>Kết quả chọn danh sách mức: <see cref="Custom"/> = tự nhập, <see cref="Bands"/> = các dải mức.</summary>
public sealed record LevelListResult(bool Custom, List<LevelRange> Bands);
