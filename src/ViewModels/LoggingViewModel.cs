/*
 * Reads the device's stored log in blocks, keeps it as raw concatenated 36-byte records, and can
 * save, load, export and chart it. Show is the one place that replaces the log and rebuilds the
 * series, so the chart matches what Save and Export write.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LiveChartsCore.SkiaSharpView;
using WireView2.Device;

namespace WireView2.ViewModels;

public partial class LoggingViewModel(DeviceConnection device) : ChartViewModel(new Axis { Name = "Time (s)" })
{
    /// <summary>The last log, as the device sent it or as a .wvl file holds it.</summary>
    private byte[] _log = [];
    private CancellationTokenSource? _cancel;

    [ObservableProperty]
    private string _statusText = "No log read.";

    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private bool _isBusy;

    public MonitoringViewModel.TelemetryItem[] SeriesItems => Items;

    private int RecordCount => _log.Length / DeviceReading.Size;

    public async Task SaveToFileAsync(string path)
    {
        if (_log.Length == 0)
        {
            StatusText = "Nothing to save: no log has been read or loaded.";
            return;
        }

        await File.WriteAllBytesAsync(path, _log);
        StatusText = $"Saved {RecordCount} records to {path}.";
    }

    public async Task LoadFromFileAsync(string path)
    {
        var log = await File.ReadAllBytesAsync(path);
        // Rejecting partial records here keeps ParseAll from meeting a short last chunk. An empty
        // file passes and clears the chart.
        if (log.Length % DeviceReading.Size != 0)
        {
            StatusText = $"{path} is not a device log: its length is not a whole number of records.";
            return;
        }

        Show(log);
        StatusText = $"Loaded {RecordCount} records from {path}.";
    }

    public async Task ExportCsvAsync(string path)
    {
        // Rows use the device's timestamp, not the local clock. With no log, only the header is
        // written.
        var rows = DeviceReading.ParseAll(_log).Select(r => CsvRow(r.TimeStamp.ToString(), r.Channels));
        await File.WriteAllLinesAsync(path, rows.Prepend(CsvHeader));
        StatusText = $"Exported {RecordCount} records to {path}.";
    }

    [RelayCommand]
    private async Task Read()
    {
        if (!device.IsConnected)
        {
            StatusText = "No device connected.";
            return;
        }

        IsBusy = true;
        Progress = 0;
        _cancel = new CancellationTokenSource();
        var log = new MemoryStream();
        try
        {
            // Task.Run keeps the blocking serial calls off the UI thread. Each await resumes on
            // the UI thread, so Progress and StatusText can be set there.
            var length = await Task.Run(device.ReadLogLength);
            // Cancellation is checked before each block, so a cancelled read keeps and shows the
            // records already read. With 150 records the blocks are 0+64, 64+64 and 128+22, and
            // Progress ends at 150/150 = 1.
            for (uint first = 0; first < length && !_cancel.IsCancellationRequested; first += DeviceConnection.MaxLogBlock)
            {
                var count = (ushort)Math.Min(DeviceConnection.MaxLogBlock, length - first);
                log.Write(await Task.Run(() => device.ReadLogRecords(first, count)));
                Progress = (double)(first + count) / length;
                StatusText = $"Reading the device's log: {first + count} of {length} records…";
            }

            Show(log.ToArray());
            StatusText = $"{(_cancel.IsCancellationRequested ? "Read cancelled" : "Read")}: {RecordCount} records.";
        }
        catch (Exception e)
        {
            StatusText = $"Read failed: {e.Message}";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void Cancel() => _cancel?.Cancel();

    [RelayCommand]
    private void Clear()
    {
        Show([]);
        StatusText = "History cleared.";
    }

    // Replaces the log and rebuilds every series from scratch, using the device timestamp as X.
    private void Show(byte[] log)
    {
        _log = log;
        foreach (var item in Items)
        {
            item.Points.Clear();
        }

        foreach (var reading in DeviceReading.ParseAll(log))
        {
            AddPoints(reading.TimeStamp, reading.Channels);
        }
    }
}
