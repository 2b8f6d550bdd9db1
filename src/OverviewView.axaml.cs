/*
 * Code-behind of the overview page; it only loads its XAML.
 */
using Avalonia.Controls;

namespace WireView2.Views;

public partial class OverviewView : UserControl
{
    public OverviewView()
    {
        InitializeComponent();
    }
}
