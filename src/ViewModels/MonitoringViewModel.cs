/*
 * Drives the live chart. Each reading adds a point per channel at its local time, points older
 * than the time window are trimmed, and an optional CSV export appends the same values. The nested
 * TelemetryItem holds one channel's name, colour, points and line series, in the channel order of
 * DeviceReading.Channels.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore.Defaults;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using SkiaSharp;
using WireView2.Device;

namespace WireView2.ViewModels;

public partial class MonitoringViewModel : ChartViewModel
{
    private readonly DeviceConnection _device;
    private StreamWriter? _csv;

    [ObservableProperty]
    private int _timeWindowSeconds = 60;

    public MonitoringViewModel(DeviceConnection device)
        : base(new DateTimeAxis(TimeSpan.FromSeconds(1), time => time.ToString("HH:mm:ss")))
    {
        _device = device;
    }

    public TelemetryItem[] TelemetryItems => Items;

    /// <summary>How often the device connection reads a value.</summary>
    public int UpdateIntervalMs
    {
        get => _device.UpdateIntervalMs;
        // Writes straight into the connection, which reads it before its next wait; a change is
        // raised only when the value differs.
        set => SetProperty(_device.UpdateIntervalMs, value, _device, (d, v) => d.UpdateIntervalMs = v);
    }

    public bool IsExportingCsv => _csv != null;
    public string ExportCsvButtonText => IsExportingCsv ? "Stop export" : "Export CSV…";

    /// <summary>Adds a point to every series, drops those older than the window and exports a row.</summary>
    public void AddReading(DeviceReading reading)
    {
        var values = reading.Channels;
        // X is in ticks to match the DateTimeAxis. The point is added before trimming, so with a
        // window of zero or more each collection still holds it while the loop reads index 0.
        AddPoints(reading.Time.Ticks, values);
        // With a 60-second window and a reading at 12:00:30, points before 11:59:30 are removed
        // from the front, where the oldest sit.
        var oldest = (reading.Time - TimeSpan.FromSeconds(TimeWindowSeconds)).Ticks;
        foreach (var item in Items)
        {
            while (item.Points[0].X < oldest)
            {
                item.Points.RemoveAt(0);
            }
        }

        _csv?.WriteLine(CsvRow(reading.Time.ToString("o"), values));
    }

    public void StartCsvExport(string path)
    {
        // AutoFlush writes each row through to the file as it is added.
        var csv = new StreamWriter(path) { AutoFlush = true };
        csv.WriteLine(CsvHeader);
        SetCsv(csv);
    }

    public void StopCsvExport() => SetCsv(null);

    private void SetCsv(StreamWriter? csv)
    {
        // Disposing the previous writer first closes any running export before the new one takes
        // its place.
        _csv?.Dispose();
        _csv = csv;
        OnPropertyChanged(nameof(IsExportingCsv));
        OnPropertyChanged(nameof(ExportCsvButtonText));
    }

    /// <summary>One channel: its name, colour, series and check box.</summary>
    public partial class TelemetryItem : ObservableObject
    {
        public static readonly string[] Names =
        [
            .. Enumerable.Range(1, 6).Select(n => $"Wire {n} V"),
            .. Enumerable.Range(1, 6).Select(n => $"Wire {n} A"),
            "Total W", "Temperature 1 °C", "Temperature 2 °C"
        ];

        [ObservableProperty]
        private bool _isVisible = true;

        private TelemetryItem(int index)
        {
            Name = Names[index];
            // Hues step 24° per channel, from 0° to 336° over the 15 channels.
            Color = HsvColor.ToRgb(index * 24, 0.8, 0.9);
            Series = new LineSeries<ObservablePoint>
            {
                Name = Name,
                Values = Points,
                ScalesYAt = index < 6 ? 0 : index < 12 ? 1 : index < 13 ? 2 : 3,
                Stroke = new SolidColorPaint(new SKColor(Color.R, Color.G, Color.B), 2),
                Fill = null,
                GeometrySize = 0,
                LineSmoothness = 0
            };
        }

        public string Name { get; }
        public Color Color { get; }
        public ObservableCollection<ObservablePoint> Points { get; } = [];
        public LineSeries<ObservablePoint> Series { get; }

        public static TelemetryItem[] CreateAll() => Names.Select((_, i) => new TelemetryItem(i)).ToArray();

        /// <summary>
        /// Hides the series but keeps its points, so they reappear when it is shown again.
        /// </summary>
        partial void OnIsVisibleChanged(bool value) => Series.IsVisible = value;
    }
}
