using CommunityToolkit.Mvvm.ComponentModel;
using WireView2.Device;

namespace WireView2.ViewModels;

public partial class DeviceViewModel : ObservableObject
{
    /// <summary>What the connected device said about itself, or null with no device.</summary>
    [ObservableProperty]
    private DeviceInfo? _info;
}
