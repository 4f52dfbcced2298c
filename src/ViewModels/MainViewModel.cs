/*
 * Drives the main window of a current-acquisition app. It starts and stops acquisition through a
 * serial service, turns incoming frames into timed chart points, detects trigger alarms and stores
 * data through a database service. Frames arrive on the service's thread and are buffered under a
 * lock. About 50 ms later they are flushed on the UI dispatcher, where they become points, update
 * the latest value and feed the trigger state machine. New points are also queued for a 30-second
 * auto-save, and FinalizeCollection flushes, closes any open trigger event, saves and ends the
 * database session. Axis ranges, status text and command availability are computed from this state
 * and the license state, and settings are loaded at construction and saved as JSON.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DC100WinUI3.Models;
using DC100WinUI3.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DC100WinUI3.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Captured from the constructing thread, so the constructor is expected to run on a UI thread.
    /// The timer callback, flushes, state and error handlers all post their UI work through this
    /// queue.
    /// </summary>
    private readonly DispatcherQueue _dispatcher;
    /// <summary>
    /// Holds 0 or 1. OnAcquisitionDataReceived sets it with CompareExchange so that only one
    /// delayed flush is scheduled at a time, and FlushAfterDelayAsync clears it after its delay.
    /// </summary>
    private int _flushPending;
    /// <summary>
    /// Settings file in a DC100WinUI3 subfolder of the user's local application data folder;
    /// SaveSettings creates the folder when it is missing.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DC100WinUI3", "settings.json");

    /// <summary>
    /// Raised with a message when an export fails or when the service reports an Idle or Error
    /// phase with an error text during acquisition.
    /// </summary>
    public event EventHandler<string>? ErrorDialogRequested;
    /// <summary>
    /// Raised with true before the export work starts and with false when it ends, whether it
    /// succeeded or failed.
    /// </summary>
    public event EventHandler<bool>? ProgressDialogRequested;
    public event EventHandler<string>? InfoDialogRequested;

    /// <summary>
    /// Because of the Conditional attribute, calls to this method are compiled only into DEBUG
    /// builds.
    /// </summary>
    [Conditional("DEBUG")]
    private static void Log(string message)
    {
    }

    /// <summary>
    /// Created with infinite due time and period, so it starts disarmed. StartCollectionAsync arms
    /// it every 30 s, and FinalizeCollection or a failed start disarms it. Its callback runs on a
    /// thread-pool thread and only posts AutoSave to the dispatcher.
    /// </summary>
    private readonly System.Threading.Timer _autoSaveTimer;

    // ── Read-only properties for XAML binding ──
    public bool ShowManualYAxisRange => !AutoYAxis;

    // Services
    private readonly SerialPortService _serialService = new();
    private readonly DatabaseService _dbService = new();

    // Acquisition state
    private readonly List<CurrentPoint> _chartPoints = [];
    /// <summary>
    /// Snapshot copy of _chartPoints that is replaced, not mutated, under _pointsLock whenever
    /// points change. ChartPoints and the auto axis scan can enumerate it without holding the lock.
    /// </summary>
    private IReadOnlyList<CurrentPoint> _cachedChartPoints = [];
    /// <summary>
    /// Guards _chartPoints and the replacement of _cachedChartPoints that goes with each change to
    /// it.
    /// </summary>
    private readonly object _pointsLock = new();
    /// <summary>
    /// Frames handed over by the serial service, waiting for the next dispatcher flush; guarded by
    /// _pendingLock because the service adds to it from its own thread.
    /// </summary>
    private readonly List<AcquisitionFrame> _pendingFrames = [];
    private readonly object _pendingLock = new();
    /// <summary>
    /// Serializes FinalizeCollection, which can be reached from StopCollectionAsync, from
    /// acquisition state changes and from Dispose.
    /// </summary>
    private readonly object _finalizeLock = new();
    /// <summary>
    /// Wall-clock base that relative point times are added to for absolute times in export and
    /// database saves. EnsureTimeBase resets it on the first flushed frame, and LoadSession
    /// restores it from a stored session.
    /// </summary>
    private DateTime _sessionStartTime = DateTime.Now;
    /// <summary>
    /// While false, HandleTriggerAlarm opens no new events and closes any open one. It is set true
    /// at the start of acquisition and false on a failed start, in FinalizeCollection and in
    /// ResetCollection.
    /// </summary>
    private bool _triggerDetectionEnabled;
    /// <summary>
    /// Points added since the last AutoSave; drained as a whole under _unsavedLock.
    /// </summary>
    private readonly List<CurrentPoint> _unsavedPoints = [];
    private readonly object _unsavedLock = new();

    // Trigger alarm state tracking
    private enum TriggerAlarmState { Normal, Triggered }
    /// <summary>
    /// Current state of the alarm state machine. A Normal to Triggered transition opens a
    /// TriggerEvent, and the reverse closes it.
    /// </summary>
    private TriggerAlarmState _triggerAlarmState = TriggerAlarmState.Normal;

    // Unit detection: UART doesn't know sensor type, auto-detect from first frame
    private bool _unitDetermined;

    // Device clock base: first frame's DeviceTimestamp is t=0
    private uint _deviceTimeOrigin;
    /// <summary>
    /// EnsureTimeBase sets this once per acquisition. _useDeviceClock then records whether the
    /// first frame had a nonzero device timestamp, which chooses between device-clock times and the
    /// running _nextSampleOffsetMs sum.
    /// </summary>
    private bool _deviceClockReady;
    private bool _useDeviceClock;

    // Incremental time for DI (data independent of clock) mode
    private double _nextSampleOffsetMs;

    // In-memory timestamp of latest received point
    private double _latestTimeSeconds;

    // ── Observable Properties ──

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    [NotifyPropertyChangedFor(nameof(CanExport))]
    [NotifyPropertyChangedFor(nameof(CanBrowseHistory))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private bool _isCollecting;

    /// <summary>
    /// Assigned once per sample during a flush, so after a batch it holds the batch's last value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(LatestValueText))]
    private double _latestCurrentValue;

    /// <summary>
    /// Starts as A. It is replaced up front for the simulation port, from the first frame's sensor
    /// field, or by a loaded session's stored unit.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(LatestValueText))]
    private string _currentUnit = "A";

    /// <summary>
    /// Rate passed to StartAcquisitionAsync; the choices are the fixed list built in the
    /// constructor.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReadRateLabel))]
    private int _readRateHz = 10;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DownsamplingLabel))]
    private DownsamplingMode _downsamplingMode;

    /// <summary>
    /// LoadPortsAsync picks the saved or first port; a change re-evaluates CanStart.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPortPath))]
    [NotifyPropertyChangedFor(nameof(CanStart))]
    private PortOption? _selectedPort;

    /// <summary>
    /// Turning this off copies the current auto range into the manual limits; see
    /// OnAutoYAxisChanged.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(YAxisMin))]
    [NotifyPropertyChangedFor(nameof(YAxisMax))]
    [NotifyPropertyChangedFor(nameof(ShowManualYAxisRange))]
    private bool _autoYAxis = true;

    [ObservableProperty]
    private bool _autoXAxis = true;

    /// <summary>
    /// Each change outside LoadSettings is written to disk at once by OnPeakDownsamplingChanged.
    /// </summary>
    [ObservableProperty]
    private bool _peakDownsampling = true;

    /// <summary>
    /// Like PeakDownsampling, each change outside LoadSettings saves the settings file immediately.
    /// </summary>
    [ObservableProperty]
    private int _peakPointCount = 1000;

    public IReadOnlyList<int> PeakPointOptions { get; } = [1400, 1000, 500, 300];

    /// <summary>
    /// Chooses whether the auto range centres on the trigger lines or fits the data; see
    /// ComputeAutoYAxisRange.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(YAxisMin))]
    [NotifyPropertyChangedFor(nameof(YAxisMax))]
    private YAxisAutoMode _yAxisAutoMode;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(YAxisMin))]
    private double _manualYAxisMin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(YAxisMax))]
    private double _manualYAxisMax = 100;

    /// <summary>
    /// Replaced as a whole object so that the generated change notification fires. The trigger
    /// classifiers read it on every sample and on every exported or saved point.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TriggerConfigSummary))]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private TriggerConfig _triggerConfig = new();

    /// <summary>
    /// HandleTriggerAlarm only appends events at the end and only sets the EndTime of the last one,
    /// so the list stays in start order.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(TriggerCount))]
    [NotifyPropertyChangedFor(nameof(TriggerEventDisplays))]
    private ObservableCollection<TriggerEvent> _triggerEvents = [];

    /// <summary>触发事件列表（1-based index, formatted times, newest first）</summary>
    public ObservableCollection<TriggerEventDisplay> TriggerEventDisplays { get; } = [];

    /// <summary>
    /// Bumped whenever the point set changes; its notifications tell the chart to re-read
    /// ChartPoints and both axis limits.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ChartPoints))]
    [NotifyPropertyChangedFor(nameof(YAxisMin))]
    [NotifyPropertyChangedFor(nameof(YAxisMax))]
    private int _pointsVersion;

    /// <summary>
    /// Only the values "trigger" and "data" light up a tab, as compared in ActiveTriggerTab and
    /// ActiveDataTab.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ActiveTriggerTab))]
    [NotifyPropertyChangedFor(nameof(ActiveDataTab))]
    private string _activeTab = "trigger";

    /// <summary>
    /// A nonempty value replaces the whole status line with an error. The next flush that adds
    /// points clears it again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string _lastError = string.Empty;

    // ── Constructor ──

    public MainViewModel()
    {
        // Must run on a thread that has a dispatcher queue; everything that updates bindings from
        // other threads posts through this queue.
        _dispatcher = DispatcherQueue.GetForCurrentThread();
        PortOptions = [];
        // Rates in Hz, listed from highest to lowest.
        ReadRateOptions = [1000, 500, 200, 100, 50, 10];
        DownsamplingOptions = [DownsamplingMode.Decimation, DownsamplingMode.MovingAverage, DownsamplingMode.Rms];

        // Subscribe to acquisition service
        _serialService.AcquisitionDataReceived += OnAcquisitionDataReceived;
        // The data handler only buffers under a lock. The state and error handlers post their work
        // to the dispatcher before touching bindable state.
        _serialService.AcquisitionStateChanged += OnAcquisitionStateChanged;
        _serialService.ErrorOccurred += OnSerialError;

        // Auto-save every 30 seconds
        _autoSaveTimer = new System.Threading.Timer(
            _ => _dispatcher.TryEnqueue(AutoSave),
            null, Timeout.Infinite, Timeout.Infinite);

        // Subscribe to license state changes
        if (App.Dog != null)
        {
            // Unsubscribed in Dispose. The handler re-posts itself to the dispatcher when raised
            // on another thread.
            App.Dog.StateChanged += OnDogStateChanged;
        }

        // Settings are loaded before the port scan so that the saved port path is known when
        // LoadPortsAsync chooses a selection.
        LoadSettings();
        // The task is not awaited; the port list is applied later, inside a dispatcher callback.
        LoadPortsAsync(); // fire-and-forget on constructor
    }

    // ── Collections ──

    public ObservableCollection<PortOption> PortOptions { get; }
    public List<int> ReadRateOptions { get; }
    public List<DownsamplingMode> DownsamplingOptions { get; }

    // ── Data Access (supports streaming display) ──

    /// <summary>
    /// Zero-allocation readonly view of current chart points.
    /// </summary>
    public IReadOnlyList<CurrentPoint> ChartPoints => _cachedChartPoints;

    /// <summary>
    /// Computed on read, so bindings see a new value only when TriggerEvents or TriggerCount is
    /// explicitly notified.
    /// </summary>
    public int TriggerCount => TriggerEvents.Count;

    /// <summary>
    /// Red when at least one trigger event exists, green otherwise; a new brush is created on every
    /// read.
    /// </summary>
    public SolidColorBrush TriggerCountColor =>
        TriggerEvents.Count > 0
            ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 107, 107)) // Red
            : new SolidColorBrush(Windows.UI.Color.FromArgb(255, 126, 249, 211)); // Green

    // ── Computed Properties ──

    public double YAxisMin
    {
        get
        {
            // With auto off, the manual limits are returned as they are. Otherwise both getters
            // recompute the full auto range, so reading Min and Max scans the points twice.
            if (!AutoYAxis) return ManualYAxisMin;
            var (min, _) = ComputeAutoYAxisRange();
            return min;
        }
    }

    public double YAxisMax
    {
        get
        {
            if (!AutoYAxis) return ManualYAxisMax;
            var (_, max) = ComputeAutoYAxisRange();
            return max;
        }
    }

    /// <summary>当用户从图表右键菜单拖拽Y轴范围时调用。直接设置 min/max 不触发重渲染。</summary>
    public void SetManualYAxisRange(double min, double max)
    {
        // Non-finite input is replaced, min is clamped at zero and max is forced above min. For
        // example, (-5, -2) gives min 0, and then max 0.1 because -2 <= 0.
        if (!double.IsFinite(min)) min = 0;
        if (!double.IsFinite(max)) max = min + 0.1;
        min = Math.Max(0, min);
        if (max <= min) max = min + 0.1;
        ManualYAxisMin = min;
        ManualYAxisMax = max;
    }

    /// <summary>
    /// Returns (0, 100) when there are no points. In Trigger mode it centres a range on the trigger
    /// lines; otherwise it pads the data's min and max by 10% of their span.
    /// </summary>
    private (double Min, double Max) ComputeAutoYAxisRange()
    {
        int count;
        lock (_pointsLock)
        {
            // Only the count is read under the lock; the min/max scan below uses the immutable
            // snapshot instead.
            count = _chartPoints.Count;
        }
        if (count == 0) return (0, 100);

        if (YAxisAutoMode == YAxisAutoMode.Trigger)
        {
            // Example: threshold 2 gives centre 2, half-range 1 and range (1, 3). Window 4..6
            // gives centre 5, half-range 1.6 and range (3.4, 6.6).
            double center = TriggerConfig.Mode == TriggerMode.Threshold
                ? TriggerConfig.Threshold
                : (TriggerConfig.LowerLimitLine + TriggerConfig.UpperLimitLine) / 2;
            double halfRange = TriggerConfig.Mode == TriggerMode.Threshold
                ? Math.Max(TriggerConfig.Threshold * 0.5, 0.01)
                : (TriggerConfig.UpperLimitLine - TriggerConfig.LowerLimitLine) * 0.8;
            // The lower end never goes below zero. For example, threshold 0 gives half-range 0.01
            // and range (0, 0.01).
            double tMin = Math.Max(0, center - halfRange);
            double tMax = Math.Max(center + halfRange, 0.01);
            // Covers a window whose upper line is below its lower line, where halfRange is
            // negative. For example, 6..4 gives tMin 6.6 and tMax 3.4, which becomes 6.61.
            if (tMax <= tMin) tMax = tMin + 0.01;
            return (tMin, tMax);
        }

        // Checked again because the snapshot is read outside the lock and may have been reset
        // since the count was taken.
        if (_cachedChartPoints.Count == 0) return (0, 100);

        double min = _cachedChartPoints[0].Value;
        double max = _cachedChartPoints[0].Value;
        foreach (var p in _cachedChartPoints)
        {
            if (p.Value < min) min = p.Value;
            if (p.Value > max) max = p.Value;
        }

        double range = max - min;
        // A flat or non-finite span falls back to 10% of |min|, with at least 0.001. For example,
        // all values 5 give span 0.5 and range (4.95, 5.05).
        if (range <= 0 || !double.IsFinite(range)) range = Math.Max(Math.Abs(min) * 0.1, 0.001);
        // The padding is 10% of the span on each side, with the lower end clamped at zero. For
        // example, values 2..12 give (1, 13).
        double finalMin = Math.Max(0, min - range * 0.1);
        double finalMax = max + range * 0.1;
        if (finalMax <= finalMin) finalMax = finalMin + 0.01;
        return (finalMin, finalMax);
    }

    /// <summary>授权是否就绪（服务已准备好接受操作）</summary>
    public bool IsLicenseReady => App.Dog?.CurrentState is { IsReady: true } && !App.Dog.CurrentState.IsLocked;

    /// <summary>
    /// All three command guards also require the license state to be ready and not locked;
    /// OnDogStateChanged re-raises them whenever that state changes.
    /// </summary>
    public bool CanStart => !IsCollecting && (SelectedPort != null) && IsLicenseReady;
    public bool CanExport => !IsCollecting && IsLicenseReady;
    public bool CanBrowseHistory => !IsCollecting && IsLicenseReady;

    /// <summary>
    /// Uses integer division: 1000 shows as 1kHz, and every offered rate below 1000 shows in Hz.
    /// </summary>
    public string ReadRateLabel => ReadRateHz < 1000 ? $"{ReadRateHz}Hz" : $"{ReadRateHz / 1000}kHz";

    public string LatestValueText => $"{LatestCurrentValue:F3} {CurrentUnit}";

    /// <summary>
    /// Modes that are not listed fall back to the decimation label.
    /// </summary>
    public string DownsamplingLabel => DownsamplingMode switch
    {
        DownsamplingMode.Decimation => "抽取",
        DownsamplingMode.MovingAverage => "平均",
        DownsamplingMode.Rms => "均方根",
        _ => "抽取"
    };

    public string SelectedPortPath => SelectedPort?.Path ?? string.Empty;

    public string TriggerConfigSummary
    {
        get
        {
            // Threshold mode shows its operator and value, such as >5; both window modes show
            // their lower ~ upper limits.
            var modeStr = TriggerConfig.Mode switch
            {
                TriggerMode.Threshold => "阈值",
                TriggerMode.WindowInside => "窗口内",
                TriggerMode.WindowOutside => "窗口外",
                _ => "阈值"
            };

            if (TriggerConfig.Mode == TriggerMode.Threshold)
            {
                var opStr = TriggerConfig.Operator switch
                {
                    ThresholdOperator.GreaterThan => ">",
                    ThresholdOperator.LessThan => "<",
                    ThresholdOperator.Equal => "=",
                    _ => ">"
                };
                return $"{modeStr} ({opStr}{TriggerConfig.Threshold})";
            }

            return $"{modeStr} ({TriggerConfig.LowerLimitLine} ~ {TriggerConfig.UpperLimitLine})";
        }
    }

    public string StatusText
    {
        get
        {
            // A nonempty error overrides the normal status line entirely.
            if (!string.IsNullOrEmpty(LastError))
                return "错误: " + LastError;

            int count;
            lock (_pointsLock)
            {
                count = _chartPoints.Count;
            }

            var state = IsCollecting ? "采集中" : "空闲";

            // 授权状态简述
            string licenseInfo = "";
            // In trial mode it adds the remaining days when they are known. The other recognised
            // mode adds a fixed tag, and any other mode adds nothing.
            if (App.Dog != null)
            {
                var ds = App.Dog.CurrentState;
                if (ds.LicenseMode == "trial")
                {
                    if (ds.TrialRemainingDays != null)
                        licenseInfo = $"  试用剩余 {ds.TrialRemainingDays} 天";
                }
                else if (ds.LicenseMode == "superdog")
                {
                    licenseInfo = "  加密狗";
                }
            }

            // Shows the latest value with six decimals, while LatestValueText uses three.
            return $"电流: {LatestCurrentValue:F6} {CurrentUnit}   点数: {count}   采样率: {ReadRateHz} Hz   状态: {state}   模式: {TriggerConfigSummary}{licenseInfo}";
        }
    }

    public bool ActiveTriggerTab => ActiveTab == "trigger";
    public bool ActiveDataTab => ActiveTab == "data";

    // ── Sessions (for database browsing) ──

    // ── Relay Commands ──

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task StartCollectionAsync()
    {
        // Re-checks the CanStart conditions because the command can also be executed directly.
        if (IsCollecting || SelectedPort == null || !IsLicenseReady) return;

        // Clears all earlier points, buffered frames, events and the time base before the service
        // can deliver new frames.
        ResetCollection();
        LastError = string.Empty;
        // Enabled before the service starts so that the first flushed samples are already checked.
        _triggerDetectionEnabled = true;

        try
        {
            // The simulation entry fixes the unit to mA in advance, so the unit is not detected
            // from frames.
            if (SelectedPort.Path == "__simulation__")
            {
                CurrentUnit = "mA";
                _unitDetermined = true;
            }
            await _serialService.StartAcquisitionAsync(
                SelectedPort, ReadRateHz, DownsamplingMode, TriggerConfig);

            // The start time, database session and auto-save timer begin only after the service
            // has started. EnsureTimeBase later resets the start time when the first frame is
            // flushed.
            _sessionStartTime = DateTime.Now;
            _dbService.StartSession(TriggerConfig);
            _autoSaveTimer.Change(30_000, 30_000);
            // Until this is true, dispatcher flushes drop the frames they take, because
            // FlushPendingFrames returns early when not collecting.
            IsCollecting = true;
        }
        catch (Exception ex)
        {
            // Undoes each step that may have run before the failure: detection and the timer are
            // stopped, the service is stopped on a best-effort basis, and any database session is
            // closed.
            _triggerDetectionEnabled = false;
            _autoSaveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            try { await _serialService.StopAcquisitionAsync(); } catch { }
            _dbService.EndSession();
            IsCollecting = false;
            LastError = ex.Message;
            OnPropertyChanged(nameof(StatusText));
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task StopCollectionAsync()
    {
        // Returns early when acquisition has already been finalized, for example through
        // OnAcquisitionStateChanged.
        if (!IsCollecting) return;
        try
        {
            await _serialService.StopAcquisitionAsync();
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
        finally
        {
            // Runs whether or not the service stopped cleanly, so the data received so far is
            // still flushed and saved.
            FinalizeCollection();
        }
    }

    [RelayCommand]
    private void ApplyTriggerConfig(TriggerConfig? config)
    {
        // Config changes are ignored during acquisition, so detection keeps the config it started
        // with.
        if (IsCollecting) return;
        TriggerConfig = config!;
        // Reset trigger state machine so new config takes effect immediately
        _triggerAlarmState = ClassifyTriggerState(LatestCurrentValue);
        OnPropertyChanged(nameof(TriggerConfigSummary));
        OnPropertyChanged(nameof(StatusText));
    }

    [RelayCommand]
    private void SwitchTab(string tab)
    {
        ActiveTab = tab;
    }

    /// <summary>
    /// Exports acquisition data to Excel (.xlsx). Captures the live chart as
    /// a PNG on the main thread, then writes cells + image via ClosedXML on
    /// a background task.
    /// </summary>
    [RelayCommand]
    private async Task ExportExcelAsync()
    {
        // Exports the whole in-memory point list, which holds either the last acquisition or a
        // loaded session.
        if (IsCollecting || !IsLicenseReady) return;

        if (_chartPoints.Count == 0) return;

        var picker = new Windows.Storage.Pickers.FileSavePicker();
        picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.Desktop;
        picker.DefaultFileExtension = ".xlsx";
        picker.FileTypeChoices.Add("Excel 文件", new[] { ".xlsx" });
        picker.SuggestedFileName = $"DC100_Data_{DateTime.Now:yyyyMMdd_HHmmss}";

        // A picker created from a desktop WinUI 3 app needs its owner window handle before it can
        // be shown.
        var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow);
        WinRT.Interop.InitializeWithWindow.Initialize(picker, hWnd);

        var file = await picker.PickSaveFileAsync();
        // Cancelling the picker ends the export without any dialog.
        if (file is null) return;

        ProgressDialogRequested?.Invoke(this, true);
        try
        {
            // The chart capture has to run on the UI thread. The completion source hands its bytes
            // back, and null on failure, so the export continues without an image.
            var chartTcs = new TaskCompletionSource<byte[]?>();
            _dispatcher.TryEnqueue(async () =>
            {
                try
                {
                    var bytes = await App.CaptureChartBytesAsync();
                    chartTcs.SetResult(bytes);
                }
                catch (Exception)
                {
                    chartTcs.SetResult(null);
                }
            });
            var chartBytes = await chartTcs.Task;

            List<CurrentPoint> pts;
            // Points, events, start time and unit are copied here so that the background task
            // works on fixed data.
            lock (_pointsLock) pts = _chartPoints.ToList();
            var trigger = TriggerEvents.ToList();
            var startTime = _sessionStartTime;
            var unit = CurrentUnit;

            // Building and saving the workbook run on the thread pool. ClassifyPointTriggered
            // still reads the current TriggerConfig from inside this task.
            await Task.Run(() =>
            {
                using var wb = new ClosedXML.Excel.XLWorkbook();
                var ws = wb.Worksheets.Add("采集数据");
                ws.Cell(1, 1).Value = "#";
                ws.Cell(1, 2).Value = "绝对时间";
                ws.Cell(1, 3).Value = "相对时间";
                ws.Cell(1, 4).Value = "电流值";
                ws.Cell(1, 5).Value = "单位";
                ws.Cell(1, 6).Value = "触发状态";
                var hdr = ws.Range(1, 1, 1, 6);
                hdr.Style.Font.Bold = true;
                hdr.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(13, 21, 34);
                hdr.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromArgb(120, 148, 179);
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pts[i];
                    int r = i + 2;
                    ws.Cell(r, 1).Value = i + 1;
                    // Absolute time is the session start plus the point's relative seconds. For
                    // example, a start of 10:00:00 and t = 1.5 give 10:00:01.500.
                    ws.Cell(r, 2).Value = startTime.AddSeconds(p.Time).ToString("HH:mm:ss.fff");
                    ws.Cell(r, 3).Value = FormatTimeMs(p.Time);
                    // Values are written rounded to four decimals.
                    ws.Cell(r, 4).Value = Math.Round(p.Value, 4);
                    ws.Cell(r, 5).Value = unit;
                    // 判断该点是否落在触发范围内
                    bool triggered = ClassifyPointTriggered(p.Value);
                    // The status of each point comes from the current trigger config, so a loaded
                    // session is classified with the config restored from it.
                    ws.Cell(r, 6).Value = triggered ? "触发" : "正常";
                    if (triggered)
                    {
                        // 触发点整行标红
                        ws.Range(r, 1, r, 6).Style.Font.FontColor = ClosedXML.Excel.XLColor.Red;
                    }
                }
                ws.Columns().AdjustToContents();
                ws.SheetView.FreezeRows(1);

                var tsheet = wb.Worksheets.Add("触发数据");
                tsheet.Cell(1, 1).Value = "#";
                tsheet.Cell(1, 2).Value = "开始时间";
                tsheet.Cell(1, 3).Value = "结束时间";
                tsheet.Cell(1, 4).Value = "持续时间(ms)";
                var thdr = tsheet.Range(1, 1, 1, 4);
                thdr.Style.Font.Bold = true;
                thdr.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromArgb(13, 21, 34);
                thdr.Style.Font.FontColor = ClosedXML.Excel.XLColor.FromArgb(120, 148, 179);
                for (int i = 0; i < trigger.Count; i++)
                {
                    var ev = trigger[i];
                    int r = i + 2;
                    tsheet.Cell(r, 1).Value = i + 1;
                    tsheet.Cell(r, 2).Value = FormatTimeMs(ev.StartTime);
                    // An event with no end is labelled as still triggering and gets a duration of
                    // 0.
                    tsheet.Cell(r, 3).Value = ev.EndTime is { } e ? FormatTimeMs(e) : "触发中";
                    // The duration is truncated to whole milliseconds. For example, start 1.2 s
                    // and end 1.2345 s give 34.
                    tsheet.Cell(r, 4).Value = (int)Math.Max(0, ((ev.EndTime ?? ev.StartTime) - ev.StartTime) * 1000);
                }
                tsheet.Columns().AdjustToContents();
                tsheet.SheetView.FreezeRows(1);

                var csheet = wb.Worksheets.Add("图表图片");
                // The image sheet is always added, but it stays empty when the capture failed or
                // returned no bytes.
                if (chartBytes is { Length: > 0 })
                {
                    using (var ms = new MemoryStream(chartBytes))
                    {
                        var pic = csheet.AddPicture(ms, "Chart");
                        pic.MoveTo(csheet.Cell(1, 1));
                    }
                }

                wb.SaveAs(file.Path);
            });

            ProgressDialogRequested?.Invoke(this, false);
            InfoDialogRequested?.Invoke(this, "导出成功！");
        }
        catch (Exception ex)
        {
            // A failure while waiting for the capture, building the workbook or saving closes the
            // progress dialog and reports the message.
            ProgressDialogRequested?.Invoke(this, false);
            ErrorDialogRequested?.Invoke(this, "导出失败: " + ex.Message);
        }
    }

    /// <summary>
    /// 判断单个采样点是否落在触发范围内（用于导出标记）
    /// </summary>
    private bool ClassifyPointTriggered(double value)
    {
        // Boolean twin of ClassifyTriggerState. Equal matches within 0.0005 of the threshold, and
        // window limits are inclusive, so window 1..2 counts 2.0 as inside.
        var config = TriggerConfig;
        if (config.Mode == TriggerMode.Threshold)
        {
            return config.Operator switch
            {
                ThresholdOperator.GreaterThan => value > config.Threshold,
                ThresholdOperator.LessThan => value < config.Threshold,
                ThresholdOperator.Equal => Math.Abs(value - config.Threshold) < 0.0005,
                _ => false
            };
        }
        bool inside = value >= config.LowerLimitLine && value <= config.UpperLimitLine;
        return config.Mode == TriggerMode.WindowInside ? inside : !inside;
    }

    public List<SessionInfo> ListSessions()
    {
        // Returns an empty list, without querying the database, while the license is not ready.
        if (!IsLicenseReady) return [];
        return _dbService.ListSessions();
    }

    public void LoadSession(string sessionId)
    {
        // Blocked during acquisition because it replaces the live chart points and trigger events.
        if (IsCollecting || !IsLicenseReady) return;

        var session = _dbService.GetSession(sessionId);
        var points = _dbService.LoadSessionData(sessionId, out var unit);
        var triggers = _dbService.LoadSessionTriggers(sessionId);

        // Restore trigger config
        if (session != null)
        {
            // The stored config is applied only when both enum names parse; otherwise the current
            // config is kept.
            if (Enum.TryParse<TriggerMode>(session.TriggerMode, out var mode) &&
                Enum.TryParse<ThresholdOperator>(session.TriggerOperator, out var op))
            {
                TriggerConfig = new TriggerConfig
                {
                    Mode = mode,
                    Operator = op,
                    Threshold = session.ThresholdValue,
                    LowerLimitLine = session.LowerLimit,
                    UpperLimitLine = session.UpperLimit
                };
            }

            // Restore session start time for Excel export
            if (DateTime.TryParse(session.StartedAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var startTime))
                _sessionStartTime = startTime;
        }

        // A stored empty unit keeps the current one.
        if (!string.IsNullOrEmpty(unit))
            CurrentUnit = unit;

        lock (_pointsLock)
        {
            _chartPoints.Clear();
            _chartPoints.AddRange(points);
            // The snapshot is rebuilt inside the same lock as the list change, as in the flush
            // path.
            _cachedChartPoints = [.. _chartPoints];
        }

        TriggerEvents.Clear();
        foreach (var ev in triggers)
            TriggerEvents.Add(ev);
        RefreshTriggerDisplays();
        OnPropertyChanged(nameof(TriggerCount));
        OnPropertyChanged(nameof(TriggerCountColor));

        // Bumping the version makes the chart redraw from the new snapshot; the other
        // notifications cover the values computed from it.
        PointsVersion++;
        OnPropertyChanged(nameof(ChartPoints));
        OnPropertyChanged(nameof(YAxisMin));
        OnPropertyChanged(nameof(YAxisMax));
        OnPropertyChanged(nameof(StatusText));
    }

    public void DeleteSession(string sessionId)
    {
        if (!IsLicenseReady) return;
        _dbService.DeleteSession(sessionId);
    }

    // ── Auto Save ──

    private void AutoSave()
    {
        // Runs on the dispatcher, from the timer post or from FinalizeCollection. The queue is
        // drained in one step under the lock, so each point is appended only once.
        List<CurrentPoint> unsaved;
        lock (_unsavedLock)
        {
            unsaved = _unsavedPoints.Count == 0 ? [] : [.. _unsavedPoints];
            _unsavedPoints.Clear();
        }

        if (unsaved.Count > 0)
        {
            // Passes ClassifyPointTriggered and the session start time along with the points and
            // the current unit.
            _dbService.AppendData(unsaved, CurrentUnit, ClassifyPointTriggered, _sessionStartTime);
        }
        // Every save sends the full trigger event list, including any event that is still open.
        _dbService.UpsertTriggerEvents([.. TriggerEvents]);
    }

    // ── Settings ──

    private void LoadSettings()
    {
        try
        {
            // A missing file, invalid JSON or any other error leaves the defaults in place,
            // because all exceptions are swallowed below.
            if (!File.Exists(SettingsPath)) return;
            string json = File.ReadAllText(SettingsPath);
            var settings = JsonSerializer.Deserialize<AppSettings>(json,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (settings == null) return;

            // The flag stops OnPeakDownsamplingChanged/OnPeakPointCountChanged from saving
            // half-loaded settings, and OnAutoYAxisChanged from overwriting the saved manual
            // range with the auto range while AutoYAxis is being restored.
            _loadingSettings = true;
            try
            {
                // The stored manual limits pass through SetManualYAxisRange, so NaN, negative or
                // inverted values are corrected the same way as chart input.
                ReadRateHz = settings.ReadRateHz;
                DownsamplingMode = settings.DownsamplingMode;
                AutoXAxis = settings.AutoXAxis;
                PeakDownsampling = settings.PeakDownsampling;
                PeakPointCount = settings.PeakPointCount;
                SetManualYAxisRange(settings.ManualYAxisMin, settings.ManualYAxisMax);
                AutoYAxis = settings.AutoYAxis;
            }
            finally { _loadingSettings = false; }

            TriggerConfig = new TriggerConfig
            {
                Mode = settings.TriggerMode,
                Operator = settings.TriggerOperator,
                Threshold = settings.TriggerThreshold,
                LowerLimitLine = settings.TriggerLower,
                UpperLimitLine = settings.TriggerUpper
            };

            // Store for use when ports are loaded
            _selectedPortPath = settings.SelectedPort;
        }
        catch { }
    }

    /// <summary>
    /// Writes every persisted setting into one JSON file. Exceptions are swallowed, so Dispose and
    /// the peak option handlers never throw from here.
    /// </summary>
    public void SaveSettings()
    {
        try
        {
            var settings = new AppSettings
            {
                SelectedPort = SelectedPort?.Path,
                ReadRateHz = ReadRateHz,
                DownsamplingMode = DownsamplingMode,
                AutoYAxis = AutoYAxis,
                AutoXAxis = AutoXAxis,
                PeakDownsampling = PeakDownsampling,
                PeakPointCount = PeakPointCount,
                ManualYAxisMin = ManualYAxisMin,
                ManualYAxisMax = ManualYAxisMax,
                TriggerMode = TriggerConfig.Mode,
                TriggerOperator = TriggerConfig.Operator,
                TriggerThreshold = TriggerConfig.Threshold,
                TriggerLower = TriggerConfig.LowerLimitLine,
                TriggerUpper = TriggerConfig.UpperLimitLine,
            };

            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings));
        }
        catch { }
    }

    /// <summary>
    /// True only inside the property-restore block of LoadSettings.
    /// </summary>
    private bool _loadingSettings;

    partial void OnAutoYAxisChanged(bool value)
    {
        // Example: with data 2..12, unchecking auto sets the manual range to (1, 13), so the
        // visible range stays the same.
        if (!value && !_loadingSettings)
        {
            // When unchecking auto, seed manual range from current auto range
            var (autoMin, autoMax) = ComputeAutoYAxisRange();
            if (autoMax <= autoMin) autoMax = autoMin + 0.1;
            ManualYAxisMin = autoMin;
            ManualYAxisMax = autoMax;
        }
    }

    partial void OnPeakDownsamplingChanged(bool value)
    {
        if (_loadingSettings) return;
        SaveSettings();
    }

    partial void OnPeakPointCountChanged(int value)
    {
        if (_loadingSettings) return;
        SaveSettings();
    }

    /// <summary>
    /// Port path read from settings; LoadPortsAsync uses it as the fallback when no port is
    /// selected yet.
    /// </summary>
    private string? _selectedPortPath;

    // ── Port Loading ──

    private async Task LoadPortsAsync()
    {
        // The current selection wins over the saved path, so a manual refresh keeps the user's
        // choice while that port still exists.
        string? previousPath = SelectedPort?.Path ?? _selectedPortPath;

        // Scan ports on background thread
        var ports = await _serialService.ListPortsAsync();

        // The port list and selection are bound to the UI, so they are updated on the dispatcher
        // after the scan.
        _dispatcher.TryEnqueue(() =>
        {
            // The simulation entry is always appended last, so the list is never empty and the
            // fallback selection always has a target.
            var newPorts = new List<PortOption>(ports)
            {
                new() { Path = "__simulation__", FriendlyName = "模拟数据" }
            };

            // The bound collection is rebuilt only when paths or names differ position by
            // position, which leaves it untouched on a refresh with no changes.
            bool identical = PortOptions.Count == newPorts.Count;
            for (int i = 0; identical && i < newPorts.Count; i++)
            {
                identical = PortOptions[i].Path == newPorts[i].Path &&
                            PortOptions[i].FriendlyName == newPorts[i].FriendlyName;
            }

            if (!identical)
            {
                PortOptions.Clear();
                foreach (var p in newPorts)
                    PortOptions.Add(p);
            }

            // Falls back to the first entry when the previous path is gone. For example, with no
            // serial ports the simulation entry is chosen.
            var target = PortOptions.FirstOrDefault(p => p.Path == previousPath)
                      ?? PortOptions.FirstOrDefault();
            if (target != null && SelectedPort?.Path != target.Path)
                SelectedPort = target;
        });
    }

    // ── Collection callbacks ──

    private void OnAcquisitionDataReceived(object? sender, AcquisitionFrame frame)
    {
        // Accumulate batches; flush with a short delay so rapid-fire batches
        // merge into fewer, larger UI updates.
        lock (_pendingLock)
        {
            _pendingFrames.Add(frame);
        }

        // Only the caller that flips the flag from 0 to 1 schedules a flush; frames arriving
        // during the delay join the same batch.
        if (Interlocked.CompareExchange(ref _flushPending, 1, 0) == 0)
        {
            // The delay task is not awaited, so the service's event returns immediately.
            FlushAfterDelayAsync();
        }
    }

    private async Task FlushAfterDelayAsync()
    {
        // The flag is cleared before the flush is enqueued. A frame arriving now schedules another
        // flush, which may find the list already drained and then does nothing.
        await Task.Delay(50).ConfigureAwait(false);
        Volatile.Write(ref _flushPending, 0);
        _dispatcher.TryEnqueue(() =>
        {
            FlushPendingFrames();
        });
    }

    // Must run on dispatcher thread. Racing with itself is prevented by
    // the dispatcher's single-thread serialization + FlushAfterDelayAsync's
    // Volatile.Write(_flushPending, 0) after the delay.
    private void FlushPendingFrames(bool evenIfStopped = false)
    {
        List<AcquisitionFrame> frames;
        lock (_pendingLock)
        {
            if (_pendingFrames.Count == 0) return;
            frames = [.. _pendingFrames];
            _pendingFrames.Clear();
        }

        // Taken frames are discarded when not collecting. FinalizeCollection passes evenIfStopped
        // so that frames received before the stop are still processed.
        if (!evenIfStopped && !IsCollecting) return;

        // Aggregate multiple batches into a single UI update to avoid
        // 2 state changes + 2+ property notifications per frame arrival.
        var allNewPoints = new List<CurrentPoint>();

        foreach (var frame in frames)
        {
            // Auto-detect unit: UART never sends sensor type, infer from first frame.
            if (!_unitDetermined)
            {
                // A sensor field of 0 means mA and anything else means A; only the first frame of
                // an acquisition is checked.
                CurrentUnit = frame.CurrentSensor == 0 ? "mA" : "A";
                _unitDetermined = true;
            }

            // Fixes the time origin and clock mode from the first frame only.
            EnsureTimeBase(frame);

            for (int i = 0; i < frame.Values.Count; i++)
            {
                double time;
                if (_useDeviceClock)
                {
                    // In device-clock mode each sample's time comes from SampleClock.Seconds,
                    // given the frame timestamp, the origin, the sample index and the interval.
                    time = SampleClock.Seconds(
                        frame.DeviceTimestamp, _deviceTimeOrigin,
                        i, frame.SampleIntervalMs);
                }
                else
                {
                    // This mode ignores timestamps and lays samples end to end. For example, 1 ms
                    // intervals give 0, 0.001, 0.002 and so on across all frames.
                    time = _nextSampleOffsetMs / 1000.0;
                    _nextSampleOffsetMs += frame.SampleIntervalMs;
                }
                double value = frame.Values[i];
                allNewPoints.Add(new CurrentPoint(time, value));
                // Trigger handling runs sample by sample in order, so events start and end at
                // exact sample times.
                LatestCurrentValue = value;
                HandleTriggerAlarm(value, time);
            }
        }

        if (allNewPoints.Count == 0) return;

        lock (_pointsLock)
        {
            _chartPoints.AddRange(allNewPoints);
            // Each flush builds a new snapshot that copies all points, so readers holding the old
            // snapshot are unaffected.
            _cachedChartPoints = [.. _chartPoints];
        }

        // Remember the timestamp of the latest point (used to close an open trigger event).
        _latestTimeSeconds = allNewPoints[allNewPoints.Count - 1].Time;

        // Fresh data clears an earlier error message from the status line.
        if (!string.IsNullOrEmpty(LastError))
            LastError = string.Empty;

        PointsVersion++;
        OnPropertyChanged(nameof(StatusText));

        // Queue ALL data for periodic database save — keep everything, no
        // filtering, so the database always matches the full chart.
        lock (_unsavedLock)
        {
            _unsavedPoints.AddRange(allNewPoints);
        }
    }

    private void EnsureTimeBase(AcquisitionFrame frame)
    {
        if (_deviceClockReady)
            return;

        // Lock the clock to the first frame so ∆time_ms stays as the incremental
        // timeline, while DeviceTimestamp only provides the stable origin.
        _deviceClockReady = true;
        _deviceTimeOrigin = frame.DeviceTimestamp;
        // A zero timestamp on the first frame selects the incremental timeline for the whole
        // acquisition.
        _useDeviceClock = frame.DeviceTimestamp != 0;
        // The start time moves to the moment the first frame is processed, so relative time 0
        // lines up with the absolute time of the first sample.
        _sessionStartTime = DateTime.Now;
    }

    private void OnAcquisitionStateChanged(object? sender, AcquisitionState state)
    {
        _dispatcher.TryEnqueue(() =>
        {
            // Only an Idle or Error phase that arrives while collecting ends the acquisition here;
            // once IsCollecting is false, the event just refreshes the status text.
            if (IsCollecting && state.Phase is AcquisitionPhase.Idle or AcquisitionPhase.Error)
            {
                if (!string.IsNullOrEmpty(state.LastError))
                {
                    LastError = state.LastError;
                    // An error at this point also opens a dialog, whereas OnSerialError only
                    // updates the status line.
                    ErrorDialogRequested?.Invoke(this, state.LastError);
                }
                FinalizeCollection();
            }
            OnPropertyChanged(nameof(StatusText));
        });
    }

    private void OnSerialError(object? sender, string message)
    {
        _dispatcher.TryEnqueue(() =>
        {
            LastError = message;
            OnPropertyChanged(nameof(StatusText));
        });
    }

    private void FinalizeCollection()
    {
        lock (_finalizeLock)
        {
            // Returns at once when nothing is collecting and no database session is open, so a
            // second call, such as the one from Dispose, does nothing.
            if (!IsCollecting && !_dbService.HasOpenSession) return;
            Log("[ViewModel] FinalizeCollection start");
            _triggerDetectionEnabled = false;
            _autoSaveTimer.Change(Timeout.Infinite, Timeout.Infinite);
            // The order matters. Detection is already off, so flushed samples close events rather
            // than open them. The open event is then closed at the last point's time, and only
            // after that are points and events saved and the session ended.
            FlushPendingFrames(evenIfStopped: true);
            CloseOpenTriggerEvent();
            AutoSave();
            _dbService.EndSession();
            IsCollecting = false;
            Log("[ViewModel] FinalizeCollection done");
            OnPropertyChanged(nameof(StatusText));
        }
    }

    private void ResetCollection()
    {
        // Clears all per-acquisition state (trigger machine, time base, buffers, points, unit and
        // events) and then notifies every derived property.
        _triggerDetectionEnabled = false;
        _triggerAlarmState = TriggerAlarmState.Normal;
        _deviceClockReady = false;
        _useDeviceClock = false;
        _deviceTimeOrigin = 0;
        _nextSampleOffsetMs = 0;
        _latestTimeSeconds = 0;
        LastError = string.Empty;

        lock (_pendingLock)
        {
            _pendingFrames.Clear();
        }
        lock (_unsavedLock)
        {
            _unsavedPoints.Clear();
        }
        lock (_pointsLock)
        {
            _chartPoints.Clear();
            _cachedChartPoints = [];
        }
        LatestCurrentValue = 0;
        // The unit goes back to A, and the next first frame detects it again.
        CurrentUnit = "A";
        _unitDetermined = false;
        TriggerEvents.Clear();
        TriggerEventDisplays.Clear();
        PointsVersion++;
        OnPropertyChanged(nameof(ChartPoints));
        OnPropertyChanged(nameof(TriggerCount));
        OnPropertyChanged(nameof(TriggerCountColor));
        OnPropertyChanged(nameof(YAxisMin));
        OnPropertyChanged(nameof(YAxisMax));
        OnPropertyChanged(nameof(StatusText));
    }

    private void CloseOpenTriggerEvent()
    {
        // Does nothing unless an alarm is active; the end time used is the time of the last
        // received point.
        if (_triggerAlarmState != TriggerAlarmState.Triggered)
            return;
        var last = TriggerEvents.LastOrDefault();
        if (last != null && last.EndTime == null)
            last.EndTime = _latestTimeSeconds;
        _triggerAlarmState = TriggerAlarmState.Normal;
        OnPropertyChanged(nameof(TriggerEvents));
        OnPropertyChanged(nameof(TriggerCount));
        RefreshTriggerDisplays();
    }

    // ── Trigger Alarm Recording ──

    /// <summary>
    /// Determines which alarm state a value falls into according to the current
    /// trigger config.
    /// </summary>
    private TriggerAlarmState ClassifyTriggerState(double value)
    {
        var config = TriggerConfig;

        if (config.Mode == TriggerMode.Threshold)
        {
            // Equal uses a tolerance of 0.0005. For example, threshold 1.0 triggers for 0.9996 but
            // not for 0.9994.
            return config.Operator switch
            {
                ThresholdOperator.GreaterThan => value > config.Threshold
                    ? TriggerAlarmState.Triggered : TriggerAlarmState.Normal,
                ThresholdOperator.LessThan => value < config.Threshold
                    ? TriggerAlarmState.Triggered : TriggerAlarmState.Normal,
                ThresholdOperator.Equal => Math.Abs(value - config.Threshold) < 0.0005
                    ? TriggerAlarmState.Triggered : TriggerAlarmState.Normal,
                _ => TriggerAlarmState.Normal
            };
        }

        // WindowInside / WindowOutside
        bool inside = value >= config.LowerLimitLine && value <= config.UpperLimitLine;
        // Limits are inclusive in both window modes: a value equal to either line counts as
        // inside.
        if (config.Mode == TriggerMode.WindowInside)
        {
            // Alarm when inside the window
            return inside
                ? TriggerAlarmState.Triggered
                : TriggerAlarmState.Normal;
        }
        else // WindowOutside
        {
            // Alarm when outside the window
            return inside
                ? TriggerAlarmState.Normal
                : TriggerAlarmState.Triggered;
        }
    }

    /// <summary>
    /// Edge-triggered: a run of triggered samples yields one event. For example, with threshold
    /// &gt;5 the values 1, 6, 7, 2 open an event at the time of the 6 and close it at the time of
    /// the 2.
    /// </summary>
    private void HandleTriggerAlarm(double value, double currentTime)
    {
        var newState = ClassifyTriggerState(value);

        // Detection disabled — close any open alarm for display/export
        if (!_triggerDetectionEnabled)
        {
            if (_triggerAlarmState == TriggerAlarmState.Triggered)
            {
                var ev = TriggerEvents.LastOrDefault();
                if (ev != null && ev.EndTime == null)
                    ev.EndTime = currentTime;
                _triggerAlarmState = TriggerAlarmState.Normal;
                RefreshTriggerDisplays();
            }
            return;
        }

        // State transition: Normal → Triggered
        if (newState == TriggerAlarmState.Triggered && newState != _triggerAlarmState)
        {
            // Each event starts open, with EndTime null, and the beep plays once per event.
            TriggerEvents.Add(new TriggerEvent { StartTime = currentTime, EndTime = null });
            OnPropertyChanged(nameof(TriggerEvents));
            OnPropertyChanged(nameof(TriggerCount));
            OnPropertyChanged(nameof(TriggerCountColor));
            RefreshTriggerDisplays();
            PlayAlarm();
        }

        // Close the event immediately when value recovers
        if (newState == TriggerAlarmState.Normal &&
            _triggerAlarmState == TriggerAlarmState.Triggered)
        {
            var lastEvent = TriggerEvents.LastOrDefault();
            if (lastEvent != null && lastEvent.EndTime == null)
                lastEvent.EndTime = currentTime;
            RefreshTriggerDisplays();
        }

        // While detection is on, the stored state always follows the latest sample.
        _triggerAlarmState = newState;
    }

    /// <summary>重新计算所有触发事件的显示文字（1-based index, formatted times）</summary>
    private void RefreshTriggerDisplays()
    {
        // Rebuilt from scratch on every change; with three events the displayed numbers run 3, 2,
        // 1.
        TriggerEventDisplays.Clear();
        for (int i = TriggerEvents.Count - 1; i >= 0; i--)
        {
            TriggerEventDisplays.Add(new TriggerEventDisplay(i + 1, TriggerEvents[i]));
        }
    }

    private static void PlayAlarm()
    {
        // Play a 200ms beep - audible alarm
        Task.Run(() =>
        {
            try
            {
                // Console.Beep blocks for its duration, so it runs on the thread pool; any
                // exception it throws is swallowed.
                Console.Beep(800, 200);
            }
            catch { }
        });
    }

    public void Dispose()
    {
        // 尽早退订授权状态变更事件
        if (App.Dog != null)
        {
            App.Dog.StateChanged -= OnDogStateChanged;
        }
        // Finalizes before the services are disposed, so pending points and events reach the
        // database while it is still open.
        FinalizeCollection();
        SaveSettings();
        _autoSaveTimer.Dispose();
        _dbService.Dispose();
        _serialService.Dispose();
    }

    private void OnDogStateChanged(object? sender, DogState state)
    {
        // Raises property notifications, so when it is called from another thread it re-posts
        // itself to the dispatcher.
        if (!_dispatcher.HasThreadAccess)
        {
            _dispatcher.TryEnqueue(() => OnDogStateChanged(sender, state));
            return;
        }
        // 授权状态变更 — 通知 UI 刷新
        OnPropertyChanged(nameof(IsLicenseReady));
        OnPropertyChanged(nameof(CanStart));
        OnPropertyChanged(nameof(CanExport));
        OnPropertyChanged(nameof(CanBrowseHistory));
        OnPropertyChanged(nameof(StatusText));
        // The stop task is not awaited; StopCollectionAsync finalizes the session on its own.
        if (state.IsLocked && IsCollecting)
        {
            // 授权被拔除时自动停止采集
            _ = StopCollectionAsync();
        }
    }

    // ── Manual Refresh ──

    [RelayCommand]
    public async Task RefreshPortsAsync()
    {
        await LoadPortsAsync();
    }

    // ── Formatting Helpers ──
    private static string FormatTimeMs(double seconds)
    {
        // Truncates to whole milliseconds and formats as mm:ss.fff. For example, 75.4321 s gives
        // 01:15.432. Minutes do not wrap at an hour, so 3725 s gives 62:05.000.
        int totalMs = (int)(seconds * 1000);
        int min = totalMs / 60000;
        int sec = (totalMs % 60000) / 1000;
        int ms = totalMs % 1000;
        return $"{min:D2}:{sec:D2}.{ms:D3}";
    }
}
