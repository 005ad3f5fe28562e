using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace L200XDesktopUI.Helpers
{
	/// <summary>
	/// Interaction logic for RawDataAccordionItem.xaml
	/// </summary>
	public partial class RawDataAccordionItem : AccordionItem
	{
		#region Constructors / Deconstructors
		public RawDataAccordionItem(string name, double[] data)
		{
			InitializeComponent();
			// The plot axes and series must exist before any property is set, because the change
			// callbacks index Axes[0], Axes[1] and Series[0] directly.
			SetupAccordionPlot();

			// The name is set before the data, so the left axis title is already in place when the
			// data callback redraws the plot.
			ParameterName = name;
			ParameterData = data;
		}

		public RawDataAccordionItem()
		{
			InitializeComponent();
			SetupAccordionPlot();
		}

		private void SetupAccordionPlot()
		{
			this.AccordionPlot.Axes.Add(new OxyPlot.Axes.LinearAxis
			{
				Position = AxisPosition.Bottom,
				IsPanEnabled = false,
				IsZoomEnabled = false,
				Title = Global.GetString("RawDataAccordionItem_XAxisLabel")
			});
			this.AccordionPlot.Axes.Add(new OxyPlot.Axes.LinearAxis
			{
				Position = AxisPosition.Left,
				IsPanEnabled = false,
				IsZoomEnabled = false
			});

			// This series is always Series[0]. The index handlers cast it to
			// CustomTwoColorLineSeries, so another series type added first would make those casts
			// null.
			var series = new CustomTwoColorLineSeries
			{
				Color = OxyColors.Black,
				StrokeThickness = 1.5,
				MarkerType = MarkerType.None,
                CanTrackerInterpolatePoints = false
			};

			AccordionPlot.Series.Add(series);
		}
		#endregion
		#region Public Properties
		/// <inheritdoc />
		/// <summary>
		/// The sparkline to use
		/// </summary>
		public Sparkline sparkline { get; set; } = new Sparkline();

		/// <inheritdoc />
		/// <summary>
		/// The plot model to use
		/// </summary>
		public PlotModel AccordionPlot { get; set; } = new PlotModel();

		/// <summary>
		/// The default is true, so index changes only move the series limits and leave the bottom
		/// axis range untouched until this is turned off.
		/// </summary>
		public static readonly DependencyProperty ShowFullDataSetProperty =
		   DependencyProperty.Register("ShowFullDataSet", typeof(bool), typeof(RawDataAccordionItem),
		   new FrameworkPropertyMetadata(true, new PropertyChangedCallback(OnShowFullDataSetPropertyChanged)));

		public static readonly DependencyProperty ParameterNameProperty =
			DependencyProperty.Register("ParameterName", typeof(string), typeof(RawDataAccordionItem),
			new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnParameterNamePropertyChanged)));

		public static readonly DependencyProperty LowerIndexProperty =
		   DependencyProperty.Register("LowerIndex", typeof(int), typeof(RawDataAccordionItem),
		   new FrameworkPropertyMetadata(0, new PropertyChangedCallback(OnLowerIndexPropertyChanged)));

		public static readonly DependencyProperty UpperIndexProperty =
		   DependencyProperty.Register("UpperIndex", typeof(int), typeof(RawDataAccordionItem),
		   new FrameworkPropertyMetadata(0, new PropertyChangedCallback(OnUpperIndexPropertyChanged)));

		public static readonly DependencyProperty ParameterDataProperty =
			DependencyProperty.Register("ParameterData", typeof(double[]), typeof(RawDataAccordionItem),
			new FrameworkPropertyMetadata(null, new PropertyChangedCallback(OnParameterDataPropertyChanged)));

		public string ParameterName
		{
			get { return (string)GetValue(ParameterNameProperty); }
			set { SetValue(ParameterNameProperty, value); }
		}

		public double[] ParameterData
		{
			get { return (double[])GetValue(ParameterDataProperty); }
			set { SetValue(ParameterDataProperty, value); }
		}

		public int LowerIndex
		{
			// The stored value is a 1-based position (SelectedMin) and the getter returns the
			// 0-based index of the point drawn there. Setting 5 reads back as 4, and the default of
			// 0 reads back as 0.
			get { return Math.Max(0, (int)GetValue(LowerIndexProperty) - 1); }
			set { SetValue(LowerIndexProperty, value); }
		}

		public int UpperIndex
		{
			get { return (int)GetValue(UpperIndexProperty); }
			set { SetValue(UpperIndexProperty, value); }
		}

		public bool ShowFullDataSet
		{
			get { return (bool)GetValue(ShowFullDataSetProperty); }
			set { SetValue(ShowFullDataSetProperty, value); }
		}
		#endregion
		#region Property Change Events
		private static void OnShowFullDataSetPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// Try to convert the sender into a raw data item
			if (sender is RawDataAccordionItem instRawObj)
				instRawObj.OnShowFullDataSetChanged();
		}

		private static void OnParameterNamePropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// Try to convert the sender into a raw data item
			if (sender is RawDataAccordionItem instRawObj)
				instRawObj.OnNameChanged();
		}

		private static void OnLowerIndexPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{

			// Try to convert the sender into a raw data item
			if (sender is RawDataAccordionItem instRawObj)
				instRawObj.OnLowerIndexChanged();
		}

		private static void OnUpperIndexPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// Try to convert the sender into a raw data item
			if (sender is RawDataAccordionItem instRawObj)
				instRawObj.OnUpperIndexChanged();
		}

		private static void OnParameterDataPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			// Try to convert the sender into a raw data item
			if (sender is RawDataAccordionItem instRawObj)
				instRawObj.OnDataChanged();
		}

		protected virtual void OnDataChanged()
		{
			if (ParameterData != null)
			{
				// Change the axis limits of each chart
				sparkline.LineSeriesData = ParameterData;
				UpdateAccordionPlot(ParameterData);
				// User limits are re-applied after the data reload. Axis 1 is the left value axis
				// because it was added second in SetupAccordionPlot.
				ChangeAxisScale(AccordionPlot, 1, this.MaxScaleTexbox.Text, true, 0);
				ChangeAxisScale(AccordionPlot, 1, this.MinScaleTexbox.Text, false, 0);
			}
		}

		protected virtual void OnNameChanged()
		{
			// Fix the accordion plot name
			AccordionPlot.Axes[1].Title = ParameterName;
		}

		protected virtual void OnLowerIndexChanged()
		{
			// Change the axis limits
			if (!ShowFullDataSet)
			{
				// This reads through the getter, so the axis minimum is one below the stored lower
				// index.
				AccordionPlot.Axes[0].Minimum = LowerIndex;
				sparkline.Axes[0].Minimum = LowerIndex;
			}

			(AccordionPlot.Series[0] as CustomTwoColorLineSeries).MinLimit = LowerIndex;
			(sparkline.Series[0] as CustomTwoColorLineSeries).MinLimit = LowerIndex;

			// Redraw the plots
			AccordionPlot.InvalidatePlot(true);
			sparkline.InvalidatePlot(true);

			// The statistics are recomputed after either bound changes, so the sparkline figures
			// track the selected span.
			UpdateSparklineMaxMinMean();
		}

		protected virtual void OnUpperIndexChanged()
		{
			// Change the axis limits
			if (!ShowFullDataSet)
			{
				AccordionPlot.Axes[0].Maximum = UpperIndex;
				sparkline.Axes[0].Maximum = UpperIndex;
			}

			(AccordionPlot.Series[0] as CustomTwoColorLineSeries).MaxLimit = UpperIndex;
			(sparkline.Series[0] as CustomTwoColorLineSeries).MaxLimit = UpperIndex;

			// Redraw the plots
			AccordionPlot.InvalidatePlot(true);
			sparkline.InvalidatePlot(true);

			UpdateSparklineMaxMinMean();
		}

		protected virtual void OnShowFullDataSetChanged()
		{
			// Test to see if data is present
			if (ParameterData != null)
			{
				if (ShowFullDataSet)
				{
					// Change axis limits
					AccordionPlot.Axes[0].Maximum = ParameterData.Count();
					sparkline.Axes[0].Maximum = ParameterData.Count();
					AccordionPlot.Axes[0].Minimum = 0;
					sparkline.Axes[0].Minimum = 0;
				}
				else
				{
					// Change axis limits
					AccordionPlot.Axes[0].Maximum = UpperIndex;
					sparkline.Axes[0].Maximum = UpperIndex;
					AccordionPlot.Axes[0].Minimum = LowerIndex;
					sparkline.Axes[0].Minimum = LowerIndex;
				}

				// Redraw the plots
				AccordionPlot.InvalidatePlot(true);
				sparkline.InvalidatePlot(true);
			}
		}
		#endregion
		#region Data Change Event Handlers
		/// <summary>
		/// Changed the data for the chart line series in the accordion plot
		/// </summary>
		/// <param name="pData">The parameter data to use</param>
		private void UpdateAccordionPlot(double[] pData)
		{
			// This does nothing if no series exists, so a call before SetupAccordionPlot leaves
			// the plot empty.
			if (AccordionPlot.Series.Count > 0)
			{
				// Remove all old data
				(AccordionPlot.Series[0] as CustomTwoColorLineSeries).Points.Clear();

				// Set all the new points in (and don't break it)
				for (int i = 0; i < pData.Length; i++)
				{
					(AccordionPlot.Series[0] as CustomTwoColorLineSeries).Points.Add(new DataPoint(i, pData[i]));
				}
			}
		}

		/// <summary>
		/// A handler for the maximum scale changed evnet
		/// </summary>
		private void MaxScaleTexbox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
		{
			// Handle the event change
			ChangeAxisScale(AccordionPlot, 1, this.MaxScaleTexbox.Text, true, 0);
		}

		/// <summary>
		/// A handler for the minimum scale changed event
		/// </summary>
		private void MinScaleTexbox_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Handle the event change
			ChangeAxisScale(AccordionPlot, 1, this.MinScaleTexbox.Text, false, 0);
		}

		/// <summary>
		/// Handles  changing the axis scinario related to the minimum and 
		/// maximum value as well as the mininimum range
		/// </summary>
		/// <param name="pModel">The model to use</param>
		/// <param name="axisNum">The index of the axis to change</param>
		/// <param name="txt">The item to change</param>
		/// <param name="Max">Do we set the max range?</param>
		/// <param name="minRange">The minimum range</param>
		/// <param name="defaultMinimum">The default minimum range</param>
		private void ChangeAxisScale(PlotModel pModel, int axisNum, string txt, bool Max, 
			double minRange, double defaultMinimum = double.NaN)
		{
			// Test to see if we should try to parse the text
			if (Double.TryParse(txt, out double val))
			{
				// Set the maximum or minimum based on the parameter
				if (Max)
					pModel.Axes[axisNum].Maximum = val;
				else
					pModel.Axes[axisNum].Minimum = val;

				// Set the axis minimum range to None and the maximum absolute 
				// value to None
				pModel.Axes[axisNum].MinimumRange = 0;
				// A typed limit overrides the axis' automatic range. The minimum-range and
				// absolute-minimum clamps are cleared so they cannot widen it again.
				pModel.Axes[axisNum].AbsoluteMinimum = double.NaN;
			}
			else
			{
				// Set the axis mimimum and maximums
				if (Max)
				{
					// Empty or unparsable text (parsed in the current culture) returns the maximum
					// to NaN, which lets OxyPlot pick it automatically.
					pModel.Axes[axisNum].MinimumRange = minRange;
					pModel.Axes[axisNum].Maximum = double.NaN;
				}
				else
				{
					pModel.Axes[axisNum].MinimumRange = minRange;
					// defaultMinimum is NaN unless given, so the minimum also falls back to
					// automatic.
					pModel.Axes[axisNum].Minimum = defaultMinimum;
				}
			}

			// Refresh the plot
			pModel.InvalidatePlot(true);
		}
		#endregion
		#region Misc. Function
		private void UpdateSparklineMaxMinMean()
		{
			// Nothing is computed without data or a positive span, and the previous sparkline
			// figures stay as they were.
			if (ParameterData != null && (UpperIndex - LowerIndex) > 0)
            {
				// The offset is the adjusted lower index. With a stored lower of 3 and upper of
				// 10, this covers elements 2 to 9 (offset 2, count 8). The offset must be at least
				// 0 and offset plus count must not exceed the array length, or ArraySegment
				// throws.
				ArraySegment<double> arrSegment = new ArraySegment<double>(ParameterData, LowerIndex, (UpperIndex - LowerIndex));
				sparkline.minValue = arrSegment.Min();
				sparkline.maxValue = arrSegment.Max();
				sparkline.meanValue = arrSegment.Average();
			}
		}
        #endregion
    }
}
