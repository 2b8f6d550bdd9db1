using System;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using WireView2.Device;

namespace WireView2.ViewModels;

/// <summary>The connection and fault state shown in the top bar and the fault bar.</summary>
public partial class StatusViewModel(DeviceConnection device) : ObservableObject
{
    public const string NoDevice = "No device";

    [ObservableProperty]
    private bool _isRunning;

    [ObservableProperty]
    private string _activeDeviceLabel = NoDevice;

    [ObservableProperty]
    private bool _hasActiveFault;

    [ObservableProperty]
    private string _activeFaultMessage = "";

    public void Apply(DeviceReading reading)
    {
        HasActiveFault = reading.Faults != DeviceFaults.None;
        if (HasActiveFault)
        {
            var names = Enum.GetValues<DeviceFaults>().Where(f => f != DeviceFaults.None && reading.Faults.HasFlag(f));
            ActiveFaultMessage = "Device fault: " + string.Join(", ", names.Select(f => f switch
            {
                DeviceFaults.WireOverCurrent => "wire over-current",
                DeviceFaults.OverPower => "over-power",
                _ => "over-temperature"
            }));
        }
    }

    /// <summary>Clears the device's faults and hides the bar until a reading reports a fault again.</summary>
    public void DismissFault()
    {
        HasActiveFault = false;
        Task.Run(device.ClearFaults);
    }
}
