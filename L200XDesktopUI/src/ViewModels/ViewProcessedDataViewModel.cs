/*
 * Loads a processed-data text file and shows it across a set of dockable charts and a numeric
 * grid, with one record selected at a time. The constructor sets up the size-distribution and
 * scattering charts with bins and angles from the scatter processor, then listens for
 * SelectedSample changes on DisplayedData. LoadFile reads the records, fills the time-series
 * charts, drops the scattering chart when any record lacks that data, and shows the first record.
 * Later selection changes flow through OnDisplayedDataChanged into UpdateSelectedPoint, which
 * indexes the loaded records. Restoring a saved dock layout and the add-window button both put
 * windows into VisibleDockableWindows by tag.
 */
using Caliburn.Micro;
using Dragablz;
using L200XDesktopUI.Helpers;
using L200XDesktopUI.Models;
using L200XDesktopUI.ViewModels.DockableViewModels;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace L200XDesktopUI.ViewModels
{
    public class ViewProcessedDataViewModel : DockableHostViewModel
    {
        #region Dependencies
        #endregion

        #region Private fields
        private ITextFileReader _textFileReader;
        private IScatterProcessor _scatterProcessor;
        private string _filepath;
        /// <summary>
        /// Holds records in file order. Sample numbers are 1-based, so sample n is index n-1. The
        /// list is empty until LoadFile reads a file.
        /// </summary>
        private List<L200XProcessedDataModel> _processedRecords = new List<L200XProcessedDataModel>();
        #endregion


        #region Properties
        public ProcessedDataDisplayModel DisplayedData { get; set; } = new ProcessedDataDisplayModel();

        /// <summary>
        /// Holds one window per tag. Lookups by tag take the first match, so each tag should appear
        /// once. This field initializer runs before the constructor body, which lets the
        /// constructor look these windows up. The grid and VSF windows get no axis titles here.
        /// </summary>
        public ObservableCollection<DockableBaseViewModel> DockableWindows { get; set; } = new ObservableCollection<DockableBaseViewModel>
        {
            new DockableBarChartViewModel(Global.GetString("DockableWindowNames_PSD"), DockableWindowTag.PSD)
            {
                XLabel = Global.GetString("DockableWindow_ParticleSize"),
                YLabel = Global.GetString("ViewLiveData_ConcentrationLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_TotalConcentration"), DockableWindowTag.TOTAL_CONCENTRATION)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_TotalConcentrationLabel"),
                
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_MeanSize"), DockableWindowTag.MEAN_SIZE)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_MeanSizeLabel"),
                
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_OpticalTransmission"), DockableWindowTag.OPTICAL_TRANSMISSION)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_TransmissionLabel"),
                
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_Depth"), DockableWindowTag.DEPTH)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_DepthLabel"),
                
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_Temperature"), DockableWindowTag.TEMPERATURE)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_TemperatureLabel"),
                
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_ExternalSensor1"), DockableWindowTag.EXTERNAL_SENSOR_1)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_ExternalVoltageLabel"),
                
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_ExternalSensor2"), DockableWindowTag.EXTERNAL_SENSOR_2)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_ExternalVoltageLabel"),
               
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_ExternalSensor3"), DockableWindowTag.EXTERNAL_SENSOR_3)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),
                YLabel = Global.GetString("ViewLiveData_ExternalVoltageLabel"),
                
            },
            new DockableNumericGridViewModel(Global.GetString("DockableWindowNames_NumericValues"), DockableWindowTag.NUMERIC_VALUES),
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_VSF"), DockableWindowTag.VSF),
        };
        #endregion

        #region Constructor
        public ViewProcessedDataViewModel(ITextFileReader textFileReader, IScatterProcessor scatterProcessor)
        {
            _textFileReader = textFileReader;
            _scatterProcessor = scatterProcessor;

            SavedLayoutSettingName = "ViewFileDockLayout";

            // Holds 36 entries, one per size column. Only five get text and the rest stay null, so
            // the visible axis labels just those columns.
            var tickLabels = new string[36];
            tickLabels[0] = "1";
            tickLabels[8] = "5";
            tickLabels[17] = "25";
            tickLabels[26] = "100";
            tickLabels[35] = "500";
            (GetDockableViewModel(DockableWindowTag.PSD) as DockableBarChartViewModel).XTickLabel = tickLabels;

            // Gives the hidden tracker axis the median size of each bin, formatted with two
            // decimals, one per column.
            var binRange = _scatterProcessor.GetMedianSizeBins().Select(x => x.ToString("F2")).ToArray();
            (GetDockableViewModel(DockableWindowTag.PSD) as DockableBarChartViewModel).XTrackerLabels = binRange;

            // Converts angles from radians to degrees, so π/2 becomes 90.
            var xValues = _scatterProcessor.GetDetectorCenterScatteringAngles_Radians().Select(x => x * 180 / Math.PI).ToArray();
            (GetDockableViewModel(DockableWindowTag.VSF) as DockableLineChartViewModel).XAxisValues = xValues;

            // Replacing axes 0 and 1 by index requires the line chart's model to already hold at
            // least two axes. This puts both VSF axes on a log scale.
            var xAxis = new LogarithmicAxis
            {
                Position = AxisPosition.Bottom,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1,
                Title = Global.GetString("ViewLiveData_AngleDeg"),
            };
            (GetDockableViewModel(DockableWindowTag.VSF) as DockableLineChartViewModel).Plotmodel.Axes[0] = xAxis;


            var yAxis = new LogarithmicAxis
            {
                Position = AxisPosition.Left,
                IsPanEnabled = false,
                IsZoomEnabled = false,
                MajorGridlineColor = OxyColors.LightGray,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineThickness = 1,
                Title = Global.GetString("ViewLiveData_VSFUcal"),
            };
            (GetDockableViewModel(DockableWindowTag.VSF) as DockableLineChartViewModel).Plotmodel.Axes[1] = yAxis;


            ((GetDockableViewModel(DockableWindowTag.VSF) as DockableLineChartViewModel).Plotmodel.Series[0] as LineSeries).MarkerType = MarkerType.Circle;

            // Subscribed last, so no selection change is handled before the charts are set up.
            DisplayedData.PropertyChanged += OnDisplayedDataChanged;
        }
        #endregion

        #region Callback Functions
        private void OnDisplayedDataChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only selection changes redraw the charts; the filename, dates and counts set during
            // LoadFile do not.
            if (e.PropertyName.Equals("SelectedSample"))
            {
                UpdateSelectedPoint(DisplayedData.SelectedSample);
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Checks tags before types because the VSF chart is also a DockableLineChartViewModel. It
        /// gets its whole curve replaced with the selected record's VSF, while the other line
        /// charts keep their whole-file series and only move the highlight. The type test is an
        /// exact match. For example, selectedPoint 3 reads record index 2 and highlights point 2.
        /// </summary>
        private void UpdateSelectedPoint(int selectedPoint)
        {
            foreach (DockableBaseViewModel view in DockableWindows)
            {
                Type t = view.GetType();
                if (view.Tag == DockableWindowTag.VSF)
                {
                    // A record without VSF leaves the previous curve on screen.
                    if (_processedRecords[selectedPoint - 1].VSF != null)
                    {
                        (view as DockableLineChartViewModel).ParameterData = _processedRecords[selectedPoint - 1].VSF;
                    }

                }
                else if (view.Tag == DockableWindowTag.PSD)
                {
                    (view as DockableBarChartViewModel).Refresh(_processedRecords[selectedPoint - 1].ParticleSizeDistribution);
                }
                else if (t.Equals(typeof(DockableLineChartViewModel)))
                {
                    (view as DockableLineChartViewModel).HighlightedPoint = selectedPoint - 1;
                }
                else if (t.Equals(typeof(DockableNumericGridViewModel)))
                {
                    (view as DockableNumericGridViewModel).LoadValues(_processedRecords[selectedPoint - 1]);
                }
            }
        }

        public void LoadFile(string filepath)
        {
            _filepath = filepath;
            DisplayedData.Filename = Path.GetFileName(_filepath);
            try
            {
                // Reading stops at the first empty line, so the slider's count is the number of
                // records read, not the file's line count.
                _processedRecords = _textFileReader.ReadProcessedDataRecords(_filepath, 0, _textFileReader.GetNumberOfRecordsInFile(_filepath));
                // Uses the number of records returned by the reader as the sample count.
                DisplayedData.NumberOfSamples = _processedRecords.Count;
                // Timestamps are added in record order, so the first and last give the start and
                // end dates.
                _processedRecords.ForEach(x => DisplayedData.TimeStamps.Add(x.ToDateTime()));
                DisplayedData.StartDate = Global.DateTimeToString(DisplayedData.TimeStamps[0]);
                DisplayedData.EndDate = Global.DateTimeToString(DisplayedData.TimeStamps.Last());
            }
            catch (IOException)
            {
                // An exception from ReadProcessedDataRecords leaves _processedRecords as it was,
                // while one thrown after it has already replaced the list. Returning here skips
                // the chart updates.
                MessageBox.Show(Global.GetString("ViewProcessedData_FileConflictText"),
                                     Global.GetString("ViewProcessedData_FileConflictTitle"),
                                     MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            catch
            {
                // Any other exception is reported as an unrecognized file format.
                MessageBox.Show(Global.GetString("ViewProcessedData_UnrecognizedFormatText"),
                                     Global.GetString("ViewProcessedData_UnrecognizedFormatTitle"),
                                     MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Each time-series chart gets one value per record, in sample order.
            LoadParameterData(DockableWindowTag.TOTAL_CONCENTRATION, _processedRecords.Select(x => x.TotalConcentration).ToArray());
            LoadParameterData(DockableWindowTag.MEAN_SIZE, _processedRecords.Select(x => x.MeanDiameter).ToArray());
            // Scales transmission by 100, so 0.85 becomes 85.
            LoadParameterData(DockableWindowTag.OPTICAL_TRANSMISSION, _processedRecords.Select(x => x.OpticalTransmission * 100).ToArray());
            LoadParameterData(DockableWindowTag.DEPTH, _processedRecords.Select(x => x.Depth).ToArray());
            LoadParameterData(DockableWindowTag.TEMPERATURE, _processedRecords.Select(x => x.Temperature).ToArray());
            LoadParameterData(DockableWindowTag.EXTERNAL_SENSOR_1, _processedRecords.Select(x => x.AnalogInput1_volts).ToArray());
            LoadParameterData(DockableWindowTag.EXTERNAL_SENSOR_2, _processedRecords.Select(x => x.AnalogInput2_volts).ToArray());
            LoadParameterData(DockableWindowTag.EXTERNAL_SENSOR_3, _processedRecords.Select(x => x.AnalogInput3_volts).ToArray());

            // A single record without VSF removes the chart for the whole file. After removal,
            // GetDockableViewModel(VSF) returns null and UpdateSelectedPoint no longer visits that
            // chart.
            if(_processedRecords.Any(x => x.VSF == null))
            {
                //Remove VSF Chart because there is no information
                GetDockableViewModel(DockableWindowTag.VSF).Close();
                DockableWindows.Remove(GetDockableViewModel(DockableWindowTag.VSF));
            }

            // Shows sample 1 (record index 0) directly, without changing
            // DisplayedData.SelectedSample.
            UpdateSelectedPoint(1);
        }

        /// <summary>
        /// Replaces the whole series of the line chart with this tag.
        /// </summary>
        private void LoadParameterData(DockableWindowTag tag, double[] data)
        {
            (GetDockableViewModel(tag) as DockableLineChartViewModel).ParameterData = data;
        }

        private DockableBaseViewModel GetDockableViewModel(DockableWindowTag tag)
        {
            // Returns null when no window has the tag, for example VSF after LoadFile removed it.
            return DockableWindows.Where(i => i.Tag == tag).FirstOrDefault();
        }

        public void HandleKeyboardInput(KeyEventArgs keyArgs)
        {
            // The arrow keys step the selection by one. The charts redraw through the
            // constructor's PropertyChanged subscription, and setting Handled stops WPF from
            // routing the key further.
            if (keyArgs.Key == Key.Right)
            {
                DisplayedData.SelectedSample++;
                keyArgs.Handled = true;
            }
            if (keyArgs.Key == Key.Left)
            {
                DisplayedData.SelectedSample--;
                keyArgs.Handled = true;
            }
        }

        public void AddDockingViewButtonClicked(object dataContext)
        {
            DockableBaseViewModel newWindow;
            // Ignores contexts that are not dockable windows, and windows already shown, so a
            // shown window is not added or subscribed a second time.
            if ((newWindow = dataContext as DockableBaseViewModel) == null)
            {
                return;
            }
            if (newWindow.IsShown)
            {
                return;
            }
            // Reopens the window: it clears the closed flag, marks it shown and subscribes before
            // it joins the visible set.
            newWindow.IsClosed = false;
            newWindow.IsShown = true;
            newWindow.PropertyChanged += DockWindow_PropertyChanged;
            VisibleDockableWindows.Add(newWindow);
        }

        public override void OnUpdateDockLayout(object sender, Xceed.Wpf.AvalonDock.Layout.Serialization.LayoutSerializationCallbackEventArgs args)
        {
            // ContentId holds the tag's enum name; saved entries whose names do not parse are
            // dropped from the restored layout.
            if (!Enum.TryParse(args.Model.ContentId, out DockableWindowTag tag))
            {
                args.Cancel = true;
                return;
            }

            var window = DockableWindows.Where(x => x.Tag == tag).FirstOrDefault();
            // Also drops entries whose tag has no window in DockableWindows.
            if (window == null)
            {
                args.Cancel = true;
                return;
            }
            // Binds the restored pane to the existing view model, then subscribes and shows it
            // like the button path, but without resetting IsClosed.
            args.Content = window;
            window.PropertyChanged += DockWindow_PropertyChanged;
            window.IsShown = true;
            VisibleDockableWindows.Add(window);
        }
        #endregion
    }
}
