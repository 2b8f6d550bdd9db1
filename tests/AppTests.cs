/*
 * Headless UI tests of the main window and the settings view model, each working in its own
 * temporary folder from TestApp.TempFolder. The window test builds the window through
 * App.CreateMainWindow, runs each navigation command in turn and checks that the matching view is
 * in the visual tree once queued UI jobs have run. The settings tests set properties on one
 * SettingsViewModel and read them back through a second one built on the same folder, so each
 * setter is expected to apply and persist its value at once.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Windows.Input;
using WireView2.Device;
using WireView2.ViewModels;
using WireView2.Views;

namespace WireView2.Tests;

public class AppTests
{
    [AvaloniaFact]
    public void MainWindowOpensAndShowsEachPage()
    {
        var folder = TestApp.TempFolder();
        using var device = new DeviceConnection();
        // The same temporary folder serves as both SettingsViewModel arguments; the auto-start
        // test below shows that the second one is where the desktop entry is written.
        var window = App.CreateMainWindow(device, new SettingsViewModel(folder, folder));
        window.Show();
        var vm = (MainWindowViewModel)window.DataContext!;
        Assert.StartsWith("WireView2 v", window.Title);

        // Queued dispatcher jobs must run before the first page is in the visual tree; Overview is
        // expected to be the start page.
        Dispatcher.UIThread.RunJobs();
        Assert.Single(window.GetVisualDescendants().OfType<OverviewView>());
        // Overview comes last, so navigating back to the start page from another page is checked
        // too.
        var pages = new (ICommand Command, Type View)[]
        {
            (vm.NavigateMonitoringCommand, typeof(MonitoringView)), (vm.NavigateLoggingCommand, typeof(LoggingView)),
            (vm.NavigateDeviceCommand, typeof(DeviceView)), (vm.NavigateSettingsCommand, typeof(SettingsView)),
            (vm.NavigateOverviewCommand, typeof(OverviewView))
        };
        foreach (var (command, view) in pages)
        {
            command.Execute(null);
            Dispatcher.UIThread.RunJobs();
            Assert.Contains(window.GetVisualDescendants(), v => v.GetType() == view);
        }

        var navPane = window.FindControl<Border>("NavPane")!;
        window.MouseMove(new Point(20, 100));
        // GetBaseValue leaves out animated values, so the widened 180 width is seen right after
        // the pointer move without waiting for a transition.
        Assert.Equal(180, navPane.GetBaseValue(Layoutable.WidthProperty).Value);
    }
}

public class SettingsTests
{
    [AvaloniaFact]
    public void SettingsAreAppliedSavedAndReadBack()
    {
        var folder = TestApp.TempFolder();
        var settings = new SettingsViewModel(folder, folder)
        {
            SelectedTheme = "Dark",
            SelectedBackgroundColor = "Navy",
            BackgroundOpacity = 0.5,
            StartMinimized = true
        };
        // Setting SelectedTheme in the initializer has already changed the application theme,
        // before any window exists.
        Assert.Equal(ThemeVariant.Dark, Application.Current!.RequestedThemeVariant);
        settings.SelectedTheme = "Light";
        Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);

        var again = new SettingsViewModel(folder, folder);
        Assert.Equal(("Light", "Navy", 0.5, true),
            (again.SelectedTheme, again.SelectedBackgroundColor, again.BackgroundOpacity, again.StartMinimized));
        // Theme and background brush are reset here, so the checks below pass only if creating the
        // main window applies the saved settings again.
        Application.Current.RequestedThemeVariant = ThemeVariant.Dark;
        Application.Current.Resources.Remove("AppBackgroundBrush");
        var window = App.CreateMainWindow(new DeviceConnection(), again);
        window.Show();
        Dispatcher.UIThread.RunJobs();
        Assert.Equal(ThemeVariant.Light, Application.Current.RequestedThemeVariant);
        var brush = (SolidColorBrush)Application.Current.Resources["AppBackgroundBrush"]!;
        Assert.Equal((Colors.Navy, 0.5), (brush.Color, brush.Opacity));
        Assert.Equal(WindowState.Minimized, window.WindowState);
    }

    [AvaloniaFact]
    public void AutoStartWritesAndRemovesTheDesktopEntry()
    {
        var folder = TestApp.TempFolder();
        var autoStart = Path.Combine(folder, "autostart");
        var settings = new SettingsViewModel(folder, autoStart) { AutoStart = true };
        // The second constructor argument is the folder that receives WireView2.desktop, and its
        // Exec line quotes the path of the running process.
        var entry = File.ReadAllText(Path.Combine(autoStart, "WireView2.desktop"));
        Assert.Contains($"Exec=\"{Environment.ProcessPath}\"", entry);

        settings.AutoStart = false;
        Assert.False(File.Exists(Path.Combine(autoStart, "WireView2.desktop")));
    }
}
