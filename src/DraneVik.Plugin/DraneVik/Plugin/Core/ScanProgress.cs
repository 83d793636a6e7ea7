/*
 * Progress of a long scan over the drawing (one Step per object read): every few hundred steps it
 * checks whether the user pressed Esc and, if so, stops the scan with OperationCanceledException,
 * which CommandGuard reports as a clean stop.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace DraneVik.Plugin.Core;

public sealed class ScanProgress : IDisposable
{
    private const int CheckEvery = 500;
    private int _done;

    public ScanProgress(string title, int total)
    {
        Title = title;
        Total = Math.Max(total, 1);
    }

    public string Title { get; }
    public int Total { get; }
    public int Done => _done;

    public void Step()
    {
        if (++_done % CheckEvery == 0 && HostApplicationServices.Current.UserBreak())
            throw new OperationCanceledException(Title);
    }

    public void Dispose() { }
}
