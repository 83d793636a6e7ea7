/*
 * Signals a MIF file error and carries only a message.
 */
using System;

namespace DraneVik.Plugin.Features.Cartography.Logic;

public sealed class MifException : Exception
{
    public MifException(string message) : base(message) { }
}
