/*
 * Builds a Windows Forms chart that plots the traces of a target and can copy itself to the
 * clipboard as a bitmap. The constructor creates the chart with a single chart area and styles it.
 * LoadTraces rebuilds every series for each trace: a thin gray line for the original intensity and
 * a thicker red line for the processed intensity, limited to a time window. The series list is
 * kept in the same order as chart.Series, so series can be reached by index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace Traces
{
    public class Chromatogram
    {
        public Chart chart;
        public ChartArea chartarea;
        public List<Series> series;

        public Chromatogram()
        {
            this.chart = new Chart();
            this.chartarea = new ChartArea();
            this.series = new List<Series>();

            this.initChromatogram();
        }

        void initChromatogram()
        {
            this.chart.ChartAreas.Add(this.chartarea);

            // make a cursor
            this.chartarea.CursorX.IsUserEnabled = true;
            // The user-driven x cursor snaps to steps of 0.01.
            this.chartarea.CursorX.Interval = 0.01;

            this.chart.BackColor = System.Drawing.Color.White;
            this.chartarea.BackColor = System.Drawing.Color.Transparent;
            this.chartarea.InnerPlotPosition.Auto = true;
            this.chartarea.InnerPlotPosition.Width = 100;   // width(%)
            this.chartarea.InnerPlotPosition.Height = 80;   // height(%)
            this.chartarea.InnerPlotPosition.X = 5;         // left(%)
            this.chartarea.InnerPlotPosition.Y = 10;        // top(%)

            // Shared styling for both axes. The later LabelAutoFitMaxFontSize of 12 replaces the 8
            // set first.
            Action<Axis> axissetting = (axisInfo) =>
            {
                axisInfo.LabelAutoFitMaxFontSize = 8;
                axisInfo.LabelStyle.ForeColor = System.Drawing.Color.Black;
                axisInfo.TitleForeColor = System.Drawing.Color.Black;
                axisInfo.MajorGrid.Enabled = false;

                axisInfo.MajorGrid.LineColor = System.Drawing.Color.Transparent;
                axisInfo.MinorGrid.Enabled = false;

                axisInfo.MinorGrid.LineColor = System.Drawing.Color.Transparent;
                axisInfo.LabelAutoFitStyle = LabelAutoFitStyles.IncreaseFont | LabelAutoFitStyles.DecreaseFont;
                axisInfo.LabelAutoFitMinFontSize = 6;
                axisInfo.LabelAutoFitMaxFontSize = 12;
            };
            axissetting(this.chartarea.AxisY);
            axissetting(this.chartarea.AxisX);

            // These settings run after the shared lambda, so they override its disabled minor grid
            // for the x axis only. Major ticks fall every 1.0 and minor ticks every 0.2, giving
            // five minor steps per major step.
            this.chartarea.AxisX.MinorGrid.Enabled = true;
            this.chartarea.AxisX.MinorTickMark.Enabled = true;
            this.chartarea.AxisX.MajorTickMark.Interval = 1.0;
            this.chartarea.AxisX.MajorTickMark.Size = 2;
            this.chartarea.AxisX.MinorTickMark.Interval = 0.2;
            this.chartarea.AxisX.MinorTickMark.Size = 1;
            this.chartarea.AxisX.Interval = 1;

            this.chart.AntiAliasing = AntiAliasingStyles.All;   // make a smooth graph
            this.chart.Dock = DockStyle.Fill;

        }
        /// <summary>
        /// Sets defaults for a new series; addSeries then overrides the color and width.
        /// </summary>
        void initSeries(Series series)
        {
            series.ChartType = SeriesChartType.FastLine;

            series.Color = System.Drawing.Color.LightGray;
            series.BorderWidth = 1;
            series.IsVisibleInLegend = false;
            series.IsValueShownAsLabel = false;
        }
        public void addSeries(System.Drawing.Color color, int width)
        {
            // A zero or negative width is clamped to 1.
            if (width<=0)
            {
                width = 1;
            }
            Series s = new Series();
            initSeries(s);

            s.Color = color;
            s.BorderWidth = width;

            // The series is added to both collections, so index i in this.series is the same
            // series as in chart.Series.
            this.series.Add(s);
            this.chart.Series.Add(s);
        }

        public void Clear()
        {
            // Removes only the points; the series objects and their styling stay.
            for (int i = 0; i < series.Count; i++)
            {
                series[i].Points.Clear();
            }
        }

        public void LoadTraces(Target target, double fromTime, double toTime)
        {
            var traces = target.Traces;
            var files = target.DataFiles;
            // Both collections are emptied before rebuilding. This way trace s always maps to
            // series 2*s (gray, original) and 2*s+1 (red, processed); for example, trace 1 uses
            // series 2 and 3.
            this.series.Clear();
            this.chart.Series.Clear();

            for (int s = 0; s < traces.Count; s++)
            {
                this.addSeries(System.Drawing.Color.Gray, 1);
                this.addSeries(System.Drawing.Color.Red, 2);

                for (int i = 0; i < traces[s].TraceData.Length; i++)
                {
                    // The window is inclusive at both ends and is tested against raw Time, not
                    // corrected time.
                    if ((traces[s].TraceData.Time[i] >= fromTime) && (traces[s].TraceData.Time[i] <= toTime))
                    {

                        series[2 * s].Points.AddXY(traces[s].TraceData.Time[i], traces[s].TraceData.OriginalIntensity[i]);
                        series[2 * s + 1].Points.AddXY(traces[s].TraceData.Time[i], traces[s].TraceData.Intensity[i]);

                    }
                }
            }

            // The axis is pinned to the requested window even if no points fall inside it.
            this.chartarea.AxisX.Minimum = fromTime;
            this.chartarea.AxisX.Maximum = toTime;

        }

        public void SaveImageToClipBoard()
        {

            // The chart is rendered as a BMP into memory and wrapped in a Bitmap. Passing true to
            // SetDataObject keeps the data on the clipboard after the application exits.
            var stream = new System.IO.MemoryStream();
            this.chart.SaveImage(stream, ChartImageFormat.Bmp);
            System.Windows.Forms.Clipboard.SetDataObject(new System.Drawing.Bitmap(stream), true);


        }


    }

  

}
