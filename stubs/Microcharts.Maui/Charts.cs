// Stand-in for the Microcharts package: the chart types and entries src/ builds, kept as plain
// data (no drawing); the phone stand-in lists a chart's entries.
using SkiaSharp;

namespace Microcharts
{
    public class ChartEntry
    {
        public ChartEntry(float? value) => Value = value;
        public float? Value { get; }
        public string Label { get; set; }
        public string ValueLabel { get; set; }
        public SKColor Color { get; set; }
    }

    public abstract class Chart
    {
        public IEnumerable<ChartEntry> Entries { get; set; } = Array.Empty<ChartEntry>();
        public float LabelTextSize { get; set; }
        public TimeSpan AnimationDuration { get; set; }
    }

    public enum LineMode { None, Spline, Straight }

    public enum PointMode { None, Circle, Square }

    public class PieChart : Chart { }

    public class BarChart : Chart { }

    public class LineChart : Chart
    {
        public LineMode LineMode { get; set; }
        public PointMode PointMode { get; set; }
        public float PointSize { get; set; }
        public float ValueLabelTextSize { get; set; }
    }
}
