/*
 * Trigger settings that default to an outside-window trigger between 0.1 and 3.5. Clone copies all
 * five properties, so changes to the copy leave the original untouched.
 */
namespace DC100WinUI3.Models;

public sealed class TriggerConfig
{
    public TriggerMode Mode { get; set; } = TriggerMode.WindowOutside;
    public double Threshold { get; set; } = 0.1;
    public ThresholdOperator Operator { get; set; } = ThresholdOperator.GreaterThan;
    public double LowerLimitLine { get; set; } = 0.1;
    public double UpperLimitLine { get; set; } = 3.5;

    public TriggerConfig Clone() => new()
    {
        Mode = Mode,
        Operator = Operator,
        Threshold = Threshold,
        LowerLimitLine = LowerLimitLine,
        UpperLimitLine = UpperLimitLine
    };
}
