/*
 * Code-behind of the device page; it only loads its XAML.
 */
using Avalonia.Controls;

namespace WireView2.Views;

public partial class DeviceView : UserControl
{
    public DeviceView()
    {
        InitializeComponent();
    }
}
