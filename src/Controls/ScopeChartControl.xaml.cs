/*
 * Draws a current-versus-time trace in a Win2D canvas, with grid lines, dashed trigger lines, time
 * labels and a hover tooltip, and puts the Y labels in a separate XAML canvas. Bindable properties
 * supply the samples, trigger settings, Y range and run state; most changes invalidate the canvas,
 * and Y-range changes also rebuild the labels. Drawing and pointer handling pick the visible time
 * window the same way: a user-set view if there is one, else the last 2000 samples while running
 * with auto X axis, else all data. Drag pans, the wheel zooms and hover marks the nearest sample.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.Text;
using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;
using DC100WinUI3.Models;

namespace DC100WinUI3.Controls;

public sealed partial class ScopeChartControl : UserControl
{
    /// <summary>
    /// Calls are dropped at compile time in builds without the DEBUG symbol, and the body is empty,
    /// so logging has no effect in any build.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Log(string message)
    {
    }
    /// <summary>
    /// Samples the trace is drawn from. The binary searches rely on ascending Time order, and the
    /// view logic takes the first and last entries as the data bounds.
    /// </summary>
    public static readonly DependencyProperty PointsProperty =
        DependencyProperty.Register(nameof(Points), typeof(IReadOnlyList<CurrentPoint>), typeof(ScopeChartControl),
            new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty TriggerConfigProperty =
        DependencyProperty.Register(nameof(TriggerConfig), typeof(TriggerConfig), typeof(ScopeChartControl),
            new PropertyMetadata(null, OnChartPropertyChanged));

    public static readonly DependencyProperty TriggerEventsProperty =
        DependencyProperty.Register(nameof(TriggerEvents), typeof(IReadOnlyList<TriggerEvent>), typeof(ScopeChartControl),
            new PropertyMetadata(null, OnChartPropertyChanged));

    /// <summary>
    /// A non-finite bound is replaced by 0 or 100 when drawing, and a range of zero or less is
    /// treated as 1.
    /// </summary>
    public static readonly DependencyProperty YAxisMinProperty =
        DependencyProperty.Register(nameof(YAxisMin), typeof(double), typeof(ScopeChartControl),
            new PropertyMetadata(0.0, OnChartPropertyChanged));

    public static readonly DependencyProperty YAxisMaxProperty =
        DependencyProperty.Register(nameof(YAxisMax), typeof(double), typeof(ScopeChartControl),
            new PropertyMetadata(100.0, OnChartPropertyChanged));

    public static readonly DependencyProperty CurrentUnitProperty =
        DependencyProperty.Register(nameof(CurrentUnit), typeof(string), typeof(ScopeChartControl),
            new PropertyMetadata("A"));

    /// <summary>
    /// While true, decimation is skipped and the newest samples can be auto-followed. Switching it
    /// to false clears any user-set view.
    /// </summary>
    public static readonly DependencyProperty IsRunningProperty =
        DependencyProperty.Register(nameof(IsRunning), typeof(bool), typeof(ScopeChartControl),
            new PropertyMetadata(false, OnChartPropertyChanged));

    /// <summary>
    /// Turning this on discards any user pan or zoom, so the automatic window applies again.
    /// </summary>
    public static readonly DependencyProperty AutoXAxisProperty =
        DependencyProperty.Register(nameof(AutoXAxis), typeof(bool), typeof(ScopeChartControl),
            new PropertyMetadata(true, OnChartPropertyChanged));

    /// <summary>
    /// Applies only while stopped, and only once the visible span holds more than twice
    /// PeakPointCount samples.
    /// </summary>
    public static readonly DependencyProperty PeakDownsamplingProperty =
        DependencyProperty.Register(nameof(PeakDownsampling), typeof(bool), typeof(ScopeChartControl),
            new PropertyMetadata(false, OnChartPropertyChanged));

    /// <summary>
    /// Target count passed to PointDecimator. Values below 3 are raised to 3.
    /// </summary>
    public static readonly DependencyProperty PeakPointCountProperty =
        DependencyProperty.Register(nameof(PeakPointCount), typeof(int), typeof(ScopeChartControl),
            new PropertyMetadata(1000, OnChartPropertyChanged));

    /// <summary>
    /// Insets of the plot area inside the canvas. The bottom inset leaves room for the time labels,
    /// and the same values place the XAML Y labels at the grid lines' heights.
    /// </summary>
    private const float LeftPadding = 8f;
    private const float RightPadding = 8f;
    private const float TopPadding = 8f;
    private const float BottomPadding = 24f;
    /// <summary>
    /// Number of grid intervals. GridLineCount + 1 lines and labels run from max at the top to min
    /// at the bottom.
    /// </summary>
    private const int GridLineCount = 5;

    /// <summary>
    /// Pan state taken at pointer press: the press X position and the window in view then. Each
    /// move offsets from this start instead of adding up small steps.
    /// </summary>
    private bool _dragging;
    private double _dragStartX;
    private double _dragTimeMin;
    private double _dragTimeMax;

    /// <summary>
    /// User-chosen time window, NaN when there is none. It is honored only while _userScrolled is
    /// true.
    /// </summary>
    private double _viewTimeMin = double.NaN;
    private double _viewTimeMax = double.NaN;
    private bool _userScrolled;
    /// <summary>
    /// Index into Points, never into the decimated list, of the hovered sample; -1 means none.
    /// </summary>
    private int _hoverIdx = -1;
    /// <summary>
    /// Y bounds last used to build the XAML labels. The initial NaN forces the first rebuild.
    /// </summary>
    private double _lastYMin = double.NaN;
    private double _lastYMax = double.NaN;

    /// <summary>
    /// Last decimation result, keyed by the source list reference, the visible index range and the
    /// limit.
    /// </summary>
    private object? _decimatedSource;
    private CurrentPoint[]? _decimatedPoints;
    private int _decimatedStart = -1;
    private int _decimatedEnd = -1;
    private int _decimatedCount = -1;

    /// <summary>
    /// Loaded builds the Y labels once a layout height exists. SizeChanged redraws both the canvas
    /// and the labels, because label positions depend on height.
    /// </summary>
    public ScopeChartControl()
    {
        InitializeComponent();
        Log("ScopeChartControl constructor start");
        Loaded += (_, _) => { Log("ScopeChartControl Loaded"); DrawYAxis(); };
        Unloaded += OnUnloaded;
        SizeChanged += (_, _) => { ChartCanvas.Invalidate(); DrawYAxis(); };
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        PointerWheelChanged += OnPointerWheelChanged;
        PointerExited += OnPointerExited;
        Log("ScopeChartControl constructor end");
    }

    /// <summary>
    /// Runs once because it unhooks itself. It detaches the canvas Draw handler and removes the
    /// Win2D canvas from the visual tree, which lets its device resources be released.
    /// App.ScopeChart is cleared only if it still refers to this instance.
    /// </summary>
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        Unloaded -= OnUnloaded;
        ChartCanvas.Draw -= ChartCanvas_Draw;
        ChartCanvas.RemoveFromVisualTree();
        if (App.ScopeChart == this) App.ScopeChart = null;
    }

    public IReadOnlyList<CurrentPoint>? Points
    {
        get => (IReadOnlyList<CurrentPoint>?)GetValue(PointsProperty);
        set => SetValue(PointsProperty, value);
    }

    public TriggerConfig? TriggerConfig
    {
        get => (TriggerConfig?)GetValue(TriggerConfigProperty);
        set => SetValue(TriggerConfigProperty, value);
    }

    public IReadOnlyList<TriggerEvent>? TriggerEvents
    {
        get => (IReadOnlyList<TriggerEvent>?)GetValue(TriggerEventsProperty);
        set => SetValue(TriggerEventsProperty, value);
    }

    public double YAxisMin
    {
        get => (double)GetValue(YAxisMinProperty);
        set => SetValue(YAxisMinProperty, value);
    }

    public double YAxisMax
    {
        get => (double)GetValue(YAxisMaxProperty);
        set => SetValue(YAxisMaxProperty, value);
    }

    public string CurrentUnit
    {
        get => (string)GetValue(CurrentUnitProperty);
        set => SetValue(CurrentUnitProperty, value);
    }

    public bool IsRunning
    {
        get => (bool)GetValue(IsRunningProperty);
        set => SetValue(IsRunningProperty, value);
    }

    public bool AutoXAxis
    {
        get => (bool)GetValue(AutoXAxisProperty);
        set => SetValue(AutoXAxisProperty, value);
    }

    public bool PeakDownsampling
    {
        get => (bool)GetValue(PeakDownsamplingProperty);
        set => SetValue(PeakDownsamplingProperty, value);
    }

    public int PeakPointCount
    {
        get => (int)GetValue(PeakPointCountProperty);
        set => SetValue(PeakPointCountProperty, value);
    }

    /// <summary>
    /// Returns null when no reduction is worthwhile, and the caller then draws the raw list. The
    /// visible range [start, end) comes from the two binary searches. With PeakPointCount 1000,
    /// 2500 visible samples exceed 2000, so Decimate runs over them; 1800 visible samples return
    /// null.
    /// </summary>
    private IReadOnlyList<CurrentPoint>? GetDecimatedPoints(IReadOnlyList<CurrentPoint> points, double timeMin, double timeMax)
    {
        var limit = Math.Max(3, PeakPointCount);
        var start = LowerBoundTime(points, timeMin);
        var end = UpperBoundTime(points, timeMax);
        var total = end - start;

        if (total <= limit * 2)
            return null;

        // The same list instance, visible range and limit reuse the previous array, so a redraw
        // with an unchanged view doesn't decimate again.
        if (ReferenceEquals(_decimatedSource, points)
            && _decimatedStart == start
            && _decimatedEnd == end
            && _decimatedCount == limit)
        {
            return _decimatedPoints;
        }

        var result = PointDecimator.Decimate(points, start, total, limit);
        _decimatedSource = points;
        _decimatedStart = start;
        _decimatedEnd = end;
        _decimatedCount = limit;
        _decimatedPoints = result;
        return result;
    }

    /// <summary>
    /// First index whose Time is not below time, or Count if there is none. With times 0,1,2,3,
    /// time 1 gives 1 and time 1.5 gives 2.
    /// </summary>
    private static int LowerBoundTime(IReadOnlyList<CurrentPoint> points, double time)
    {
        var low = 0;
        var high = points.Count;
        while (low < high)
        {
            var mid = low + (high - low) / 2;
            if (points[mid].Time < time)
                low = mid + 1;
            else
                high = mid;
        }
        return low;
    }

    /// <summary>
    /// First index whose Time exceeds time, used as an exclusive end. With times 0,1,2,3, time 2
    /// gives 3. The range from LowerBoundTime(1) to here is then indices 1 and 2, so both time ends
    /// are included.
    /// </summary>
    private static int UpperBoundTime(IReadOnlyList<CurrentPoint> points, double time)
    {
        var low = 0;
        var high = points.Count;
        while (low < high)
        {
            var mid = low + (high - low) / 2;
            if (points[mid].Time <= time)
                low = mid + 1;
            else
                high = mid;
        }
        return low;
    }

    /// <summary>
    /// Renders the chart offscreen into a bitmap wider than the canvas, so the Y labels, which are
    /// XAML elements on screen, get painted into the image. Returns null if the canvas is under 20
    /// px in either dimension. The PNG goes to a uniquely named temp file, which is read back as
    /// bytes and deleted.
    /// </summary>
    public async Task<byte[]?> CaptureChartBytesAsync()
    {
        var width = (float)ChartCanvas.ActualWidth;
        var height = (float)ChartCanvas.ActualHeight;
        if (width < 20 || height < 20) return null;

        // 加上 Y 轴文字区域（40px）+ 左边距，确保标签不被裁剪
        const float yAxisText = 40f;
        const float yAxisArea = 52f; // yAxisText + leftPadding(8) + 4px 余量
        var totalWidth = width + yAxisText + 4; // 追加 Y 轴文字 + 4px 尾部余量

        var tempPath = Path.Combine(Path.GetTempPath(), $"dc100_chart_{Guid.NewGuid()}.png");

        using var target = new CanvasRenderTarget(ChartCanvas, totalWidth, height);
        using (var ds = target.CreateDrawingSession())
        {
            var min = double.IsFinite(YAxisMin) ? YAxisMin : 0d;
            var max = double.IsFinite(YAxisMax) ? YAxisMax : 100d;
            var range = max - min;
            if (range <= 0) range = 1;

            // This equals the on-screen plot width: a 600 px canvas gives totalWidth 644 and drawW
            // 644 − 52 − 8 = 584 = 600 − 8 − 8. The trace therefore scales exactly as displayed,
            // only shifted right.
            var drawW = totalWidth - yAxisArea - RightPadding;
            var drawH = height - TopPadding - BottomPadding;

            // The on-screen draw clears to transparent, but the image gets an opaque background.
            ds.Clear(Color.FromArgb(255, 6, 11, 18));

            // The layer clips the grid, trigger lines and trace to the shifted plot rectangle. The
            // labels come after it so they lie outside the clip.
            using (ds.CreateLayer(1f, new Rect(yAxisArea, TopPadding, drawW, drawH)))
            {
                var gridColor = Color.FromArgb(61, 70, 111, 132);
                for (var i = 0; i <= GridLineCount; i++)
                {
                    var y = TopPadding + drawH * i / GridLineCount;
                    ds.DrawLine(yAxisArea, y, totalWidth - RightPadding, y, gridColor, 1f);
                }

                DrawTriggerLines(ds, min, range, drawW, drawH, height, yAxisArea);
                DrawWaveform(ChartCanvas, ds, min, range, totalWidth, drawW, drawH, height, yAxisArea);
            }

            DrawYAxisText(ds, min, max, height, drawH);
            DrawXAxisLabels(ds, drawW, height, yAxisArea, totalWidth);
        }

        using (var fs = File.Create(tempPath))
        {
            await target.SaveAsync(fs.AsRandomAccessStream(), CanvasBitmapFileFormat.Png).AsTask();
        }

        var bytes = File.ReadAllBytes(tempPath);
        File.Delete(tempPath);
        return bytes;
    }

    /// <summary>
    /// Sets an explicit window and marks it user-chosen. Drawing, hover and pan then use it until
    /// AutoXAxis turns on, IsRunning turns off, or the pointer leaves while running. The bounds are
    /// used as given.
    /// </summary>
    public void FocusTimeRange(double start, double end)
    {
        _viewTimeMin = start;
        _viewTimeMax = end;
        _userScrolled = true;
        ChartCanvas.Invalidate();
    }

    /// <summary>
    /// The user view is discarded before the invalidate, so the redraw that follows already uses
    /// the automatic window.
    /// </summary>
    private static void OnChartPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScopeChartControl chart) return;

        if (e.Property == AutoXAxisProperty && chart.AutoXAxis
            || e.Property == IsRunningProperty && !chart.IsRunning)
        {
            chart._userScrolled = false;
            chart._viewTimeMin = double.NaN;
            chart._viewTimeMax = double.NaN;
        }

        chart.ChartCanvas.Invalidate();

        // Labels are rebuilt on the first pass, or when a Y bound moved more than 0.0001 since the
        // last rebuild. A Points change with unchanged bounds leaves them alone.
        if (e.Property == YAxisMinProperty || e.Property == YAxisMaxProperty || e.Property == CurrentUnitProperty || e.Property == PointsProperty)
        {
            var min = chart.YAxisMin;
            var max = chart.YAxisMax;
            if (!double.IsFinite(chart._lastYMin) || Math.Abs(min - chart._lastYMin) > 0.0001 || Math.Abs(max - chart._lastYMax) > 0.0001)
            {
                chart._lastYMin = min;
                chart._lastYMax = max;
                chart.DrawYAxis();
            }
        }
    }

    /// <summary>
    /// Rebuilds the Y labels as TextBlocks at the grid-line heights. Before layout the height falls
    /// back to 300, and under 40 px no labels are made.
    /// </summary>
    private void DrawYAxis()
    {
        YAxisCanvas.Children.Clear();
        var min = double.IsFinite(YAxisMin) ? YAxisMin : 0d;
        var max = double.IsFinite(YAxisMax) ? YAxisMax : 100d;
        var range = max - min;
        if (range <= 0) range = 1;

        var height = YAxisCanvas.ActualHeight > 0 ? YAxisCanvas.ActualHeight : 300;
        if (height < 40) return;

        var drawHeight = height - TopPadding - BottomPadding;
        if (drawHeight <= 0) return;

        var labelStep = range / GridLineCount;
        // Decimal places follow the label step. Range 100 gives step 20 and 0 decimals, range 0.5
        // gives step 0.1 and 1 decimal, and range 0.02 gives step 0.004 and 3 decimals.
        var decimalPlaces = labelStep >= 1 ? 0 : labelStep >= 0.1 ? 1 : labelStep >= 0.01 ? 2 : labelStep >= 0.001 ? 3 : labelStep >= 0.0001 ? 4 : 5;

        for (var i = 0; i <= GridLineCount; i++)
        {
            // Labels go from top to bottom; with min 0 and max 100 they read 100, 80, 60, 40, 20,
            // 0.
            var value = max - range * i / GridLineCount;
            var py = TopPadding + drawHeight * i / GridLineCount;

            var text = new TextBlock
            {
                Text = value.ToString($"F{decimalPlaces}"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromArgb(153, 120, 148, 179)),
                HorizontalTextAlignment = TextAlignment.Right,
                Width = 40
            };
            Canvas.SetTop(text, py - 8);
            Canvas.SetLeft(text, 0);
            YAxisCanvas.Children.Add(text);
        }
    }

    /// <summary>
    /// Grid, trigger lines and trace are clipped to the plot rectangle. Time labels and the hover
    /// marker are drawn afterwards without the clip.
    /// </summary>
    private void ChartCanvas_Draw(CanvasControl sender, CanvasDrawEventArgs args)
    {
        var ds = args.DrawingSession;
        var width = (float)ChartCanvas.ActualWidth;
        var height = (float)ChartCanvas.ActualHeight;

        var points = Points;
        var pointCount = points?.Count ?? 0;

        // Clearing before the size checks means an early return leaves an empty canvas, not the
        // previous frame.
        ds.Clear(Colors.Transparent);

        if (width < 20 || height < 20)
        {
            return;
        }

        var min = double.IsFinite(YAxisMin) ? YAxisMin : 0d;
        var max = double.IsFinite(YAxisMax) ? YAxisMax : 100d;
        var range = max - min;
        if (range <= 0) range = 1;

        var drawWidth = width - LeftPadding - RightPadding;
        var drawHeight = height - TopPadding - BottomPadding;
        if (drawWidth <= 0 || drawHeight <= 0) return;

        var clipRect = new Rect(LeftPadding, TopPadding, drawWidth, drawHeight);
        using (ds.CreateLayer(1f, clipRect))
        {
            var gridColor = Color.FromArgb(61, 70, 111, 132);
            for (var i = 0; i <= GridLineCount; i++)
            {
                var y = TopPadding + drawHeight * i / GridLineCount;
                ds.DrawLine(LeftPadding, y, width - RightPadding, y, gridColor, 1f);
            }

            DrawTriggerLines(ds, min, range, drawWidth, drawHeight, height, LeftPadding);
            DrawWaveform(sender, ds, min, range, width, drawWidth, drawHeight, height, LeftPadding);
        }

        DrawXAxisLabels(ds, drawWidth, height);

        // The marker repeats the window selection so it lands on the drawn trace. _hoverIdx is
        // checked against the current count because Points may have shrunk since it was set.
        if (_hoverIdx >= 0 && points != null && _hoverIdx < pointCount)
        {
            var pt = points[_hoverIdx];
            var timeMin = points[0].Time;
            var timeMax = points[^1].Time;
            if (_userScrolled && double.IsFinite(_viewTimeMin))
            {
                timeMin = _viewTimeMin;
                timeMax = _viewTimeMax;
            }
            else if (AutoXAxis && IsRunning && pointCount > 2000)
            {
                // points[^2000] is the 2000th sample from the end, so only the newest 2000 are
                // shown and the right edge stays on the newest one.
                timeMin = points[^2000].Time;
            }

            var timeRange = timeMax - timeMin;
            if (timeRange <= 0) timeRange = 1;

            var px = LeftPadding + (float)((pt.Time - timeMin) / timeRange) * drawWidth;
            var py = ValueToY(pt.Value, min, range, drawHeight, height);

            if (float.IsFinite(px) && float.IsFinite(py))
            {
                ds.FillCircle(px, py, 4f, Color.FromArgb(255, 126, 249, 211));
                ds.DrawCircle(px, py, 4f, Colors.White, 1f);

                var tooltipText = $"{pt.Time:F2}s  {pt.Value:F3}";
                var tooltipFormat = new CanvasTextFormat { FontSize = 10, HorizontalAlignment = CanvasHorizontalAlignment.Left, VerticalAlignment = CanvasVerticalAlignment.Center };
                var tooltipX = px + 8;
                var tooltipY = py - 6;
                // The tooltip flips to the left of the marker when it would come within 120 px of
                // the right edge. It moves below the marker when it would sit closer than 18 px to
                // the top.
                if (tooltipX + 120 > width) tooltipX = px - 120;
                if (tooltipY < 18) tooltipY = py + 16;

                ds.FillRectangle(tooltipX, tooltipY - 14, 110, 14, Color.FromArgb(238, 6, 12, 20));
                ds.DrawText(tooltipText, tooltipX + 3, tooltipY, Color.FromArgb(255, 224, 245, 224), tooltipFormat);
            }
        }
    }

    /// <summary>
    /// Draws five labels at 0, ¼, ½, ¾ and the full plot width, aligned left, center or right so
    /// the end labels stay inside. A 10–30 s window reads 10.0s, 15.0s, 20.0s, 25.0s, 30.0s.
    /// Nothing is drawn for fewer than two samples or an empty window.
    /// </summary>
    private void DrawXAxisLabels(CanvasDrawingSession ds, float drawWidth, float height,
        float leftPadding = LeftPadding, float totalWidth = 0)
    {
        var points = Points;
        if (points == null || points.Count < 2) return;

        var timeMin = points[0].Time;
        var timeMax = points[^1].Time;
        if (_userScrolled && double.IsFinite(_viewTimeMin))
        {
            timeMin = _viewTimeMin;
            timeMax = _viewTimeMax;
        }
        else if (AutoXAxis && IsRunning && points.Count > 2000)
        {
            timeMin = points[^2000].Time;
        }

        var range = timeMax - timeMin;
        if (range <= 0) return;

        var textColor = Color.FromArgb(153, 120, 148, 179);
        for (var i = 0; i <= 4; i++)
        {
            var t = timeMin + range * i / 4.0;
            var format = new CanvasTextFormat
            {
                FontSize = 10,
                HorizontalAlignment = i == 0 ? CanvasHorizontalAlignment.Left
                    : i == 4 ? CanvasHorizontalAlignment.Right
                    : CanvasHorizontalAlignment.Center,
                VerticalAlignment = CanvasVerticalAlignment.Top
            };
            var x = leftPadding + (i / 4f) * drawWidth;
            var y = height - BottomPadding + 4;
            ds.DrawText($"{t:F1}s", x, y, textColor, format);
        }
    }

    /// <summary>
    /// Offscreen counterpart of DrawYAxis with the same values and decimals. Each label is
    /// right-aligned to end at x = 40 and bottom-aligned on its grid line's y.
    /// </summary>
    private void DrawYAxisText(CanvasDrawingSession ds, double min, double max, float height, float drawHeight)
    {
        var range = max - min;
        if (range <= 0) range = 1;

        var labelStep = range / GridLineCount;
        var decimalPlaces = labelStep >= 1 ? 0 : labelStep >= 0.1 ? 1 : labelStep >= 0.01 ? 2 : labelStep >= 0.001 ? 3 : labelStep >= 0.0001 ? 4 : 5;

        var textColor = Color.FromArgb(153, 120, 148, 179);
        var format = new CanvasTextFormat { FontSize = 10, HorizontalAlignment = CanvasHorizontalAlignment.Right, VerticalAlignment = CanvasVerticalAlignment.Bottom };

        for (var i = 0; i <= GridLineCount; i++)
        {
            var value = max - range * i / GridLineCount;
            var py = TopPadding + drawHeight * i / GridLineCount;
            ds.DrawText(value.ToString($"F{decimalPlaces}"), 40f, py, textColor, format);
        }
    }

    private void DrawTriggerLines(CanvasDrawingSession ds, double min, double range, float drawWidth, float drawHeight, float height, float leftPadding = LeftPadding)
    {
        // A null config is drawn as a default TriggerConfig. Any mode other than Threshold draws
        // both limit lines.
        var trigger = TriggerConfig ?? new TriggerConfig();
        var upperColor = Color.FromArgb(255, 255, 138, 95);
        var lowerColor = Color.FromArgb(255, 98, 185, 255);

        if (trigger.Mode == TriggerMode.Threshold)
        {
            // A value outside the Y range maps to a y outside the plot, where the caller's clip
            // layer hides it. Only non-finite results are skipped.
            var y = ValueToY(trigger.Threshold, min, range, drawHeight, height);
            if (float.IsFinite(y))
            {
                DrawDashedLine(ds, leftPadding, y, leftPadding + drawWidth, y, upperColor, 1.5f);
            }
        }
        else
        {
            var yUpper = ValueToY(trigger.UpperLimitLine, min, range, drawHeight, height);
            var yLower = ValueToY(trigger.LowerLimitLine, min, range, drawHeight, height);
            if (float.IsFinite(yUpper))
            {
                DrawDashedLine(ds, leftPadding, yUpper, leftPadding + drawWidth, yUpper, upperColor, 1.5f);
            }
            if (float.IsFinite(yLower))
            {
                DrawDashedLine(ds, leftPadding, yLower, leftPadding + drawWidth, yLower, lowerColor, 1.5f);
            }
        }
    }

    /// <summary>
    /// Builds one open path through the samples and strokes it antialiased at 1.5 px. When stopped
    /// with peak downsampling on, the decimated list replaces the raw one. Nothing is drawn for
    /// fewer than two samples, or if no sample maps to finite coordinates.
    /// </summary>
    private void DrawWaveform(CanvasControl sender, CanvasDrawingSession ds, double min, double range, float width, float drawWidth, float drawHeight, float height, float leftPadding = LeftPadding)
    {
        var points = Points;
        if (points == null || points.Count < 2) return;

        var timeMin = points[0].Time;
        var timeMax = points[^1].Time;
        if (_userScrolled && double.IsFinite(_viewTimeMin))
        {
            timeMin = _viewTimeMin;
            timeMax = _viewTimeMax;
        }
        else if (AutoXAxis && IsRunning && points.Count > 2000)
        {
            timeMin = points[^2000].Time;
        }

        var timeRange = timeMax - timeMin;
        // A zero-length window, such as all samples at one time, is treated as 1 s so the x
        // mapping stays finite.
        if (timeRange <= 0) timeRange = 1;

        IReadOnlyList<CurrentPoint> drawPoints = points;
        if (PeakDownsampling && !IsRunning)
        {
            var decimated = GetDecimatedPoints(points, timeMin, timeMax);
            if (decimated != null)
                drawPoints = decimated;
        }

        using var builder = new Microsoft.Graphics.Canvas.Geometry.CanvasPathBuilder(sender);
        var started = false;

        // Every sample is added, even those outside the window, because the clip layer hides what
        // falls past the plot. Skipped non-finite points leave no gap; the line joins their
        // neighbours.
        for (var i = 0; i < drawPoints.Count; i++)
        {
            var p = drawPoints[i];
            var px = leftPadding + (float)((p.Time - timeMin) / timeRange) * drawWidth;
            var py = ValueToY(p.Value, min, range, drawHeight, height);

            if (float.IsFinite(px) && float.IsFinite(py))
            {
                if (!started)
                {
                    builder.BeginFigure(px, py);
                    started = true;
                }
                else
                {
                    builder.AddLine(px, py);
                }
            }
        }

        if (!started) return;
        builder.EndFigure(Microsoft.Graphics.Canvas.Geometry.CanvasFigureLoop.Open);

        using var geometry = Microsoft.Graphics.Canvas.Geometry.CanvasGeometry.CreatePath(builder);
        // The antialias mode is restored in finally so the rest of the session keeps it even if
        // drawing throws.
        var previousAntialiasing = ds.Antialiasing;
        ds.Antialiasing = CanvasAntialiasing.Antialiased;
        try
        {
            ds.DrawGeometry(geometry, Color.FromArgb(255, 126, 249, 211), strokeWidth: 1.5f);
        }
        finally
        {
            ds.Antialiasing = previousAntialiasing;
        }
    }

    /// <summary>
    /// Maps a value to canvas y, with min at the plot bottom and min + range at the top. With min
    /// 0, range 100 and drawHeight 200, value 25 gives 8 + 0.75 × 200 = 158.
    /// </summary>
    private static float ValueToY(double value, double min, double range, float drawHeight, float height)
    {
        var normalized = (value - min) / range;
        return TopPadding + (float)(1.0 - normalized) * drawHeight;
    }

    /// <summary>
    /// Walks the segment in alternating 6 px dashes and 4 px gaps, cutting the last piece at the
    /// end. A 15 px line gets dashes over 0–6 and 10–15; a zero-length line draws nothing.
    /// </summary>
    private static void DrawDashedLine(CanvasDrawingSession ds, float x1, float y1, float x2, float y2, Color color, float strokeWidth)
    {
        var dx = x2 - x1;
        var dy = y2 - y1;
        var length = (float)Math.Sqrt(dx * dx + dy * dy);
        if (length <= 0) return;

        var dashX = dx / length;
        var dashY = dy / length;
        var pos = 0f;
        var isSolid = true;

        while (pos < length)
        {
            var segLen = isSolid ? 6f : 4f;
            var end = Math.Min(pos + segLen, length);
            if (isSolid)
            {
                var sx = x1 + dashX * pos;
                var sy = y1 + dashY * pos;
                var ex = x1 + dashX * end;
                var ey = y1 + dashY * end;
                ds.DrawLine(sx, sy, ex, ey, color, strokeWidth);
            }
            pos = end;
            isSolid = !isSolid;
        }
    }

    /// <summary>
    /// Starts a pan by recording the press X and the window in view, chosen as in drawing.
    /// Capturing the pointer keeps moves and the release arriving outside the canvas. With fewer
    /// than two samples the previous drag window stays.
    /// </summary>
    private void OnPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(ChartCanvas);
        _dragging = true;
        _dragStartX = point.Position.X;
        var points = Points;
        if (points != null && points.Count >= 2)
        {
            _dragTimeMin = points[0].Time;
            _dragTimeMax = points[^1].Time;
            if (_userScrolled && double.IsFinite(_viewTimeMin))
            {
                _dragTimeMin = _viewTimeMin;
                _dragTimeMax = _viewTimeMax;
            }
            else if (AutoXAxis && IsRunning && points.Count > 2000)
            {
                _dragTimeMin = points[^2000].Time;
            }
        }
        ChartCanvas.CapturePointer(e.Pointer);
    }

    private void OnPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(ChartCanvas);
        var points = Points;

        if (_dragging)
        {
            // xToTime is pixels per second. With drawWidth 500 and a 10 s window it is 50, so a
            // 100 px drag to the right gives 2 s and shifts the window 2 s earlier: the content
            // follows the pointer.
            var deltaX = point.Position.X - _dragStartX;
            var width = (float)ChartCanvas.ActualWidth;
            var drawWidth = width - LeftPadding - RightPadding;
            if (drawWidth <= 0) return;
            var timeRange = _dragTimeMax - _dragTimeMin;
            var xToTime = drawWidth / timeRange;
            var dragTimeDelta = deltaX / xToTime;

            var viewMin = _dragTimeMin - dragTimeDelta;
            var viewMax = _dragTimeMax - dragTimeDelta;

            if (points != null && points.Count >= 2)
            {
                // The lower limit is the smaller of 0 and the first sample time, so panning can
                // reach time 0. Both clamps keep the window width, except when the window is wider
                // than the data: then the left edge is pinned to dataMin and the window narrows.
                var dataMin = Math.Min(0d, points[0].Time);
                var dataMax = points[^1].Time;
                if (viewMin < dataMin)
                {
                    viewMax = dataMin + (_dragTimeMax - _dragTimeMin);
                    viewMin = dataMin;
                }
                if (viewMax > dataMax)
                {
                    viewMin = dataMax - (_dragTimeMax - _dragTimeMin);
                    viewMax = dataMax;
                    if (viewMin < dataMin) viewMin = dataMin;
                }
            }

            _viewTimeMin = viewMin;
            _viewTimeMax = viewMax;
            _userScrolled = true;
            ChartCanvas.Invalidate();
            return;
        }

        // Hover path: finds the sample nearest in time to the pointer. It scans all samples
        // linearly, not only visible ones, and redraws only when the nearest index changes.
        if (points == null || points.Count == 0) return;
        var w = (float)ChartCanvas.ActualWidth;
        var dw = w - LeftPadding - RightPadding;
        if (dw <= 0) return;

        var tMin = points[0].Time;
        var tMax = points[^1].Time;
        if (_userScrolled && double.IsFinite(_viewTimeMin))
        {
            tMin = _viewTimeMin;
            tMax = _viewTimeMax;
        }
        else if (AutoXAxis && IsRunning && points.Count > 2000)
        {
            tMin = points[^2000].Time;
        }

        var tRange = tMax - tMin;
        if (tRange <= 0) return;

        // Maps the pointer back to time. With a 0–10 s window, dw 500 and the pointer at x 258: 0
        // + (258 − 8) / 500 × 10 = 5 s.
        var targetTime = tMin + (point.Position.X - LeftPadding) / dw * tRange;

        var idx = 0;
        var minDist = double.MaxValue;
        for (var i = 0; i < points.Count; i++)
        {
            var dist = Math.Abs(points[i].Time - targetTime);
            if (dist < minDist) { minDist = dist; idx = i; }
        }

        if (idx != _hoverIdx)
        {
            _hoverIdx = idx;
            ChartCanvas.Invalidate();
        }
    }

    private void OnPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        _dragging = false;
        ChartCanvas.ReleasePointerCapture(e.Pointer);
    }

    /// <summary>
    /// Removes the hover marker. While running, leaving also drops any user view so the chart
    /// follows the newest data again; when stopped, the view is kept.
    /// </summary>
    private void OnPointerExited(object sender, PointerRoutedEventArgs e)
    {
        _hoverIdx = -1;

        if (_userScrolled && IsRunning)
        {
            _userScrolled = false;
            _viewTimeMin = double.NaN;
            _viewTimeMax = double.NaN;
        }

        ChartCanvas.Invalidate();
    }

    /// <summary>
    /// Zooms around the time under the pointer: wheel up scales the window by 0.75, wheel down by
    /// 1.35. The width is raised to at least 0.001 s and then cut to the full data span, so the
    /// span wins if both apply. For 0–10 s with the pointer mid-plot (pivot 5 s), zooming in gives
    /// 1.25–8.75 s.
    /// </summary>
    private void OnPointerWheelChanged(object sender, PointerRoutedEventArgs e)
    {
        var delta = e.GetCurrentPoint(ChartCanvas).Properties.MouseWheelDelta;
        var pointerX = e.GetCurrentPoint(ChartCanvas).Position.X;
        var points = Points;
        if (points == null || points.Count < 2) return;

        var tMin = _userScrolled && double.IsFinite(_viewTimeMin) ? _viewTimeMin : points[0].Time;
        var tMax = _userScrolled && double.IsFinite(_viewTimeMax) ? _viewTimeMax : points[^1].Time;

        // The auto-follow window is used as the zoom base only when no user view is active.
        if (AutoXAxis && IsRunning && !_userScrolled && points.Count > 2000)
        {
            tMin = points[^2000].Time;
        }

        var width = (float)ChartCanvas.ActualWidth;
        var drawWidth = width - LeftPadding - RightPadding;
        if (drawWidth <= 0) return;

        var currentRange = tMax - tMin;
        var xRatio = (pointerX - LeftPadding) / drawWidth;
        var pivotTime = tMin + xRatio * currentRange;

        var zoomFactor = delta > 0 ? 0.75 : 1.35;
        var newRange = Math.Max(0.001, currentRange * zoomFactor);
        newRange = Math.Min(newRange, points[^1].Time - points[0].Time);

        _viewTimeMin = pivotTime - xRatio * newRange;
        _viewTimeMax = _viewTimeMin + newRange;
        _userScrolled = true;
        ChartCanvas.Invalidate();
    }
}
