/*
 * End-to-end test of DeviceConnection against a separate DeviceStandIn process, which the test
 * starts with dotnet and drives through its standard input and output. Readings arrive through the
 * ReadingReceived event into a blocking queue, and connection changes set an event, so the test
 * thread can wait on both with timeouts. In order, the test checks finding the device, decoded
 * values, clearing faults, reading the device log through LoggingViewModel and noticing the lost
 * connection after the process is killed.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using WireView2.Device;
using WireView2.ViewModels;

namespace WireView2.Tests;

/// <summary>The connection against the device stand-in, which the test starts on a pseudo-terminal.</summary>
public class ConnectionTests
{
    [Fact]
    public async Task ConnectionFindsTheDeviceReadsItsValuesAndLogAndLosesItWhenItStops()
    {
        // The DeviceStandIn DLL is found by replacing "/tests/bin/" with "/stubs/bin/" in the test
        // output path.
        var standInPath = Path.Combine(AppContext.BaseDirectory.Replace("/tests/bin/", "/stubs/bin/"), "DeviceStandIn.dll");
        using var standIn = Process.Start(new ProcessStartInfo("dotnet", [standInPath, "900"])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        })!;
        try
        {
            // The port is the fourth space-separated word of the process's first output line, with
            // any trailing comma removed.
            var port = standIn.StandardOutput.ReadLine()!.Split(' ')[3].TrimEnd(',');
            // The variable belongs to the whole process and is set before the connection is
            // created and started.
            Environment.SetEnvironmentVariable(DeviceConnection.PortVariable, port);
            using var device = new DeviceConnection { UpdateIntervalMs = 100 };
            var readings = new BlockingCollection<DeviceReading>();
            var lost = new ManualResetEventSlim();
            device.ReadingReceived += readings.Add;
            device.ConnectionChanged += () => lost.Set();
            device.Start();

            Assert.True(readings.TryTake(out var reading, 10000));
            Assert.Equal(("12V-MON", port), (device.Info!.Model, device.Info.Port));
            Assert.Equal((600, DeviceFaults.WireOverCurrent | DeviceFaults.OverPower),
                (reading.ExpectedCableRatingWatts, reading.Faults));

            // After "300" is written, two output lines are skipped and the third must confirm the
            // new load.
            standIn.StandardInput.WriteLine("300");
            standIn.StandardOutput.ReadLine();
            standIn.StandardOutput.ReadLine();
            Assert.Equal("Load: 300 W", standIn.StandardOutput.ReadLine());
            device.ClearFaults();
            // Drains every reading queued so far; TryTake does the work, so the loop body is
            // empty.
            while (readings.TryTake(out _))
            {
            }

            // One reading is taken and dropped before the fault and power checks.
            readings.Take();
            Assert.Equal(DeviceFaults.None, readings.Take().Faults);
            Assert.InRange(readings.Take().WattsActual, 290, 300);

            Thread.Sleep(1500);
            var logging = new LoggingViewModel(device);
            await logging.ReadCommand.ExecuteAsync(null);
            var records = logging.SeriesItems[0].Points.Count;
            Assert.True(records > 0, logging.StatusText);
            Assert.InRange(records, 1, 10);
            Assert.Equal($"Read: {records} records.", logging.StatusText);

            // The event was already set when the device connected, so it is reset first and the
            // wait then sees only the loss caused by the kill.
            lost.Reset();
            standIn.Kill();
            Assert.True(lost.Wait(5000));
            Assert.False(device.IsConnected);
        }
        finally
        {
            // Killing the process in finally ends it also when an assertion fails.
            standIn.Kill();
        }
    }
}
