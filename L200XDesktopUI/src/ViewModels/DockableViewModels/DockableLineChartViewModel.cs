using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using L200XDesktopUI.Helpers;

namespace L200XDesktopUI.ViewModels.DockableViewModels
{
    /// <summary>
    /// Line chart panel with two series: index 0 holds the data and index 1 holds the single
    /// highlighted marker. Several members rely on that order, and axis index 1 is the Y axis
    /// because LayoutPlot adds X first.
    /// </summary>
    public class DockableLineChartViewModel : DockableBaseViewModel
    {

        private double[] _ParameterData;

        private int _totalNumDataPoints = 0;

        public double[] XAxisValues;

        private string xlabel;
        private string ylabel;
        private int _highlightedPoint;

        /// <summary>
        /// Getter/ Setter for the parameter. This is bound to the run-time graphs. A different array is pushed to this array each time a new point needs to be plotted
        /// </summary>
        public double[] ParameterData
        {
            get
            {
                return _ParameterData;
            }
            set
            {
                _ParameterData = value;
                // Assigning a new array redraws the whole data series; changing elements of the
                // existing array in place does not.
                UpdatePlot(_ParameterData);
            }
        }

        //Generic Axes for the plots.
        public LinearAxis XAxis { get; set; }

        public LinearAxis YAxis { get; set; }

        public ViewResolvingPlotModel Plotmodel { get; set; } = new ViewResolvingPlotModel();

        /// <summary>
        /// Setter for the X axis label bound to the view.
        /// </summary>
        public string XLabel
        {
            get { return xlabel; }
            set
            {
                xlabel = value;
                // XAxis is created in LayoutPlot, so setting a label before the constructor runs
                // it would throw.
                XAxis.Title = xlabel;
            }
        }

        /// <summary>
        /// Setter for the y axis label bound to the view.
        /// </summary>
        public string YLabel
        {
            get { return ylabel; }
            set
            {
                ylabel = value;
                YAxis.Title = ylabel;
            }
        }

        /// <summary>
        /// Highlighted point on the graph bound to the view. whenever the runtime plots are stopped and the end user hovers over a point this becomes set with the index in list of the highlighted point.
        /// </summary>
        public int HighlightedPoint
        {
            get { return _highlightedPoint; }
            set
            {
                _highlightedPoint = value;
                //The first series is the scatter/ line series for the data.
                //The second series is the only single point which is for the highlighted point.
                //Removing it and re-adding it updates the position on the graph to the new index.
                if (Plotmodel.Series.Count > 1)
                {
                    ((Plotmodel.Series[1] as LineSeries).Points).Clear();
                    ((Plotmodel.Series[1] as LineSeries).Points).Add((Plotmodel.Series[0] as LineSeries).Points[_highlightedPoint]);
                    // The index must be valid in the data series, or the point lookup throws. The
                    // marker is drawn at that point's own X and Y.
                    Plotmodel.InvalidatePlot(true);
                }
            }
        }

        /// <summary>
        /// adjust the range of the graph by linking the min value bound to the view with the Y axis.
        /// </summary>
        private string _minTextBox;
        public string MinTextBox
        {
            get
            {
                return _minTextBox;
            }
            set
            {
                _minTextBox = value;
                // Axis 1 is the Y axis. Text that does not parse returns the minimum to automatic
                // scaling.
                ChangeAxisScale(Plotmodel, 1, value, false, 0);
                NotifyPropertyChanged("MinTextBox");
            }
        }

        private string _maxTextBox;
        /// <summary>
        /// adjust the range of the graph by linking the max value bound to the view with the Y axis.
        /// </summary>
        public string MaxTextBox
        {
            get
            {
                return _maxTextBox;
            }
            set
            {
                _maxTextBox = value;
                ChangeAxisScale(Plotmodel, 1, value, true, 0);
                NotifyPropertyChanged("MaxTextBox");
            }
        }

        /// <summary>
        /// The max number of data points that should span the graph. If the data exceeds this value, points will be deleted, marquee style across the whole graph.
        /// </summary>
        public int MaxNumDataPoints { get; set; } = 4000;

        /// <summary>
        /// Create Plot given a set data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="title"></param>
        public DockableLineChartViewModel(double[] data, string title, DockableWindowTag tag) : base(tag)
        {
            // The plot must be laid out before ParameterData is set, because UpdatePlot only fills
            // series that already exist.
            LayoutPlot();
            Title = title;
            ParameterData = data;
        }

        /// <summary>
        /// Create Plot given a name.
        /// </summary>
        /// <param name="title"></param>
        public DockableLineChartViewModel(string title, DockableWindowTag tag) : base(tag)
        {
            LayoutPlot();
            Title = title;
        }

        /// <summary>
        /// Add new point to the first data series.
        /// </summary>
        /// <param name="y"></param>
        public void AddDataPoint(double y)
        {
            _totalNumDataPoints++;

            var lin = Plotmodel.Series[0] as LineSeries;
            // X keeps counting from the total ever added, not from the points kept on screen.
            // After 4005 points with the default limit, X runs from 6 to 4005.
            lin.Points.Add(new DataPoint(_totalNumDataPoints, y));

            if (lin.Points.Count > MaxNumDataPoints) //Assumes there are x max number of points on the graph, resulting in a marquee style graph
            {
                // Only one point is dropped per call, which holds the count at the limit only if
                // MaxNumDataPoints is not lowered while data is present.
                lin.Points.RemoveAt(0);
            }

            Plotmodel.InvalidatePlot(true);
        }

        /// <summary>
        /// Clear all data and reset the number of data points.
        /// </summary>
        public void ClearDataPoints()
        {
            (Plotmodel.Series[0] as LineSeries).Points.Clear();
            // Resetting the counter makes the next point start again at X = 1.
            _totalNumDataPoints = 0;
            Plotmodel.InvalidatePlot(true);
        }

        /// <summary>
        /// Layout the base plot used for plotting data for the runtime graph.
        /// </summary>
        private void LayoutPlot()
        {
            //Assing X/Y Axis
            XAxis = new LinearAxis()
            {
                Position = AxisPosition.Bottom,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1
            };

            Plotmodel.Axes.Add(XAxis);

            YAxis = new LinearAxis()
            {
                Position = AxisPosition.Left,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1
            };

            Plotmodel.Axes.Add(YAxis);

            //Create a line series to add to the plot.
            LineSeries lin = new LineSeries()
            {
                Color = OxyColors.SeaGreen,
                StrokeThickness = 1.5,
                MarkerType = MarkerType.None,
                MarkerFill = OxyColors.Black,
                MarkerSize = 2,
                CanTrackerInterpolatePoints = false
            };
            // Must be added first: the other members reach the data through Series[0].
            Plotmodel.Series.Add(lin);

            //Create and add a single point series for the highlighted points.
            LineSeries single = new LineSeries()
            {
                Color = OxyColors.Red,
                StrokeThickness = 1.5,
                MarkerType = MarkerType.Circle,
                MarkerFill = OxyColors.Red,
                MarkerSize = 5,
                CanTrackerInterpolatePoints = false
            };
            // Must be second: HighlightedPoint edits Series[1].
            Plotmodel.Series.Add(single);
        }


        /// <summary>
        /// Update the first series of the plot with new data.
        /// </summary>
        /// <param name="pData"></param>
        private void UpdatePlot(double[] pData)
        {
            if (Plotmodel.Series.Count > 0)
            {
                (Plotmodel.Series[0] as LineSeries).Points.Clear();
                for (int i = 0; i < pData.Length; i++)
                {
                    double xValue;
                    // Supplied X values are used only when their length exactly matches the data;
                    // otherwise the point index is used. A null pData throws here.
                    if (XAxisValues != null && XAxisValues.Length == pData.Length)
                        xValue = XAxisValues[i]; // Use actual X-axis value
                    else
                        xValue = i; // Fallback to index-based X-axis

                    (Plotmodel.Series[0] as LineSeries).Points.Add(new DataPoint(xValue, pData[i]));
                }
                Plotmodel.InvalidatePlot(true);
            }
        }

        /// <summary>
        /// Function to change the scale of the axis in a plot model given a string that can be parsed for the new min/max value.
        /// </summary>
        /// <param name="pModel">the plot model to be updated</param>
        /// <param name="axisNum">the index of the axis to be updated</param>
        /// <param name="txt">the new scale text</param>
        /// <param name="Max">whether the new scale is for the max of the axis (instead of the min)</param>
        private void ChangeAxisScale(PlotModel pModel, int axisNum, string txt, bool Max, double minRange, double defaultMinimum = double.NaN)
        {
            double value;
            if (double.TryParse(txt, out value))
            {
                if (Max)
                {
                    pModel.Axes[axisNum].Maximum = value;
                }
                else
                {
                    pModel.Axes[axisNum].Minimum = value;
                }
                // An explicit limit removes the minimum range and absolute floor so the typed
                // value is honoured even for a narrow span.
                pModel.Axes[axisNum].MinimumRange = 0;
                pModel.Axes[axisNum].AbsoluteMinimum = double.NaN;
            }
            else
            {
                if (Max)
                {
                    // With no usable text, the limit goes back to automatic, NaN by default, with
                    // the given minimum range restored.
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    pModel.Axes[axisNum].Maximum = double.NaN;
                }
                else
                {
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    pModel.Axes[axisNum].Minimum = defaultMinimum;
                }
            }
            pModel.InvalidatePlot(true);
        }
    }
}
