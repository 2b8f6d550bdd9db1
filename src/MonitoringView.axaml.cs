/*
 * Code-behind whose export button toggles CSV export on the bound view model: a click during an
 * export stops it, otherwise it asks for a save location and starts exporting there.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using System;
using System.IO;
using WireView2.ViewModels;

namespace WireView2.Views;

public partial class MonitoringView : UserControl
{
    private static readonly FilePickerFileType CsvFileType =
        new("CSV")
        {
            Patterns = ["*.csv"]
        };

    public MonitoringView()
    {
        InitializeComponent();
    }

    private async void OnExportCsvClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not MonitoringViewModel vm)
            return;

        // The same button doubles as a stop button while an export is running.
        if (vm.IsExportingCsv)
        {
            vm.StopCsvExport();
            return;
        }
        
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel?.StorageProvider is null)
            return;

        var suggestedName = $"monitoring-{DateTime.Now:yyyyMMdd-HHmmss}.csv";

        var file = await topLevel.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export CSV",
            SuggestedFileName = suggestedName,
            DefaultExtension = "csv",
            FileTypeChoices = new[] { CsvFileType }
        });

        if (file is null)
            return;

        // A picked file with no local filesystem path is dropped, because export needs a path
        // string.
        var path = file.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
            return;

        // A name chosen without an extension, such as "log", becomes "log.csv".
        if (string.IsNullOrWhiteSpace(Path.GetExtension(path)))
            path += ".csv";

        vm.StartCsvExport(path);
    }
}
