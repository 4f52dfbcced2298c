/*
 * Checks point decimation and the wrap-around handling of the sample clock's device counter.
 */
using DC100WinUI3.Models;

namespace DC100WinUI3.Tests;

public class ModelTests
{
    [Fact]
    public void LttbKeepsTheEndsAndALoneSpike()
    {
        // A thousand flat points 1 ms apart, with a single 50 spike at index 437.
        var source = Enumerable.Range(0, 1000).Select(i => new CurrentPoint(i * 0.001, i == 437 ? 50 : 1)).ToList();
        var sampled = PointDecimator.Decimate(source, 0, source.Count, 20);
        Assert.Equal(20, sampled.Length);
        Assert.Equal(source[0], sampled[0]);
        Assert.Equal(source[^1], sampled[^1]);
        Assert.Contains(source[437], sampled);
    }

    [Fact]
    public void DecimateCopiesARangeThatFitsAndRejectsAThresholdUnderThree()
    {
        var source = Enumerable.Range(0, 10).Select(i => new CurrentPoint(i, i)).ToList();
        // Five points with a threshold of five fit as they are, so items 2 to 6 come back
        // unchanged.
        Assert.Equal(source.Skip(2).Take(5), PointDecimator.Decimate(source, 2, 5, 5));
        Assert.Throws<ArgumentOutOfRangeException>(() => PointDecimator.Decimate(source, 0, 10, 2));
    }

    [Fact]
    public void SampleClockRunsAcrossTheCounterRollover()
    {
        // Going from uint.MaxValue − 999 to 1000 spans 2000 counts after the wrap. The expected
        // 2.03 equals 2000 ms plus 3 × 10 ms, expressed in seconds.
        Assert.Equal(2.03, SampleClock.Seconds(1000, uint.MaxValue - 999, 3, 10), 9);
    }
}
