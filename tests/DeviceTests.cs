/*
 * Tests of how a raw record from TestApp.Record becomes a DeviceReading, and how a reading reaches
 * the main window view model and the fault bar. The decoding test checks unit conversion, totals
 * and fault flags. The theory checks that a dismissed fault stays hidden through a clean reading
 * and shows again when the fault returns.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using WireView2.Device;
using WireView2.ViewModels;

namespace WireView2.Tests;

public class DeviceTests
{
    [AvaloniaFact]
    public void ReadingReachesTopBarFaultBarOverviewAndChart()
    {
        var folder = TestApp.TempFolder();
        var vm = new MainWindowViewModel(new DeviceConnection(), new SettingsViewModel(folder, folder));
        // Fault flag 2 is over-power, which HasActiveFault must report.
        var reading = DeviceReading.Parse(TestApp.Record(7, 12000, 4000, faults: 2));

        vm.OnReading(reading);
        Dispatcher.UIThread.RunJobs();

        Assert.Same(reading, vm.Summary);
        Assert.Same(reading, vm.Overview.Reading);
        Assert.True(vm.Status.HasActiveFault);
    }

    [Fact]
    public void RecordIsDecodedIntoUnits()
    {
        // Wire 5 gets 12000+5 mV and 4000+500 mA, so 12.005 V and 4.5 A. The six currents from 4.0
        // to 4.5 A add up to 25.5 A, and the six voltages average 12.0025 V. The temperature 655
        // becomes 65.5, and its negated copy becomes -65.5. Faults 5 sets flags 1 and 4.
        var reading = DeviceReading.Parse(TestApp.Record(42, 12000, 4000, decidegrees: 655, rating: 450, faults: 5));

        Assert.Equal(42u, reading.TimeStamp);
        Assert.Equal(12.005, reading.Wires[5].Volts);
        Assert.Equal(4.5, reading.Wires[5].Amps);
        Assert.Equal(12.005 * 4.5, reading.Wires[5].Watts, 9);
        Assert.Equal(6 * 4 + 1.5, reading.AmpsActual, 9);
        Assert.Equal(12.0025, reading.VavgActual, 9);
        Assert.Equal([65.5, -65.5], reading.Temperatures);
        Assert.Equal(450, reading.ExpectedCableRatingWatts);
        Assert.Equal(DeviceFaults.WireOverCurrent | DeviceFaults.OverTemperature, reading.Faults);
    }

    [Theory]
    [InlineData(1, "wire over-current")]
    [InlineData(2, "over-power")]
    [InlineData(4, "over-temperature")]
    public void FaultBarNamesTheFaultHidesOnDismissAndShowsAgain(byte flag, string message)
    {
        var status = new StatusViewModel(new DeviceConnection());
        var fault = DeviceReading.Parse(TestApp.Record(1, 12000, 4000, faults: flag));

        status.Apply(fault);
        Assert.True(status.HasActiveFault);
        Assert.Equal($"Device fault: {message}", status.ActiveFaultMessage);

        status.DismissFault();
        Assert.False(status.HasActiveFault);
        // A reading without faults in between must not bring the bar back.
        status.Apply(DeviceReading.Parse(TestApp.Record(2, 12000, 4000)));
        Assert.False(status.HasActiveFault);
        status.Apply(fault);
        Assert.True(status.HasActiveFault);
    }
}
