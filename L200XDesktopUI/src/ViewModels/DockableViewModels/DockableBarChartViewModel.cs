/*
 * Drives a bar chart of one value per column through an OxyPlot model. The constructor adds a
 * hidden category axis, a visible category axis and a linear value axis in that order, plus one
 * column series. Callers set titles and label arrays through properties that write straight into
 * those axes, then call Refresh to redraw the columns. The min and max text properties parse user
 * input into fixed limits on the value axis, which sits at index 2 because of the order of the Add
 * calls.
 */
using L200XDesktopUI.Helpers;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Linq;

namespace L200XDesktopUI.ViewModels.DockableViewModels
{
    public class DockableBarChartViewModel : DockableBaseViewModel
    {
        #region Private fields
        /// <summary>
        /// These title fields are also spliced into the tracker text, which is rebuilt whenever
        /// YLabel or XTickLabel is set.
        /// </summary>
        private string xlabel;
        private string ylabel;
        private string[] xTickLabels;
        private string[] xtrackerLabels;

        private string _minTextBox;
        private string _maxTextBox;
        #endregion

        #region Properties
        public ViewResolvingPlotModel Plotmodel { get; set; } = new ViewResolvingPlotModel();

        public ColumnSeries RingColumnSeries { get; set; }
        public LinearAxis YAxis { get; set; }
        public CategoryAxis CatAxis { get; set; }
        public CategoryAxis CatAxisTracker { get; set; }
        /// <summary>
        /// The constructor has already built CatAxis, so this setter can run from an object
        /// initializer.
        /// </summary>
        public string XLabel
        {
            get => xlabel;
            set
            {
                xlabel = value;
                CatAxis.Title = xlabel;
            }
        }

        public string YLabel
        {
            get => ylabel;
            set
            {
                ylabel = value;
                YAxis.Title = ylabel;
                // Reads xlabel, so XLabel should be set first; if xlabel is still null, C#
                // concatenation treats it as empty and the tracker shows only ": value".
                RingColumnSeries.TrackerFormatString = xlabel + ": {1:F2} \n" + ylabel + ": {2:F2}";
            }
        }

        public string[] XTickLabel
        {
            get => xTickLabels;
            set
            {
                // Entries may be null, and those columns get no tick text; the axis shows one
                // category per entry.
                xTickLabels = value;
                CatAxis.ItemsSource = xTickLabels;
                RingColumnSeries.TrackerFormatString = xlabel + ": {1:F2} \n" + ylabel + ": {2:F2}";
            }
        }

        public string[] XTrackerLabels
        {
            get => xtrackerLabels;
            set
            {
                xtrackerLabels = value;
                // Feeds the hidden axis added first in the constructor, so these labels stay
                // separate from the sparse visible ticks.
                CatAxisTracker.ItemsSource = xtrackerLabels;
            }
        }

        public string MinTextBox
        {
            get => _minTextBox;
            set
            {
                _minTextBox = value;
                // Index 2 is YAxis; false selects the minimum, and minRange 0 is what the axis
                // gets back when the text does not parse.
                ChangeAxisScale(Plotmodel, 2, value, false, 0);
                NotifyPropertyChanged("MinTextBox");
            }
        }
        public string MaxTextBox
        {
            get => _maxTextBox;
            set
            {
                _maxTextBox = value;
                ChangeAxisScale(Plotmodel, 2, value, true, 0);
                NotifyPropertyChanged("MaxTextBox");
            }
        }
        #endregion

        #region Constructor
        public DockableBarChartViewModel(string name, DockableWindowTag tag) : base(tag)
        {
            Title = name;
            // Hidden and non-zoomable; added first, so it takes axis index 0.
            CatAxisTracker = new CategoryAxis
            {
                GapWidth = 0, FontSize = 14,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                IsAxisVisible = false,
            };
            Plotmodel.Axes.Add(CatAxisTracker);

            CatAxis = new CategoryAxis
            {
                GapWidth = 0,
                FontSize = 14,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };
            Plotmodel.Axes.Add(CatAxis);

            // A column width of 1, together with GapWidth 0 on the category axes, leaves no space
            // between columns.
            RingColumnSeries = new ColumnSeries { ColumnWidth = 1 };
            RingColumnSeries.FillColor = OxyColors.LightSkyBlue;
            RingColumnSeries.StrokeColor = OxyColors.Black;
            RingColumnSeries.StrokeThickness = 1.0;

            Plotmodel.Series.Add(RingColumnSeries);

            YAxis = new LinearAxis
            {
                FontSize = 14,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Solid,
                MinorGridlineColor = OxyColors.LightGray,
                MinorGridlineStyle = LineStyle.Solid,
            };
            Plotmodel.Axes.Add(YAxis);
        }
        #endregion

        #region Methods
        public void Refresh (double[] record)
        {

            //Update the Plot
            RingColumnSeries.ItemsSource = record.Select(p => new ColumnItem(p,-1)).ToList();

            // Passing true makes OxyPlot re-read ItemsSource instead of only repainting.
            Plotmodel.InvalidatePlot(true);
        }

        /// <summary>
        /// Text that parses fixes the chosen limit; text that does not, including empty text, sets
        /// that limit back to defaultMinimum or NaN so the axis auto-scales again. For example,
        /// MaxTextBox "50" sets Maximum to 50, then "" sets Maximum to NaN and MinimumRange to
        /// minRange.
        /// </summary>
        private void ChangeAxisScale(PlotModel pModel, int axisNum, string txt, Boolean Max, double minRange, Double defaultMinimum = Double.NaN)
        {
            if (Double.TryParse(txt, out Double value))
            {
                if (Max)
                {
                    pModel.Axes[axisNum].Maximum = value;
                }
                else
                {
                    pModel.Axes[axisNum].Minimum = value;
                }
                // Clears the range constraints so a typed limit is not widened by them.
                pModel.Axes[axisNum].MinimumRange = 0;
                pModel.Axes[axisNum].AbsoluteMinimum = Double.NaN;
            }
            else
            {
                if (Max)
                {
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    pModel.Axes[axisNum].Maximum = Double.NaN;
                }
                else
                {
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    // defaultMinimum is NaN unless a caller passes another floor, so clearing the
                    // min text returns that end to auto-scaling.
                    pModel.Axes[axisNum].Minimum = defaultMinimum;
                }
            }

            pModel.InvalidatePlot(true);
        }
        #endregion
    }
}
