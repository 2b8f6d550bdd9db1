/*
 * Holds the appearance and start-up settings and loads them from settings.json at construction.
 * Every later change applies the theme and background and rewrites the whole file. The auto-start
 * setting writes or deletes a desktop entry in the autostart folder.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WireView2.ViewModels;

/// <summary>The settings page; each change applies at once and is saved to a JSON file.</summary>
public partial class SettingsViewModel : ObservableObject
{
    private readonly string _file;
    private readonly string _autoStartEntry;
    private readonly bool _loaded;

    [ObservableProperty]
    private bool _autoStart;

    [ObservableProperty]
    private bool _startMinimized;

    [ObservableProperty]
    private string _selectedTheme = "System";

    [ObservableProperty]
    private string _selectedBackgroundColor = "SteelBlue";

    [ObservableProperty]
    private double _backgroundOpacity = 0.2;

    public SettingsViewModel()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.Create), "WireView2"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "autostart"))
    {
    }

    public SettingsViewModel(string folder, string autoStartFolder)
    {
        _file = Path.Combine(folder, "settings.json");
        _autoStartEntry = Path.Combine(autoStartFolder, "WireView2.desktop");
        // A file holding JSON null leaves the defaults. These assignments run before _loaded is
        // set, so they neither apply nor save. A saved true AutoStart still rewrites the desktop
        // entry with this process's path.
        if (File.Exists(_file) && JsonSerializer.Deserialize<Saved>(File.ReadAllText(_file)) is { } saved)
        {
            AutoStart = saved.AutoStart;
            StartMinimized = saved.StartMinimized;
            SelectedTheme = saved.SelectedTheme;
            SelectedBackgroundColor = saved.SelectedBackgroundColor;
            BackgroundOpacity = saved.BackgroundOpacity;
        }

        _loaded = true;
    }

    public string[] Themes { get; } = ["System", "Light", "Dark"];
    public string[] BackgroundColors { get; } = ["SteelBlue", "DarkSlateGray", "Navy", "DarkGreen", "Black", "White"];

    public void Apply()
    {
        // Needs Application.Current to be set, so it runs only once the application object exists.
        var app = Application.Current!;
        // Any theme name other than Light or Dark follows the system.
        app.RequestedThemeVariant = SelectedTheme switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default
        };
        // The colour name is parsed by Avalonia, and the opacity applies to the brush.
        app.Resources["AppBackgroundBrush"] = new SolidColorBrush(Color.Parse(SelectedBackgroundColor), BackgroundOpacity);
    }

    partial void OnAutoStartChanged(bool value)
    {
        if (value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_autoStartEntry)!);
            // The desktop entry runs the current executable when the desktop session starts.
            File.WriteAllText(_autoStartEntry,
                $"[Desktop Entry]\nType=Application\nName=WireView2\nExec=\"{Environment.ProcessPath}\"\n");
        }
        else if (File.Exists(_autoStartEntry))
        {
            File.Delete(_autoStartEntry);
        }
    }

    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (!_loaded)
        {
            return;
        }

        Apply();
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        // Each change saves a full snapshot of all five settings.
        File.WriteAllText(_file, JsonSerializer.Serialize(
            new Saved(AutoStart, StartMinimized, SelectedTheme, SelectedBackgroundColor, BackgroundOpacity)));
    }

    private sealed record Saved(
        bool AutoStart, bool StartMinimized, string SelectedTheme, string SelectedBackgroundColor, double BackgroundOpacity);
}
