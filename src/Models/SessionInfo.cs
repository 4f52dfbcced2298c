/*
 * Stored session summary that keeps its times and trigger settings as text. DisplayName joins the
 * name and the sample count. IsComplete becomes true once EndedAt holds any non-empty text.
 */
namespace DC100WinUI3.Models;

public sealed class SessionInfo
{
    public string SessionId { get; set; } = "";
    public string SessionName { get; set; } = "";
    public string StartedAt { get; set; } = "";
    public string? EndedAt { get; set; }
    public int SampleCount { get; set; }
    public string TriggerMode { get; set; } = "";
    public string TriggerOperator { get; set; } = "";
    public double ThresholdValue { get; set; }
    public double LowerLimit { get; set; }
    public double UpperLimit { get; set; }

    public string DisplayName => $"{SessionName}  |  {SampleCount}点";
    public bool IsComplete => !string.IsNullOrEmpty(EndedAt);
}
