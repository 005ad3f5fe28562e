/*
 * Holds the bindable state for a background selection screen: an OxyPlot plot model and column
 * series, a sparkline, sample and tau selections, visibility flags and arrow positions. Text typed
 * into the min and max boxes goes through ChangeAxisScale, which parses it, sets the bound on axis
 * index 1 of BackgroundPlot and redraws. FileBackgroundSelectedVisibility keeps
 * CustomBackgroundSelectedVisibility as its inverse. InSituBackgroundVisiblity switches the button
 * text and moves both selection arrows.
 */
using Caliburn.Micro;
using L200XDesktopUI.Helpers;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.ComponentModel;
using System.Text;
using System.Windows;

namespace L200XDesktopUI.Models
{
    public class SelectBackgroundDisplayModel:INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Property names are passed as plain strings, so a renamed property needs its string
        /// changed here too.
        /// </summary>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }

        #region RingColumnSeries
        /// <summary>
        /// An auto-property with no notification, so replacing the series is not announced to
        /// bindings.
        /// </summary>
        public ColumnSeries RingColumnSeries { get; set; }
        #endregion // End of RingColumnSeries

        #region Background Data
        /// <summary>
        /// Created with the model. ChangeAxisScale uses Axes[1], so this plot needs at least two
        /// axes before MinTextBox or MaxTextBox is set.
        /// </summary>
        public ViewResolvingPlotModel BackgroundPlot { get; set; } = new ViewResolvingPlotModel();

        

        #region Selection Controls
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
                // The axis is changed before the notification is raised. Text that does not parse,
                // including an empty box, puts the lower bound back to automatic.
                ChangeAxisScale(BackgroundPlot, 1, value, false, 0);
                NotifyPropertyChanged("MinTextBox");
            }
        }

        private string _maxTextBox;
        public string MaxTextBox
        {
            get
            {
                return _maxTextBox;
            }
            set
            {
                _maxTextBox = value;
                // Same as MinTextBox, but for the upper bound. Text that does not parse sets
                // Maximum back to NaN, which lets the axis scale itself.
                ChangeAxisScale(BackgroundPlot, 1, value, true, 0);
                NotifyPropertyChanged("MaxTextBox");
            }
        }
        #endregion // Selection Controls  
        #endregion // Background Data

        #region Sparkline Data
        public Sparkline Sparkline { get; set; } = new Sparkline();
        #endregion // Sparkline Data

        #region Number of Samples
        private long _numberOfSamples;
        public long NumberOfSamples
        {
            get
            {
                return _numberOfSamples;
            }
            set
            {
                _numberOfSamples = value;
                NotifyPropertyChanged("NumberOfSamples");
            }
        }

        /// <summary>
        /// Starts at 1, which suggests a 1-based sample position, like the selection indices in
        /// RawDataDisplayModel.
        /// </summary>
        private int _selectedSample = 1;
        public int SelectedSample
        {
            get
            {
                return _selectedSample;
            }
            set
            {
                _selectedSample = value;
                NotifyPropertyChanged("SelectedSample");
            }
        }
        #endregion // Number of Samples

        #region Tau
        private double _selectedTau;
        public double SelectedTau
        {
            get
            {
                return _selectedTau;
            }
            set
            {
                _selectedTau = value;
                NotifyPropertyChanged("SelectedTau");
            }
        }
        #endregion // Tau

        #region Override Radio Button
        private bool _fileBackgroundSelectedVisibility = true;
        public bool FileBackgroundSelectedVisibility
        {
            get
            {
                return _fileBackgroundSelectedVisibility;
            }
            set
            {
                _fileBackgroundSelectedVisibility = value;
                NotifyPropertyChanged("FileBackgroundSelectedVisibility");
                // Setting this also sets CustomBackgroundSelectedVisibility to the opposite value.
                // Setting the custom flag directly does not update this one, so the pair stays
                // inverse only when it is changed through this property.
                CustomBackgroundSelectedVisibility = !_fileBackgroundSelectedVisibility;
            }
        }
        private bool _customBackgroundSelectedVisibility;
        public bool CustomBackgroundSelectedVisibility
        {
            get
            {
                return _customBackgroundSelectedVisibility;
            }
            set
            {
                _customBackgroundSelectedVisibility = value;
                NotifyPropertyChanged("CustomBackgroundSelectedVisibility");
            }
        }

        private bool _inSituBackgroundVisiblity;
        public bool InSituBackgroundVisiblity
        {
            get
            { 
                return _inSituBackgroundVisiblity; 
            }
            set 
            { 
                _inSituBackgroundVisiblity = value;
                NotifyPropertyChanged("InSituBackgroundVisiblity");
                // Moves both arrows down while the left offset stays 103. The top arrow goes from
                // 35 to 65 and the bottom from 65 to 105. The button text switches between two
                // resource strings.
                if (_inSituBackgroundVisiblity)
                {
                    InSituBackgroundButtonText = Global.GetString("SelectBackground_SelectCurrentRecord");
                    TopSelectedArrowMargin = new Thickness(103, 65, 0, 0);
                    BottomSelectedArrowMargin = new Thickness(103, 105, 0, 0);
                }
                else
                {
                    InSituBackgroundButtonText = Global.GetString("SelectBackground_SelectInSitu");
                    TopSelectedArrowMargin = new Thickness(103, 35, 0, 0);
                    BottomSelectedArrowMargin = new Thickness(103, 65, 0, 0);
                }
            }
        }

        /// <summary>
        /// The starting text, like the arrow margins, matches the state where
        /// InSituBackgroundVisiblity is false.
        /// </summary>
        private string _inSituBackgroundButtonText = Global.GetString("SelectBackground_SelectInSitu");
        public string InSituBackgroundButtonText
        {
            get
            {
                return _inSituBackgroundButtonText;
            }
            set
            {
                _inSituBackgroundButtonText= value;
                NotifyPropertyChanged("InSituBackgroundButtonText");
            }
        }

        #endregion // Override Radio Button

        #region Utility
        /// <summary>
        /// Uses Double.TryParse with the current culture. On success it sets Maximum or Minimum,
        /// clears MinimumRange to 0 and AbsoluteMinimum to NaN. On failure it sets MinimumRange to
        /// minRange, which both callers pass as 0. It puts Maximum back to NaN, or Minimum back to
        /// defaultMinimum, which is also NaN here, so the axis scales itself. For example, "abc" in
        /// the max box leaves the top of the axis automatic. InvalidatePlot(true) updates the data
        /// and redraws.
        /// </summary>
        private void ChangeAxisScale(OxyPlot.PlotModel pModel, int axisNum, string txt, bool Max, double minRange, double defaultMinimum=double.NaN)
        {
            double value;
            if (Double.TryParse(txt, out value))
            {
                if (Max)
                    pModel.Axes[axisNum].Maximum = value;
                else
                    pModel.Axes[axisNum].Minimum = value;
                pModel.Axes[axisNum].MinimumRange = 0;
                pModel.Axes[axisNum].AbsoluteMinimum = Double.NaN;
            }
            else
            {
                if (Max)
                {
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    pModel.Axes[axisNum].Maximum= Double.NaN;
                }
                else
                {
                    pModel.Axes[axisNum].MinimumRange = minRange;
                    pModel.Axes[axisNum].Minimum = defaultMinimum;
                }
            }
            pModel.InvalidatePlot(true);
        }
        #endregion // Utility

        #region Selected File Arrows
        /// <summary>
        /// Both starting margins match the positions that the InSituBackgroundVisiblity setter uses
        /// for false.
        /// </summary>
        private Thickness _topSelectedArrowMargin = new Thickness(103, 35, 0, 0);
        public Thickness TopSelectedArrowMargin
        {
            get
            {
                return _topSelectedArrowMargin;
            }
            set
            {
                _topSelectedArrowMargin = value;
                NotifyPropertyChanged("TopSelectedArrowMargin");
            }
        }

        private Thickness _bottomSelectedArrowMargin = new Thickness(103, 65, 0, 0);
        public Thickness BottomSelectedArrowMargin
        {
            get
            {
                return _bottomSelectedArrowMargin;
            }
            set
            {
                _bottomSelectedArrowMargin = value;
                NotifyPropertyChanged("BottomSelectedArrowMargin");
            }
        }
        #endregion // Selected File Arrows
    }
}
