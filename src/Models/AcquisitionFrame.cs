namespace DC100WinUI3.Models;

public sealed class AcquisitionFrame
{
    /// <summary>0 is the mA sensor, anything else the A sensor.</summary>
    public int CurrentSensor { get; set; }
    /// <summary>The meter's ms clock at the first sample; 0 when the meter has no clock.</summary>
    public uint DeviceTimestamp { get; set; }
    public int SampleIntervalMs { get; set; }
    public IReadOnlyList<double> Values { get; set; } = [];
}
