/*
 * Enumerations listing the acquisition trigger, phase, downsampling and Y-axis options.
 */
namespace DC100WinUI3.Models;

/// <summary>
/// No member has an explicit value, so each numbers from zero in declared order, and reordering
/// changes the underlying values.
/// </summary>
public enum ThresholdOperator { GreaterThan, LessThan, Equal }
public enum TriggerMode { Threshold, WindowInside, WindowOutside }
public enum AcquisitionPhase { Idle, Starting, Running, Stopping, Error }

/// <summary>채널 다운샘플링 설정.</summary>
public enum DownsamplingMode
{
    Decimation,
    MovingAverage,
    Rms,
}

public enum YAxisAutoMode
{
    Data,
    Trigger,
}
