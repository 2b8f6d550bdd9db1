/*
 * Tests of MonitoringViewModel: live readings become chart points trimmed to a time window, an
 * axis with auto-scaling off keeps the limits set on it, and CSV export writes one row per reading
 * between start and stop. Readings are built here with fixed times counted from Start, so the
 * window trimming and the CSV time column give exact values.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WireView2.Device;
using WireView2.ViewModels;

namespace WireView2.Tests;

public class MonitoringTests
{
    private static readonly DateTime Start = new(2026, 1, 1, 12, 0, 0);

    /// <summary>
    /// Only Wires is taken from a parsed record, whose timestamp 0 is ignored; Time and
    /// Temperatures are set directly. With the default 4000 mA, wire 2 carries 4.1 A.
    /// </summary>
    private static DeviceReading Reading(int seconds, ushort milliamps = 4000) =>
        new()
        {
            Time = Start.AddSeconds(seconds),
            Wires = DeviceReading.Parse(TestApp.Record(0, 12000, milliamps)).Wires,
            Temperatures = [40, 35]
        };

    [AvaloniaFact]
    public void ReadingsBecomePointsAndPointsOlderThanTheWindowGo()
    {
        var folder = TestApp.TempFolder();
        var vm = new MainWindowViewModel(new DeviceConnection(), new SettingsViewModel(folder, folder));
        vm.Monitoring.TimeWindowSeconds = 60;

        // With a 60 s window, the reading at 70 s makes 10 s the oldest time kept, so the 0 s
        // point is dropped and the 30 s point stays.
        foreach (var seconds in new[] { 0, 30, 70 })
        {
            vm.OnReading(Reading(seconds));
        }

        Dispatcher.UIThread.RunJobs();
        var current = vm.Monitoring.TelemetryItems.Single(item => item.Name == "Wire 2 A");
        Assert.Equal([Start.AddSeconds(30).Ticks, Start.AddSeconds(70).Ticks], current.Points.Select(p => p.X!.Value));
        Assert.All(current.Points, p => Assert.Equal(4.1, p.Y));
        // Current series are expected on the Y axis at index 1; index 2 is the power axis tested
        // below.
        Assert.Equal(1, current.Series.ScalesYAt);

        current.IsVisible = false;
        Assert.False(current.Series.IsVisible);
    }

    [Fact]
    public void AxisOffAutoHoldsItsLimits()
    {
        var vm = new MonitoringViewModel(new DeviceConnection());
        vm.PowerAxis.IsAuto = false;
        vm.PowerAxis.Min = 100;
        vm.PowerAxis.Max = 400;
        Assert.Equal((100.0, 400.0), (vm.YAxes[2].MinLimit, vm.YAxes[2].MaxLimit));

        vm.PowerAxis.IsAuto = true;
        // Turning auto-scaling back on sets both limits to null.
        Assert.Equal((null, null), (vm.YAxes[2].MinLimit, vm.YAxes[2].MaxLimit));
    }

    [Fact]
    public void CsvExportWritesARowAReadingUntilStopped()
    {
        var vm = new MonitoringViewModel(new DeviceConnection());
        var path = Path.Combine(TestApp.TempFolder(), "monitoring.csv");

        vm.StartCsvExport(path);
        Assert.Equal((true, "Stop export"), (vm.IsExportingCsv, vm.ExportCsvButtonText));
        vm.AddReading(Reading(0));
        vm.AddReading(Reading(1, 5000));
        vm.StopCsvExport();
        // This reading comes after the stop, so it must not be written.
        vm.AddReading(Reading(2));

        Assert.Equal((false, "Export CSV…"), (vm.IsExportingCsv, vm.ExportCsvButtonText));
        var lines = File.ReadAllLines(path);
        Assert.Equal(3, lines.Length);
        Assert.StartsWith("time,Wire 1 V,", lines[0]);
        // The header has 16 columns: the time, six voltages, six currents and three more.
        Assert.Equal(16, lines[0].Split(',').Length);
        // The second row comes from the 5000 mA reading: 12 to 12.005 V, then 5 and 5.1 A, with
        // the time in round-trip "o" format.
        Assert.StartsWith($"{Start.AddSeconds(1):o},12,12.001,12.002,12.003,12.004,12.005,5,5.1,", lines[2]);
    }
}
