/*
 * Converts a device timestamp relative to an origin into elapsed milliseconds, or into seconds
 * with sampleIndex steps added.
 */
namespace DC100WinUI3.Models;

public static class SampleClock
{
    public static uint ElapsedMs(uint deviceTimestamp, uint originTimestamp)
    {
        return deviceTimestamp - originTimestamp;
    }

    public static double Seconds(
        uint deviceTimestamp,
        uint originTimestamp,
        int sampleIndex,
        int sampleStepMs)
    {
        // A step below 1 is treated as 1 ms.
        long totalMs = ElapsedMs(deviceTimestamp, originTimestamp) +
                       (long)sampleIndex * Math.Max(1, sampleStepMs);
        return totalMs / 1000.0;
    }
}
