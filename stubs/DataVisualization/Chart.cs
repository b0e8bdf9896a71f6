// A stand-in for the .NET Framework chart control (System.Windows.Forms.DataVisualization).
// Mono's own assembly throws NotImplementedException at ChartAreas.Add and NuGet serves no
// replacement, so this file holds only the members that Chromatogram calls. It draws every
// series plainly as lines over AxisX.Minimum..Maximum and the points' y range.
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    public enum ChartImageFormat { Bmp }

    public enum SeriesChartType { FastLine }

    [Flags]
    public enum AntiAliasingStyles { None = 0, Text = 1, Graphics = 2, All = Text | Graphics }

    [Flags]
    public enum LabelAutoFitStyles { None = 0, IncreaseFont = 1, DecreaseFont = 2 }

    public class Chart : Control
    {
        public List<ChartArea> ChartAreas { get; } = new List<ChartArea>();
        public List<Series> Series { get; } = new List<Series>();
        /// <summary>
        /// The default here is None, so lines are not smoothed unless it is set; the public chart
        /// defaults to All.
        /// </summary>
        public AntiAliasingStyles AntiAliasing { get; set; }

        protected override Size DefaultSize => new Size(300, 300);

        /// <summary>
        /// The format argument is ignored and the image is always a BMP; the public chart writes
        /// whichever format is asked for.
        /// </summary>
        public void SaveImage(Stream imageStream, ChartImageFormat format)
        {
            using (var bitmap = new Bitmap(Math.Max(Width, 1), Math.Max(Height, 1)))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    Draw(graphics, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
                }
                bitmap.Save(imageStream, ImageFormat.Bmp);
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Draw(e.Graphics, ClientRectangle);
        }

        /// <summary>
        /// Only the series lines are drawn, with no axes, grid, tick marks, labels, legend or area
        /// back colour, which the public chart renders from the settings below. AxisY limits are
        /// ignored, and the y range always fits the points.
        /// </summary>
        private void Draw(Graphics graphics, Rectangle bounds)
        {
            graphics.Clear(BackColor);
            var points = Series.SelectMany(s => s.Points).ToList();
            if (points.Count == 0 || bounds.Width < 2 || bounds.Height < 2) return;

            var axisX = ChartAreas.Count > 0 ? ChartAreas[0].AxisX : new Axis();
            double xMin = double.IsNaN(axisX.Minimum) ? points.Min(p => p.XValue) : axisX.Minimum;
            double xMax = double.IsNaN(axisX.Maximum) ? points.Max(p => p.XValue) : axisX.Maximum;
            double yMin = points.Min(p => p.YValues[0]);
            double yMax = points.Max(p => p.YValues[0]);
            if (xMax <= xMin) xMax = xMin + 1;
            if (yMax <= yMin) yMax = yMin + 1;

            if (AntiAliasing.HasFlag(AntiAliasingStyles.Graphics))
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            foreach (var series in Series.Where(s => s.Points.Count > 1))
            {
                var line = series.Points.Select(p => new PointF(
                    (float)(bounds.Left + (p.XValue - xMin) / (xMax - xMin) * (bounds.Width - 1)),
                    (float)(bounds.Bottom - 1 - (p.YValues[0] - yMin) / (yMax - yMin) * (bounds.Height - 1)))).ToArray();
                using (var pen = new Pen(series.Color, series.BorderWidth))
                {
                    graphics.DrawLines(pen, line);
                }
            }
        }
    }

    public class ChartArea
    {
        public Cursor CursorX { get; } = new Cursor();
        public Color BackColor { get; set; }
        public ElementPosition InnerPlotPosition { get; } = new ElementPosition();
        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
    }

    public class Cursor
    {
        public bool IsUserEnabled { get; set; }
        public double Interval { get; set; }
    }

    public class ElementPosition
    {
        public bool Auto { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
    }

    public class Axis
    {
        public int LabelAutoFitMaxFontSize { get; set; }
        public int LabelAutoFitMinFontSize { get; set; }
        public LabelStyle LabelStyle { get; } = new LabelStyle();
        public Color TitleForeColor { get; set; }
        public Grid MajorGrid { get; } = new Grid();
        public Grid MinorGrid { get; } = new Grid();
        public LabelAutoFitStyles LabelAutoFitStyle { get; set; }
        public TickMark MajorTickMark { get; } = new TickMark();
        public TickMark MinorTickMark { get; } = new TickMark();
        public double Interval { get; set; }
        public double Minimum { get; set; } = double.NaN;
        public double Maximum { get; set; } = double.NaN;
    }

    public class LabelStyle
    {
        public Color ForeColor { get; set; }
    }

    public class Grid
    {
        public bool Enabled { get; set; }
        public Color LineColor { get; set; }
    }

    public class TickMark
    {
        public bool Enabled { get; set; }
        public double Interval { get; set; }
        public float Size { get; set; }
    }

    public class Series
    {
        public SeriesChartType ChartType { get; set; }
        public Color Color { get; set; }
        public int BorderWidth { get; set; } = 1;
        public bool IsVisibleInLegend { get; set; }
        public bool IsValueShownAsLabel { get; set; }
        public DataPointCollection Points { get; } = new DataPointCollection();
    }

    public class DataPointCollection : List<DataPoint>
    {
        public void AddXY(double xValue, double yValue)
        {
            Add(new DataPoint { XValue = xValue, YValues = new[] { yValue } });
        }
    }

    public class DataPoint
    {
        public double XValue { get; set; }
        public double[] YValues { get; set; }
    }
}
