/*
 * Trigger interval in seconds; a null EndTime marks one still active.
 */
namespace DC100WinUI3.Models;

public sealed class TriggerEvent
{
    public double StartTime { get; set; }
    public double? EndTime { get; set; }
}
