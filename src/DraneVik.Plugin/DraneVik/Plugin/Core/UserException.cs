// Moved out of Updater.cs: the volume formulas of OpenPit/Logic throw it too.
using System;

namespace DraneVik.Plugin.Core;

/// <summary>Lỗi người dùng cần biết (không kèm stack trace).</summary>
public sealed class UserException : Exception
{
    public UserException(string message) : base(message) { }
}
