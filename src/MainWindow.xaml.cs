using System;
using System.ComponentModel;
using DC100WinUI3.Models;
using DC100WinUI3.ViewModels;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DC100WinUI3;

public sealed partial class MainWindow : Window
{
    public MainViewModel ViewModel { get; }
    public TriggerMode[] TriggerModes { get; } = Enum.GetValues<TriggerMode>();
    public ThresholdOperator[] ThresholdOperators { get; } = Enum.GetValues<ThresholdOperator>();
    public YAxisAutoMode[] YAxisAutoModes { get; } = Enum.GetValues<YAxisAutoMode>();

    public MainWindow()
    {
        // App.Dog is set by now, so the view model sees the licence state from the start.
        ViewModel = new MainViewModel();
        InitializeComponent();
        // The export's chart picture is captured through App.ScopeChart.
        Chart.Loaded += (_, _) => App.ScopeChart = Chart;
        ViewModel.ErrorDialogRequested += (_, message) => ShowMessage("错误", message);
        ViewModel.InfoDialogRequested += (_, message) => ShowMessage("提示", message);
        ViewModel.ProgressDialogRequested += (_, busy) =>
            BusyOverlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        ViewModel.PropertyChanged += OnViewModelPropertyChanged;
        // Disposing finalizes a running session and saves the settings.
        Closed += (_, _) => ViewModel.Dispose();
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The saved sessions are listed again when their tab opens and when a collection ends.
        if (e.PropertyName == nameof(MainViewModel.ActiveTab) && ViewModel.ActiveDataTab
            || e.PropertyName == nameof(MainViewModel.IsCollecting) && !ViewModel.IsCollecting)
        {
            RefreshSessions();
        }
    }

    private void RefreshSessions() => SessionList.ItemsSource = ViewModel.ListSessions();

    private async void ShowMessage(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "确定",
            XamlRoot = Content.XamlRoot,
        };
        await dialog.ShowAsync();
    }

    private async void TriggerSettings_Click(object sender, RoutedEventArgs e)
    {
        // The dialog edits a clone, so Cancel leaves the applied settings untouched.
        var edit = ViewModel.TriggerConfig.Clone();
        TriggerModeBox.SelectedItem = edit.Mode;
        TriggerOperatorBox.SelectedItem = edit.Operator;
        ThresholdBox.Value = edit.Threshold;
        LowerLimitBox.Value = edit.LowerLimitLine;
        UpperLimitBox.Value = edit.UpperLimitLine;
        TriggerDialog.XamlRoot = Content.XamlRoot;
        if (await TriggerDialog.ShowAsync() != ContentDialogResult.Primary) return;

        edit.Mode = (TriggerMode)TriggerModeBox.SelectedItem;
        edit.Operator = (ThresholdOperator)TriggerOperatorBox.SelectedItem;
        edit.Threshold = ThresholdBox.Value;
        edit.LowerLimitLine = LowerLimitBox.Value;
        edit.UpperLimitLine = UpperLimitBox.Value;
        ViewModel.ApplyTriggerConfigCommand.Execute(edit);
    }

    private void TriggerEvent_Click(object sender, ItemClickEventArgs e)
    {
        // An open event has no end yet, so it is focused at its start.
        var evt = (TriggerEventDisplay)e.ClickedItem;
        var end = evt.EndTime ?? evt.StartTime;
        var margin = Math.Max((end - evt.StartTime) * 0.5, 0.5);
        Chart.FocusTimeRange(evt.StartTime - margin, end + margin);
    }

    private void YRangeFlyout_Opening(object sender, object e)
    {
        YRangeMinBox.Value = ViewModel.YAxisMin;
        YRangeMaxBox.Value = ViewModel.YAxisMax;
    }

    private void ApplyYRange_Click(object sender, RoutedEventArgs e)
    {
        // AutoYAxis goes off first: turning it off seeds the manual range, which is then replaced.
        ViewModel.AutoYAxis = false;
        ViewModel.SetManualYAxisRange(YRangeMinBox.Value, YRangeMaxBox.Value);
        YRangeFlyout.Hide();
    }

    private void LoadSession_Click(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is SessionInfo session)
            ViewModel.LoadSession(session.SessionId);
    }

    private async void DeleteSession_Click(object sender, RoutedEventArgs e)
    {
        if (SessionList.SelectedItem is not SessionInfo session) return;
        var confirm = new ContentDialog
        {
            Title = "删除记录",
            Content = $"确定删除 {session.SessionName}？",
            PrimaryButtonText = "删除",
            CloseButtonText = "取消",
            XamlRoot = Content.XamlRoot,
        };
        if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
        ViewModel.DeleteSession(session.SessionId);
        RefreshSessions();
    }
}
