/*
 * Bundles the dialog's outcome as init-only values, fixed when the object is constructed.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using DraneVik.Plugin.Features.Survey.Logic;
namespace DraneVik.Plugin.Features.Survey.UI;

public sealed class LongwallDialogResult
{
    public LongwallAction Action { get; init; }
    public bool NewInsert { get; init; }
    /// <summary>
    /// Starts as an empty list, so enumerating Faces needs no null check unless an initializer sets
    /// null.
    /// </summary>
    public List<LongwallFace> Faces { get; init; } = new();
    public string FaceId { get; init; } = "";
    public string SurveyId { get; init; } = "";
}
