/*
 * Settings for the port, acquisition, axes and trigger; the five trigger fields copy their
 * defaults from a fresh TriggerConfig, so they follow that class's defaults.
 */
namespace DC100WinUI3.Models;

/// <summary>
/// settings.json. Each default is the view model's own, so a missing field leaves that setting as
/// it was.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Read only by the trigger property initializers below.
    /// </summary>
    private static readonly TriggerConfig TriggerDefaults = new();

    public string? SelectedPort { get; set; }
    /// <summary>
    /// SerialPortService sends this in START; at 10 Hz, 1000 / 10 gives a 100 ms sample interval.
    /// </summary>
    public int ReadRateHz { get; set; } = 10;
    /// <summary>
    /// Left at the enum's zero value, which the protocol sends as 0, decimation.
    /// </summary>
    public DownsamplingMode DownsamplingMode { get; set; }
    public bool AutoYAxis { get; set; } = true;
    public bool AutoXAxis { get; set; } = true;
    public bool PeakDownsampling { get; set; } = true;
    public int PeakPointCount { get; set; } = 1000;
    public double ManualYAxisMin { get; set; }
    public double ManualYAxisMax { get; set; } = 100;
    public TriggerMode TriggerMode { get; set; } = TriggerDefaults.Mode;
    public ThresholdOperator TriggerOperator { get; set; } = TriggerDefaults.Operator;
    public double TriggerThreshold { get; set; } = TriggerDefaults.Threshold;
    public double TriggerLower { get; set; } = TriggerDefaults.LowerLimitLine;
    public double TriggerUpper { get; set; } = TriggerDefaults.UpperLimitLine;
}
