/*
 * Code-behind for a logging panel that turns three button clicks into file dialogs and passes the
 * chosen local path to the LoggingViewModel held in DataContext. Each handler follows the same
 * steps: check the view model type, get the storage provider of the hosting TopLevel, show an open
 * or save picker, turn the picked item into a local filesystem path, then await the matching view
 * model method. If the DataContext is wrong, there is no storage provider, the dialog is cancelled
 * or the item has no local path, the handler returns without calling the view model.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WireView2.ViewModels;

namespace WireView2.Views
{
    public partial class LoggingView : UserControl
    {
        /// <summary>
        /// Static, so all instances share it; it is the open filter and the only save choice, so
        /// log dialogs offer only *.wvl files.
        /// </summary>
        private static readonly FilePickerFileType LogFileType = new("WireView2 Device Log")
        {
            Patterns = new[] { "*.wvl" }
        };

        private static readonly FilePickerFileType CsvFileType = new("CSV")
        {
            Patterns = new[] { "*.csv" }
        };

        public LoggingView()
        {
            InitializeComponent();
        }

        private async void OnLoadFileClicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not LoggingViewModel vm)
            {
                return;
            }

            // GetTopLevel gives the hosting window or view, and is null when the control is not
            // attached to a visual tree; the null-conditional covers both that and a missing
            // provider.
            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider is null)
            {
                return;
            }

            var storageProvider = topLevel.StorageProvider;
            var options = new FilePickerOpenOptions
            {
                Title = "Open device log",
                AllowMultiple = false,
                FileTypeFilter = new[] { LogFileType }
            };

            var selection = await storageProvider.OpenFilePickerAsync(options);
            // A cancelled picker returns an empty list, and because AllowMultiple is false only
            // the first entry is used.
            var file = selection.Count > 0 ? selection[0] : null;
            if (file is null)
            {
                return;
            }

            // TryGetLocalPath yields null for storage items with no filesystem path, and the view
            // model takes a plain path string, so such items are dropped.
            var path = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            await vm.LoadFromFileAsync(path);
        }

        private async void OnSaveFileClicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not LoggingViewModel vm)
            {
                return;
            }

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider is null)
            {
                return;
            }

            // The suggested name carries the local time to the second, so two saves in the same
            // second suggest the same name.
            var defaultName = $"log-{DateTime.Now:yyyyMMdd-HHmmss}.wvl";

            var storageProvider = topLevel.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = "Save device log",
                SuggestedFileName = defaultName,
                DefaultExtension = "wvl",
                FileTypeChoices = new[] { LogFileType }
            };

            var file = await storageProvider.SaveFilePickerAsync(options);
            if (file is null)
            {
                return;
            }

            var path = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // If the returned path still has no extension, a typed name "run1" is saved as
            // "run1.wvl", while "run1.txt" keeps its own extension.
            if (string.IsNullOrWhiteSpace(Path.GetExtension(path)))
            {
                path += ".wvl";
            }

            await vm.SaveToFileAsync(path);
        }

        /// <summary>
        /// Same flow as saving a log, but with the CSV file type and ExportCsvAsync.
        /// </summary>
        private async void OnExportCsvClicked(object? sender, RoutedEventArgs e)
        {
            if (DataContext is not LoggingViewModel vm)
            {
                return;
            }

            var topLevel = TopLevel.GetTopLevel(this);
            if (topLevel?.StorageProvider is null)
            {
                return;
            }

            var defaultName = $"log-{DateTime.Now:yyyyMMdd-HHmmss}.csv";

            var storageProvider = topLevel.StorageProvider;
            var options = new FilePickerSaveOptions
            {
                Title = "Export CSV",
                SuggestedFileName = defaultName,
                DefaultExtension = "csv",
                FileTypeChoices = new[] { CsvFileType }
            };

            var file = await storageProvider.SaveFilePickerAsync(options);
            if (file is null)
            {
                return;
            }

            var path = file.TryGetLocalPath();
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            // Same extension rule as for logs: "run1" becomes "run1.csv".
            if (string.IsNullOrWhiteSpace(Path.GetExtension(path)))
            {
                path += ".csv";
            }

            await vm.ExportCsvAsync(path);
        }
    }
}
