namespace OxyPlot.Wpf
{
    using System.Windows;

    /// <summary>
    /// Represents a line series that draws segments in LightGray where they are beyond the MinLimit and MaxLimit.
    /// </summary>
    public class CustomTwoColorLineSeries : LineSeries
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="CustomTwoColorLineSeries"/> class.
        /// </summary>
        public CustomTwoColorLineSeries()
        {
            // The WPF wrapper only holds bindable values; rendering is done by this core series,
            // which SynchronizeProperties copies the limits into.
            this.InternalSeries = new OxyPlot.Series.CustomTwoColorLineSeries();
        }
        /// <summary>
        /// Identifies the <see cref="MinLimit" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty MinLimitProperty = DependencyProperty.Register(
            "MinLimit", typeof(double), typeof(CustomTwoColorLineSeries), new UIPropertyMetadata(double.NegativeInfinity, Series.AppearanceChanged));
        /// <summary>
        /// Identifies the <see cref="MaxLimit" /> dependency property.
        /// </summary>
        public static readonly DependencyProperty MaxLimitProperty = DependencyProperty.Register(
            "MaxLimit", typeof(double), typeof(CustomTwoColorLineSeries), new UIPropertyMetadata(double.PositiveInfinity, Series.AppearanceChanged));

        /// <summary>
        /// Gets or sets the minimum limit.
        /// </summary>
        public double MinLimit
        {
            get
            {
                // Both limits default to the core series' infinities, so an unset limit leaves that
                // side of the line in Color.
                return (double)GetValue(MinLimitProperty);
            }

            set
            {
                SetValue(MinLimitProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the maximum limit.
        /// </summary>
        public double MaxLimit
        {
            get
            {
                return (double)GetValue(MaxLimitProperty);
            }

            set
            {
                SetValue(MaxLimitProperty, value);
            }
        }
        /// <summary>
        /// Synchronizes the properties of this instance with the specified series.
        /// </summary>
        /// <param name="series">The series to synchronize with.</param>
        protected override void SynchronizeProperties(OxyPlot.Series.Series series)
        {
            // Base sync runs first so the shared line settings are applied before the limits; the
            // cast assumes InternalSeries is the core two-colour type set in the constructor.
            base.SynchronizeProperties(series);

            (series as OxyPlot.Series.CustomTwoColorLineSeries).MinLimit = this.MinLimit;
            (series as OxyPlot.Series.CustomTwoColorLineSeries).MaxLimit = this.MaxLimit;
        }
    }
}
