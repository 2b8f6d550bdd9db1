using CommunityToolkit.Mvvm.ComponentModel;
using WireView2.Device;

namespace WireView2.ViewModels;

public partial class OverviewViewModel : ObservableObject
{
    /// <summary>The latest reading, or null before the first one.</summary>
    [ObservableProperty]
    private DeviceReading? _reading;
}
