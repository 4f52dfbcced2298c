/*
 * Starts a DogService that uses a JSON file under the user's local application data folder, then
 * creates and activates the main window. Static properties let other code reach the window, the
 * service and a chart control.
 */
using Microsoft.UI.Xaml;
using System;
using System.IO;
using System.Threading.Tasks;
using DC100WinUI3.Services;
using DC100WinUI3.Controls;

namespace DC100WinUI3;

public partial class App : Application
{
    private Window? _window;

    public static Window? MainWindow { get; private set; }
    public static ScopeChartControl? ScopeChart { get; set; }
    public static DogService? Dog { get; private set; }

    public App()
    {
        InitializeComponent();
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        Dog = new DogService(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DC100WinUI3", "dog_trial.json"));
        // The service is started before the main window is constructed.
        Dog.Start();
        _window = new MainWindow();
        MainWindow = _window;
        _window.Activate();
    }

    public static Task<byte[]?> CaptureChartBytesAsync()
    {
        // Yields a completed null result, not an exception, while no chart has been assigned.
        if (ScopeChart is null) return Task.FromResult<byte[]?>(null);
        return ScopeChart.CaptureChartBytesAsync();
    }
}
