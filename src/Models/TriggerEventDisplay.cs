/*
 * Precomputes the row texts and brush for one trigger event at construction. Times appear as
 * mm:ss.fff, the duration in whole milliseconds, and still-active events get their own label and
 * color.
 */
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace DC100WinUI3.Models;

public sealed class TriggerEventDisplay
{
    public int Index { get; }
    public string StartTimeText { get; }
    public string EndTimeText { get; }
    public string DurationText { get; }
    public SolidColorBrush RowColor { get; }
    public double StartTime { get; }
    public double? EndTime { get; }

    public TriggerEventDisplay(int index, TriggerEvent evt)
    {
        Index = index;
        StartTimeText = FormatTime(evt.StartTime);
        EndTimeText = evt.EndTime is null ? "触发中" : FormatTime(evt.EndTime.Value);
        // An open event uses its start as its end, so it shows 0 ms. Negative spans are clamped to
        // 0.
        double end = evt.EndTime ?? evt.StartTime;
        int durationMs = (int)Math.Max(0, (end - evt.StartTime) * 1000);
        DurationText = $"{durationMs} ms";
        RowColor = evt.EndTime is null
            ? new SolidColorBrush(Color.FromArgb(255, 255, 194, 170))
            : new SolidColorBrush(Color.FromArgb(255, 171, 194, 219));
        StartTime = evt.StartTime;
        EndTime = evt.EndTime;
    }

    private static string FormatTime(double seconds)
    {
        // The cast truncates toward zero. For example, 75.4321 s gives 75432 ms, which shows as
        // 01:15.432.
        int totalMs = (int)(seconds * 1000);
        int minutes = totalMs / 60000;
        int secs = (totalMs % 60000) / 1000;
        int ms = totalMs % 1000;
        return $"{minutes:D2}:{secs:D2}.{ms:D3}";
    }
}
