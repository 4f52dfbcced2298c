/*
 * Turns trigger mode, threshold operator and downsampling mode values into fixed display labels,
 * and integer rates into Hz or kHz text, for one-way XAML bindings. ConvertBack throws, so two-way
 * bindings on this converter fail.
 */
using Microsoft.UI.Xaml.Data;
using DC100WinUI3.Models;

namespace DC100WinUI3.Converters;

public sealed class EnumToLabelConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // An enum value without a label falls back to its ToString name, and null gives an empty
        // string. kHz uses integer division, so 1500 shows as 1kHz and 999 as 999Hz.
        return value switch
        {
            TriggerMode mode => mode switch
            {
                TriggerMode.Threshold => "阈值",
                TriggerMode.WindowInside => "窗口内",
                TriggerMode.WindowOutside => "窗口外",
                _ => value.ToString()
            },
            ThresholdOperator op => op switch
            {
                ThresholdOperator.GreaterThan => "大于 (>)",
                ThresholdOperator.LessThan => "小于 (<)",
                ThresholdOperator.Equal => "等于 (=)",
                _ => value.ToString()
            },
            DownsamplingMode mode => mode switch
            {
                DownsamplingMode.Decimation => "抽取",
                DownsamplingMode.MovingAverage => "平均",
                DownsamplingMode.Rms => "均方根",
                _ => value.ToString()
            },
            int hz => hz >= 1000 ? $"{hz / 1000}kHz" : $"{hz}Hz",
            _ => value?.ToString() ?? string.Empty
        } ?? string.Empty;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
        => throw new NotSupportedException();
}
