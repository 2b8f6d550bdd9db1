/*
 * Builds the chart state shared by the live and log charts: four Y axes with user-set limits, and
 * one line series per device channel, filled by AddPoints. AxisSettings pushes its limits into its
 * axis on every change.
 */
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using LiveChartsCore;
using LiveChartsCore.Defaults;
using LiveChartsCore.Measure;
using LiveChartsCore.SkiaSharpView;
using WireView2.Device;

namespace WireView2.ViewModels;

/// <summary>Min and Max of one Y axis, or Auto to let the chart scale it.</summary>
public partial class AxisSettings(Axis axis, double max) : ObservableObject
{
    [ObservableProperty]
    private bool _isAuto = true;

    [ObservableProperty]
    private double _min;

    [ObservableProperty]
    private double _max = max;

    /// <summary>
    /// Runs for every property, so any change resends both limits; null limits let the chart scale
    /// itself. Until the first change, the axis keeps its own limits.
    /// </summary>
    protected override void OnPropertyChanged(PropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        axis.MinLimit = IsAuto ? null : Min;
        axis.MaxLimit = IsAuto ? null : Max;
    }
}

/// <summary>The chart of every channel that the Monitoring and Logging pages share.</summary>
public abstract class ChartViewModel : ObservableObject
{
    protected ChartViewModel(Axis xAxis)
    {
        XAxes = [xAxis];
        // The index order V, A, W, °C matches each series' ScalesYAt. Volts and amps sit on the
        // start side, watts and °C on the end side.
        YAxes = new[] { "V", "A", "W", "°C" }
            .Select((name, i) => new Axis { Name = name, Position = i < 2 ? AxisPosition.Start : AxisPosition.End })
            .ToArray();
        VoltageAxis = new AxisSettings(YAxes[0], 13);
        CurrentAxis = new AxisSettings(YAxes[1], 10);
        PowerAxis = new AxisSettings(YAxes[2], 700);
        TemperatureAxis = new AxisSettings(YAxes[3], 100);
        // Each chart gets its own items, so the two pages never share point collections.
        Items = MonitoringViewModel.TelemetryItem.CreateAll();
        Series = Items.Select(item => item.Series).ToArray();
    }

    public ISeries[] Series { get; }
    public Axis[] XAxes { get; }
    public Axis[] YAxes { get; }
    public AxisSettings VoltageAxis { get; }
    public AxisSettings CurrentAxis { get; }
    public AxisSettings PowerAxis { get; }
    public AxisSettings TemperatureAxis { get; }

    protected MonitoringViewModel.TelemetryItem[] Items { get; }

    protected static string CsvHeader => "time," + string.Join(',', MonitoringViewModel.TelemetryItem.Names);

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator, so a comma never splits one value into
    /// two columns.
    /// </summary>
    protected static string CsvRow(string time, double[] values) =>
        string.Join(',', values.Select(v => v.ToString(CultureInfo.InvariantCulture)).Prepend(time));

    protected void AddPoints(double x, double[] values)
    {
        for (var i = 0; i < Items.Length; i++)
        {
            Items[i].Points.Add(new ObservablePoint(x, values[i]));
        }
    }
}
