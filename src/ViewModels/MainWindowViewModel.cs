/*
 * Ties the device connection to the pages. It builds each page's view model, moves every reading
 * and connection change onto the UI thread, and swaps CurrentView when a navigation command runs.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WireView2.Device;

namespace WireView2.ViewModels;

public partial class MainWindowViewModel : ObservableObject
{
    private readonly DeviceConnection _device;

    [ObservableProperty]
    private object _currentView;

    /// <summary>The latest reading, or null before the first one.</summary>
    [ObservableProperty]
    private DeviceReading? _summary;

    public MainWindowViewModel(DeviceConnection device, SettingsViewModel settings)
    {
        _device = device;
        Status = new StatusViewModel(device);
        Monitoring = new MonitoringViewModel(device);
        Logging = new LoggingViewModel(device);
        Settings = settings;
        // Overview is set by its initializer before the constructor body runs, so the first page
        // is never null.
        _currentView = Overview;
        device.ReadingReceived += OnReading;
        // ConnectionChanged comes from the worker thread. The handler reads the connection's state
        // when it runs on the UI thread, so it shows the latest state, not the state at the event.
        device.ConnectionChanged += () => Dispatcher.UIThread.Post(OnConnectionChanged);
    }

    public StatusViewModel Status { get; }
    public OverviewViewModel Overview { get; } = new();
    public MonitoringViewModel Monitoring { get; }
    public LoggingViewModel Logging { get; }
    public DeviceViewModel Device { get; } = new();
    public SettingsViewModel Settings { get; }

    /// <summary>Takes a reading as the connection hands it on, on its worker thread.</summary>
    public void OnReading(DeviceReading reading) => Dispatcher.UIThread.Post(() =>
    {
        // Posting keeps bound properties and the chart's point collections on the UI thread.
        Summary = reading;
        Overview.Reading = reading;
        Status.Apply(reading);
        Monitoring.AddReading(reading);
    });

    private void OnConnectionChanged()
    {
        Status.IsRunning = _device.IsConnected;
        Status.ActiveDeviceLabel = _device.Info is { } info ? $"{info.Model} ({info.Port})" : StatusViewModel.NoDevice;
        Device.Info = _device.Info;
    }

    [RelayCommand]
    private void NavigateOverview() => CurrentView = Overview;

    [RelayCommand]
    private void NavigateMonitoring() => CurrentView = Monitoring;

    [RelayCommand]
    private void NavigateLogging() => CurrentView = Logging;

    [RelayCommand]
    private void NavigateDevice() => CurrentView = Device;

    [RelayCommand]
    private void NavigateSettings() => CurrentView = Settings;
}
