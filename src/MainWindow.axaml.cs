/*
 * Sets up the main window: builds its title from assembly metadata, widens or narrows a navigation
 * border as the pointer enters or leaves it, and logs which background image is in use once the
 * window opens. Pointer handlers are attached only when a Border named NavPane exists.
 */
using System;
using System.Reflection;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;

namespace WireView2.Views;

public partial class MainWindow : Window
{
    private const double CollapsedWidth = 56;
    private const double ExpandedWidth = 180;

    public MainWindow()
    {
        InitializeComponent();
        Title = GetTitleWithVersion();

        var navPane = this.FindControl<Border>("NavPane");
        if (navPane != null)
        {
            navPane.PointerEntered += (_, __) => ExpandNav(navPane, true);
            navPane.PointerExited += (_, __) => ExpandNav(navPane, false);
        }
    }

    private static string GetTitleWithVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        var title = assembly.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? "WireView2";
        var informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

        if (!string.IsNullOrWhiteSpace(informationalVersion))
        {
            // An informational version such as "1.2.3+abcdef1234567" splits at '+' into "1.2.3"
            // and the hash, giving a title like "WireView2 v1.2.3 (abcdef12)".
            var versionParts = informationalVersion.Split('+');
            if (versionParts.Length > 0)
            {
                title += $" v{versionParts[0]}";
            }

            if (versionParts.Length > 1)
            {
                var shortHash = versionParts[1];
                // Hashes shorter than eight characters are kept whole.
                if (shortHash.Length >= 8)
                {
                    shortHash = shortHash[..8];
                }

                title += $" ({shortHash})";
            }

            return title;
        }

        // Used only when the informational version is missing or blank.
        var version = assembly.GetName().Version;
        return version == null ? title : $"{title} v{version}";
    }

    protected override void OnOpened(EventArgs e)
    {
        base.OnOpened(e);

        var theme = ActualThemeVariant;
        // An image brush set directly on the window is reported in place of the theme resource,
        // and each branch returns so only one line is logged.
        if (Background is Avalonia.Media.ImageBrush bgImageBrush)
        {
            Console.WriteLine($"Theme={theme}, BackgroundImage={bgImageBrush.Source}");
            return;
        }

        if (TryGetResource("AppBackgroundBrush", theme, out var bgResource) &&
            bgResource is Avalonia.Media.ImageBrush resourceBrush)
        {
            Console.WriteLine($"Theme={theme}, ResourceImage={resourceBrush.Source}");
            return;
        }

        Console.WriteLine($"Theme={theme}, AppBackgroundBrush not found.");
    }

    private static void ExpandNav(Border navPane, bool expand)
    {
        // The "expanded" class and the width change together on each enter or leave.
        navPane.Classes.Set("expanded", expand);
        navPane.Width = expand ? ExpandedWidth : CollapsedWidth;
    }
}
