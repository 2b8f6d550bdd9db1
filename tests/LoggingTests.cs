/*
 * Tests of how LoggingViewModel loads, saves and exports device log files, built from
 * TestApp.Record records laid end to end. Loaded writes a three-record log to a fresh folder and
 * loads it, and every test but the last starts from that state. The checks cover the chart series,
 * the status text, byte-exact saving, CSV export, refusing a file that is not a log, and reading
 * with no device connected.
 */
using WireView2.Device;
using WireView2.ViewModels;

namespace WireView2.Tests;

public class LoggingTests
{
    /// <summary>
    /// Three records with timestamps 10 to 12, falling voltage and rising current; this static
    /// field is shared by every test.
    /// </summary>
    private static readonly byte[] Log = [.. TestApp.Record(10, 12000, 4000), .. TestApp.Record(11, 11900, 5000), .. TestApp.Record(12, 11800, 6000)];

    private static async Task<(LoggingViewModel Vm, string Folder)> Loaded()
    {
        var folder = TestApp.TempFolder();
        await File.WriteAllBytesAsync(Path.Combine(folder, "log.wvl"), Log);
        var vm = new LoggingViewModel(new DeviceConnection());
        await vm.LoadFromFileAsync(Path.Combine(folder, "log.wvl"));
        return (vm, folder);
    }

    [Fact]
    public async Task LoadingALogFillsTheHistoryAndChart()
    {
        var (vm, folder) = await Loaded();

        Assert.Equal($"Loaded 3 records from {Path.Combine(folder, "log.wvl")}.", vm.StatusText);
        var total = vm.SeriesItems.Single(item => item.Name == "Total W");
        // The X values are the raw record timestamps, not wall-clock times.
        Assert.Equal([10.0, 11.0, 12.0], total.Points.Select(p => p.X!.Value));
        Assert.Equal(DeviceReading.Parse(TestApp.Record(11, 11900, 5000)).WattsActual, total.Points[1].Y);

        vm.ClearCommand.Execute(null);
        Assert.All(vm.SeriesItems, item => Assert.Empty(item.Points));
    }

    [Fact]
    public async Task SavingWritesTheLogBackAsTheDeviceSentIt()
    {
        var (vm, folder) = await Loaded();
        await vm.SaveToFileAsync(Path.Combine(folder, "saved.wvl"));
        // Saving must write back exactly the bytes that were loaded.
        Assert.Equal(Log, await File.ReadAllBytesAsync(Path.Combine(folder, "saved.wvl")));

        vm.ClearCommand.Execute(null);
        // After Clear there is nothing to save, so no file may be created.
        await vm.SaveToFileAsync(Path.Combine(folder, "empty.wvl"));
        Assert.StartsWith("Nothing to save", vm.StatusText);
        Assert.False(File.Exists(Path.Combine(folder, "empty.wvl")));
    }

    [Fact]
    public async Task ExportingWritesTheHistoryAsCsv()
    {
        var (vm, folder) = await Loaded();
        await vm.ExportCsvAsync(Path.Combine(folder, "log.csv"));

        var lines = await File.ReadAllLinesAsync(Path.Combine(folder, "log.csv"));
        // One header line, then one line for each of the three records.
        Assert.Equal(4, lines.Length);
        Assert.StartsWith("time,Wire 1 V,", lines[0]);
        // Record 11 was made with 11900 mV, so wire 1 reads 11.9 V and wire 2 reads 11.901 V; the
        // first column is the raw timestamp.
        Assert.StartsWith("11,11.9,11.901,", lines[2]);
    }

    [Fact]
    public async Task AFileThatIsNotALogIsRefusedAndTheHistoryStays()
    {
        var (vm, folder) = await Loaded();
        var path = Path.Combine(folder, "other.wvl");
        // A zero-filled file one byte longer than a record.
        await File.WriteAllBytesAsync(path, new byte[DeviceReading.Size + 1]);

        await vm.LoadFromFileAsync(path);

        Assert.Contains("not a device log", vm.StatusText);
        // The three points from the earlier load are still there.
        Assert.Equal(3, vm.SeriesItems[0].Points.Count);
    }

    [Fact]
    public async Task ReadingWithNoDeviceSaysSo()
    {
        var vm = new LoggingViewModel(new DeviceConnection());
        await vm.ReadCommand.ExecuteAsync(null);
        Assert.Equal("No device connected.", vm.StatusText);
    }
}
