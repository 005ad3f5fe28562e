/*
 * Backs the background-collection screen: progress bar state, info text, visibility flags for tips
 * and buttons, and an OxyPlot model with a column series and a stair-step series. The min and max
 * text properties do more than store text. Each assignment rewrites the limits of axis index 1 of
 * BackgroundPlot and redraws it. Typing a number fixes that bound, and text that does not parse
 * returns the bound to automatic scaling. Setters notify on every assignment.
 */
using OxyPlot;
using OxyPlot.Series;
using System.ComponentModel;

namespace L200XDesktopUI.Models
{
    public class CollectBackgroundDisplayModel : INotifyPropertyChanged
    {
        private string _minTextBox;
        private string _maxTextBox;
        private double _progressBarValue;
        private string _progressText;
        private bool _progressBarVisible;
        private string _backgroundInfoText;
        private bool _saveBackgroundVisible;
        /// <summary>
        /// Tips and the new-background button start visible; the progress bar and the save option
        /// start hidden.
        /// </summary>
        private bool _backgroundTipsVisible = true;
        private bool _newBackgroundButtonVisible = true;
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(string info)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(info));
        }
        /// <summary>
        /// These series are exposed here but are never added to BackgroundPlot in this class;
        /// whoever creates them must add them to the plot's series.
        /// </summary>
        public ColumnSeries RingColumnSeries { get; set; }
        public StairStepSeries CandidateBackground { get; set; }
        /// <summary>
        /// Starts with no axes; at least two must be added before MinTextBox or MaxTextBox is set,
        /// because ChangeAxisScale indexes Axes[1].
        /// </summary>
        public PlotModel BackgroundPlot { get; set; } = new PlotModel();

        public bool BackgroundTipsVisible
        { 
            get { return _backgroundTipsVisible; }
            set 
            { 
                _backgroundTipsVisible = value; 
                NotifyPropertyChanged("BackgroundTipsVisible"); 
            } 
        }

        public string MinTextBox
        {
            get { return _minTextBox; }
            set
            {
                _minTextBox = value;
                // The raw text is kept even if it does not parse; ChangeAxisScale then either pins
                // the lower bound to the number or resets it to NaN.
                ChangeAxisScale(BackgroundPlot, 1, value, false, 0);
                NotifyPropertyChanged("MinTextBox");
            }
        }

        public string MaxTextBox
        {
            get { return _maxTextBox; }
            set
            {
                _maxTextBox = value;
                ChangeAxisScale(BackgroundPlot, 1, value, true, 0);
                NotifyPropertyChanged("MaxTextBox");

            }
        }
        public double ProgressBarValue
        {
            get { return _progressBarValue; }
            set
            {
                _progressBarValue = value;
                NotifyPropertyChanged("ProgressBarValue");
            }
        }
        public string ProgressText
        {
            get { return _progressText; }
            set
            {
                _progressText = value;
                NotifyPropertyChanged("ProgressText");
            }
        }
        public bool ProgressBarVisible
        {
            get { return _progressBarVisible; }
            set
            {
                _progressBarVisible = value;
                NotifyPropertyChanged("ProgressBarVisible");
            }
        }
        public string BackgroundInfoText
        {
            get { return _backgroundInfoText; }
            set
            {
                _backgroundInfoText = value;
                NotifyPropertyChanged("BackgroundInfoText");
            }
        }
        public bool SaveBackgroundVisible
        {
            get { return _saveBackgroundVisible; }
            set
            {
                _saveBackgroundVisible = value;
                NotifyPropertyChanged("SaveBackgroundVisible");
            }
        }

        public bool NewBackgroundButtonVisible
        {
            get { return _newBackgroundButtonVisible; }
            set
            {
                _newBackgroundButtonVisible = value;
                NotifyPropertyChanged("NewBackgroundButtonVisible");
            }
        }

        /// <summary>
        /// Parses txt with double.TryParse under the current culture. A number sets Maximum or
        /// Minimum of the chosen axis and clears MinimumRange and AbsoluteMinimum. Anything else,
        /// including null or empty text, sets MinimumRange to minRange and resets the bound to NaN,
        /// which OxyPlot treats as automatic; the lower bound uses defaultMinimum, which is NaN
        /// when not passed. Example: "250" with Max true sets Maximum to 250, then "abc" sets
        /// Maximum back to NaN.
        /// </summary>
        private void ChangeAxisScale(PlotModel pModel, int axisNum, string txt, bool Max, double minRange, double defaultMinimum = double.NaN)
        {
            double num;
            if (double.TryParse(txt, out num))
            {
                if (Max)
                {
                    pModel.Axes[axisNum].Maximum = num;
                }
                else
                {
                    pModel.Axes[axisNum].Minimum = num;
                }
                pModel.Axes[axisNum].MinimumRange = 0;
                pModel.Axes[axisNum].AbsoluteMinimum = double.NaN;
            }
            else
            {
                if (Max)
                {
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    pModel.Axes[axisNum].Maximum = double.NaN;
                }
                else
                {
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    pModel.Axes[axisNum].Minimum = defaultMinimum;
                }
            }
            // InvalidatePlot(true) makes OxyPlot re-read the series data and redraw with the new
            // limits on both paths.
            pModel.InvalidatePlot(true);
        }
    }
}
