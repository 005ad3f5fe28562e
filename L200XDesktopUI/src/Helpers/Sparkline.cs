/*
 * Draws an array of doubles as a small line chart with hidden, fixed axes and no border, using
 * OxyPlot. The constructor adds the bottom axis, then the left axis, then one line series.
 * Assigning LineSeriesData rebuilds the points, recomputes min, max and mean, fits both axes to
 * the data and redraws. The min, max and mean properties raise PropertyChanged so bindings can
 * show them.
 */
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace L200XDesktopUI.Helpers
{
    public class Sparkline : ViewResolvingPlotModel, INotifyPropertyChanged
    {
        private double[] _LineSeriesData;
        private double _minValue;
        private double _maxValue;
        private double _meanValue;

        public event PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(string info)
        {
            // PropertyChanged is null when nothing has subscribed, so the event is raised only
            // when a handler is attached.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        public double[] LineSeriesData
        {
            get
            {
                return _LineSeriesData;
            }
            set
            {
                // The setter relies on the constructor's order: Series[0] is the line series,
                // Axes[0] is the bottom axis and Axes[1] is the left axis.
                _LineSeriesData = value;
                (base.Series[0] as CustomTwoColorLineSeries).Points.Clear();
                // Each value's array index becomes its x coordinate, so five values are plotted at
                // x = 0 through 4.
                for (int i = 0; i < _LineSeriesData.Length; i++)
                {
                    (base.Series[0] as CustomTwoColorLineSeries).Points.Add(new DataPoint(i, _LineSeriesData[i]));
                }
                // Min, Max and Average need at least one element, so the assigned array must not
                // be empty.
                minValue = _LineSeriesData.Min();
                maxValue = _LineSeriesData.Max();
                meanValue = _LineSeriesData.Average();
                base.Axes[0].Minimum = 0;
                // The x range runs to Length, one past the last index: five points at x 0 to 4 sit
                // inside an axis from 0 to 5.
                base.Axes[0].Maximum = _LineSeriesData.Length;
                base.Axes[1].Minimum = minValue;
                base.Axes[1].Maximum = maxValue;
                InvalidatePlot(true);
            }
        }

        public double minValue
        {
            get
            {
                return _minValue;
            }
            set
            {
                _minValue = value;
                NotifyPropertyChanged("minValue");
            }
        }

        public double maxValue
        {
            get
            {
                return _maxValue;
            }
            set
            {
                _maxValue = value;
                NotifyPropertyChanged("maxValue");
            }
        }

        public double meanValue
        {
            get
            {
                return _meanValue;
            }
            set
            {
                _meanValue = value;
                NotifyPropertyChanged("meanValue");
            }
        }

        public Sparkline()
        {
            // Zero margins and padding let the line fill the whole plot area.
            PlotMargins = new OxyThickness(0);
            Padding = new OxyThickness(0);

            Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                IsAxisVisible = false,
                IsPanEnabled = false,
                IsZoomEnabled = false,
            });

            PlotAreaBorderColor = OxyColors.Transparent;

            var series = new CustomTwoColorLineSeries
            {
                Color = OxyColors.SeaGreen,
                StrokeThickness = 1.5,
                MarkerType = MarkerType.None,
            };
            Series.Add(series);
        }
    }
}
