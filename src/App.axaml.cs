using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using WireView2.Device;
using WireView2.ViewModels;
using WireView2.Views;

namespace WireView2;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var device = new DeviceConnection();
            desktop.MainWindow = CreateMainWindow(device, new SettingsViewModel());
            desktop.Exit += (_, _) => device.Dispose();
            device.Start();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>Applies the settings and builds the main window on the device connection.</summary>
    public static MainWindow CreateMainWindow(DeviceConnection device, SettingsViewModel settings)
    {
        settings.Apply();
        var window = new MainWindow { DataContext = new MainWindowViewModel(device, settings) };
        // On X11 a window state set before the window is shown is dropped, so it is set once the window has opened.
        window.Opened += (_, _) => window.WindowState = settings.StartMinimized ? WindowState.Minimized : WindowState.Normal;
        return window;
    }
}
