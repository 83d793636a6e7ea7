/*
 * Holds a saved orientation job and its log. Each OrientRecord is one past result with its date,
 * method, line and azimuth. OrientProject carries the inputs for every method, the list of records
 * and the save time.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>ผลการตัดทิศทาง 1 ครั้ง (บันทึกใน Orientation Log)</summary>
public sealed record OrientRecord
{
    public DateTime Date { get; init; }
    public string Method { get; init; } = "";
    public string From { get; init; } = "";
    public string To { get; init; } = "";
    public double Azimuth { get; init; }
    /// <summary>
    /// N and E are nullable, so a record may hold only an azimuth.
    /// </summary>
    public double? N { get; init; }
    public double? E { get; init; }
    public string Note { get; init; } = "";
}

/// <summary>สถานะงานตัดทิศทาง — บันทึกเป็น JSON ผลตอบจากหลายกลุ่ม</summary>
public sealed class OrientProject
{
    public string Name { get; set; }
    // Spad
    public string TopStation { get; set; }
    public string TopTarget { get; set; }
    public string BottomStation { get; set; }
    public string BottomTarget { get; set; }
    /// <summary>
    /// No property in this class has a default, so lists, arrays and strings stay null until they
    /// are assigned or read from JSON that contains them.
    /// </summary>
    public List<LinkRun> Runs { get; set; }
    public LinkOptions Options { get; set; }
    // Wire Line
    public List<double[]> Swing { get; set; }
    public double[] Plumb1 { get; set; }
    public double[] Plumb2 { get; set; }
    public string WireA { get; set; }
    public string WireB { get; set; }
    // Two-shaft
    public TwoShaftInput Two { get; set; }
    // Gyro
    public double GyroConstantSec { get; set; }
    public List<GyroRow> Gyro { get; set; }
    // Shared
    public string Approach { get; set; }
    public string Portal { get; set; }
    public bool ApproachGrade1 { get; set; }
    public double? InclineDeg { get; set; }
    public double? Sub1 { get; set; }
    public double? Sub2 { get; set; }
    public int SubLevels { get; set; }
    public List<OrientRecord> Records { get; set; }
    public DateTime Saved { get; set; }
}
