/*
 * Runs the live-data screen. Once a connection is attached, a background task reads the instrument
 * header. It then keeps requesting averaged data records and turns each one into transmission,
 * attenuation, VSF and two particle size distributions. The distribution chosen in the UI is shown
 * in a set of dockable chart panes. While logging is on, each record is appended to several files
 * that share one base name. The UI thread and the loop share the volatile flags and DisplayedData;
 * settings changes, deactivation and application exit clear the loop flag or cancel the pending
 * read so the loop sees the change.
 */
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XDesktopUI.Helpers;
using L200XDesktopUI.Models;
using L200XDesktopUI.ViewModels.DockableViewModels;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Xceed.Wpf.AvalonDock;
using Xceed.Wpf.AvalonDock.Layout.Serialization;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Diagnostics;
using System.Threading.Tasks;

namespace L200XDesktopUI.ViewModels
{
    public class ViewLiveDataViewModel : DockableHostViewModel
    {
        ICommandSender _commandSender;
        /// <summary>
        /// Set only by AttachConnection; every instrument call in the read loop and in shutdown
        /// goes through it.
        /// </summary>
        IInstrumentConnection _instrumentConnection;
        IDataRecordParser _dataRecordParser;
        IDataRecordProcessor _dataRecordProcessor;
        IScatterProcessor _scatterProcessor;
        ITextFileWriter _textFileWriter;
        IInstrumentStatusReader _instrumentStatusReader;
        IRawBinaryFileWriter _rawBinaryFileWriter;
        IInstrumentProgrammer _instrumentProgrammer;
        IEventAggregator _events;

        public LiveDataDisplayModel DisplayedData { get; set; } = new LiveDataDisplayModel();

        public Action<bool> EnableHomeButton;

        /// <summary>
        /// Volatile because the UI thread writes these flags while the background read loop polls
        /// them on every pass.
        /// </summary>
        private volatile bool _logData = false;
        private volatile bool _readContinuousData = false;
        /// <summary>
        /// Full path without extension; each log file appends its own suffix, such as ".csv",
        /// "_rs.csv", ".RBN" or ".rtx".
        /// </summary>
        private string _filename = "";
        private ParticleInversionType _selectedInversionModel;
        private int _numInversions = 50;
        /// <summary>
        /// Restarted at the top of each loop pass, so the sample interval is measured from the
        /// start of the data request, including parse and processing time.
        /// </summary>
        private Stopwatch watch = new Stopwatch();
        /// <summary>
        /// Raw header bytes from the instrument, read once per session and reused as the leading
        /// block of each .RBN log file.
        /// </summary>
        byte[] _headerBytes;

        /// <summary>
        /// One pane per DockableWindowTag, twelve in all. GetDockableViewModel finds panes by tag,
        /// and the layout restore relies on each tag appearing exactly once.
        /// </summary>
        public ObservableCollection<DockableBaseViewModel> DockableWindows { get; set; } = new ObservableCollection<DockableBaseViewModel>() {
            new DockableBarChartViewModel(Global.GetString("DockableWindowNames_PSD"), DockableWindowTag.PSD)
            {
                XLabel = Global.GetString("DockableWindow_ParticleSize"), YLabel = Global.GetString("ViewLiveData_ConcentrationLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_TotalConcentration"), DockableWindowTag.TOTAL_CONCENTRATION)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),  YLabel = Global.GetString("ViewLiveData_TotalConcentrationLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_MeanSize"), DockableWindowTag.MEAN_SIZE)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),  YLabel = Global.GetString("ViewLiveData_MeanSizeLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_OpticalTransmission"), DockableWindowTag.OPTICAL_TRANSMISSION)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),  YLabel = Global.GetString("ViewLiveData_TransmissionLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_Depth"), DockableWindowTag.DEPTH)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"), YLabel = Global.GetString("ViewLiveData_DepthLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_Temperature"), DockableWindowTag.TEMPERATURE)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"), YLabel = Global.GetString("ViewLiveData_TemperatureLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_ExternalSensor1"), DockableWindowTag.EXTERNAL_SENSOR_1)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),  YLabel = Global.GetString("ViewLiveData_ExternalVoltageLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_ExternalSensor2"), DockableWindowTag.EXTERNAL_SENSOR_2)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),  YLabel = Global.GetString("ViewLiveData_ExternalVoltageLabel"),
            },
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_ExternalSensor3"), DockableWindowTag.EXTERNAL_SENSOR_3)
            {
                XLabel = Global.GetString("ViewLiveData_SampleNumber"),  YLabel = Global.GetString("ViewLiveData_ExternalVoltageLabel"),
            },
            new DockableNumericGridViewModel(Global.GetString("DockableWindowNames_NumericValues"), DockableWindowTag.NUMERIC_VALUES),
            new DockableLineChartViewModel(Global.GetString("DockableWindowNames_VSF"), DockableWindowTag.VSF),
            new DockableBarChartViewModel(Global.GetString("DockableWindowNames_RingValues"), DockableWindowTag.RING_VALUES)
            {
                XLabel = Global.GetString("DockableWindow_DetectorNumber"), YLabel = Global.GetString("ViewLiveData_CountsLabel"),
            },
        };

        /// <summary>
        /// Wires the injected services, subscribes to settings changes and application exit, and
        /// sets up axes and labels. The VSF setup replaces Axes[0] and Axes[1] and casts Series[0]
        /// to a LineSeries, so it assumes the line chart already has two axes and a line series.
        /// </summary>
        public ViewLiveDataViewModel(ICommandSender commandSender, IDataRecordParser dataRecordParser, IDataRecordProcessor dataRecordProcessor,
                                     IScatterProcessor scatterProcessor, ITextFileWriter textFileWriter, IInstrumentStatusReader instrumentStatusReader,
                                     IRawBinaryFileWriter rawBinaryFileWriter, IInstrumentProgrammer instrumentProgrammer, IEventAggregator events)
        {
            _commandSender = commandSender;
            _dataRecordParser = dataRecordParser;
            _dataRecordProcessor = dataRecordProcessor;
            _scatterProcessor = scatterProcessor;
            _textFileWriter = textFileWriter;
            _instrumentStatusReader = instrumentStatusReader;
            _rawBinaryFileWriter = rawBinaryFileWriter;
            _instrumentProgrammer = instrumentProgrammer;
            _events = events;
            SavedLayoutSettingName = "LiveDataDockLayout";
            // Lets changes to the averaging settings be checked and pushed to the running loop;
            // see ViewLiveDataPropertyChanged.
            DisplayedData.PropertyChanged += ViewLiveDataPropertyChanged;
            Application.Current.Exit += OnApplicationClosing;

            DisplayedData.ProcessButtonText = Global.GetString("ViewLiveData_StartLoggingButton");

            ((DockableBarChartViewModel)GetDockableViewModel(DockableWindowTag.RING_VALUES)).XTickLabel = new string[36] { "1", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "18", null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, null, "36" };
            ((DockableBarChartViewModel)GetDockableViewModel(DockableWindowTag.PSD)).XTickLabel = new string[36] { "1", null, null, null, null, null, null, null, "5", null, null, null, null, null, null, null, null, "25", null, null, null, null, null, null, null, null, "100", null, null, null, null, null, null, null, null, "500" };

            // Each median bin size is shown to two decimals, e.g. 2.5 becomes "2.50", as hover
            // text for the PSD bars.
            string[] sizebins = _scatterProcessor.GetMedianSizeBins().Select(x => x.ToString("F2")).ToArray();
            ((DockableBarChartViewModel)GetDockableViewModel(DockableWindowTag.PSD)).XTrackerLabels = sizebins;

            // Radians are converted to degrees for the x axis; for example, 0.01 rad × 180/π ≈
            // 0.573°.
            double[] xValues = _scatterProcessor.GetDetectorCenterScatteringAngles_Radians().Select(x => x * (180 / Math.PI)).ToArray();
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.VSF)).XAxisValues = xValues;
            // Panning and zooming are turned off on both log axes, so the VSF view stays on the
            // full detector range.
            LogarithmicAxis xAxis = new LogarithmicAxis { Position = AxisPosition.Bottom, IsPanEnabled = false, IsZoomEnabled = false, MajorGridlineColor = OxyColors.LightGray, MajorGridlineStyle = LineStyle.Solid, MajorGridlineThickness = 1, Title = Global.GetString("ViewLiveData_AngleDeg") };
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.VSF)).Plotmodel.Axes[0] = xAxis;
            LogarithmicAxis yAxis = new LogarithmicAxis { Position = AxisPosition.Left, IsPanEnabled = false, IsZoomEnabled = false, MajorGridlineColor = OxyColors.LightGray, MajorGridlineStyle = LineStyle.Solid, MajorGridlineThickness = 1, Title = Global.GetString("ViewLiveData_VSFUcal") };
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.VSF)).Plotmodel.Axes[1] = yAxis;
            ((LineSeries)((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.VSF)).Plotmodel.Series[0]).MarkerType = MarkerType.Circle;
        }

        /// <summary>
        /// Stops the loop, cancels any pending read and turns off external sensor power on exit.
        /// Any exception is swallowed so application shutdown goes on regardless.
        /// </summary>
        public void OnApplicationClosing(object sender, ExitEventArgs e)
        {
            try
            {
                _readContinuousData = false;
                _commandSender.CancelBinaryResponseCommand();
                _instrumentProgrammer.SetExternalSensorPower(_instrumentConnection, false);
            }
            catch { }
        }

        /// <summary>
        /// Handles DisplayedData changes made on either thread. Changes to the average or the
        /// interval are clamped and checked for timing here.
        /// </summary>
        private void ViewLiveDataPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LiveDataDisplayModel.SphericalInversionModelSelected))
            {
                _selectedInversionModel = DisplayedData.SphericalInversionModelSelected ? ParticleInversionType.Spherical : ParticleInversionType.IrregularShape;
                _numInversions = DisplayedData.SphericalInversionModelSelected ? 50 : 150;
            }
            else if (e.PropertyName == nameof(LiveDataDisplayModel.MeasurementAverage) || e.PropertyName == nameof(LiveDataDisplayModel.SampleInterval))
            {
                // Keeps the average in 1..65535. Setting the property raises this handler again
                // with the clamped value, which then falls inside the range.
                if (DisplayedData.MeasurementAverage > 65535)
                {
                    DisplayedData.MeasurementAverage = 65535;
                }
                else if (DisplayedData.MeasurementAverage < 1)
                {
                    DisplayedData.MeasurementAverage = 1;
                }
                double averageTime = L200XFirmwareConstants.GetSecondsToAquireMeasurementAverage(DisplayedData.MeasurementAverage, ParticleInversionType.Undefined, TransmittedDataType.PSD, false);
                // Flags an interval shorter than the time needed to collect one average. For
                // example, if averageTime is 1.234 s, it rounds to 1.23, which is greater than a 1
                // s interval, so the error is shown.
                DisplayedData.SampleIntervalTimingError = Math.Round(averageTime, 2) > DisplayedData.SampleInterval;
                if (_readContinuousData)
                {
                    // Cancels the pending read so the loop's next request uses the new average
                    // instead of finishing the old one.
                    _commandSender.CancelBinaryResponseCommand();
                }
            }
        }

        /// <summary>
        /// Starts the read loop on a thread-pool task, so the loop's UI updates come from off the
        /// UI thread.
        /// </summary>
        public void AttachConnection(IInstrumentConnection connection)
        {
            _instrumentConnection = connection;
            Task.Run(() => ReadContinuousData());
        }

        /// <summary>
        /// Toggles logging. Stopping only clears the flag and restores the controls. Starting first
        /// resolves any name clash, then writes the header and sets the flag. Closing the dialog
        /// without choosing Overwrite or Append leaves logging off.
        /// </summary>
        public void LogDataButton()
        {
            if (_logData)
            {
                _logData = false;
                DisplayedData.IsLogging = false;
                EnableHomeButton?.Invoke(true);
                DisplayedData.ConfigOptionsEnabled = true;
                DisplayedData.ProcessButtonText = Global.GetString("ViewLiveData_StartLoggingButton");
            }
            else
            {
                _filename = Path.Combine(DisplayedData.OutputDirectory, DisplayedData.BaseFileName);
                string filenamesThatExist = CheckForFileOverwrite();
                if (!string.IsNullOrEmpty(filenamesThatExist))
                {
                    var dialog = new FileOverwriteOrAppendDialog(Global.GetString("ViewLiveData_OverwriteOrAppend") + "\n" + filenamesThatExist);
                    dialog.Owner = Application.Current.MainWindow;
                    dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                    dialog.ShowDialog();
                    if (dialog.getSelection() == FileOverwriteOrAppendDialog.AppendOverwriteButtonSelection.Overwrite)
                    {
                        // File.Delete does nothing for a file that is not there, so deleting all
                        // four names is fine when only some of them exist.
                        File.Delete(_filename + ".csv");// csv
                        File.Delete(_filename + "_rs.csv");// rs csv
                        File.Delete(_filename + ".RBN");// Rbin
                        File.Delete(_filename + ".rtx");// rtx
                    }
                    else if (dialog.getSelection() != FileOverwriteOrAppendDialog.AppendOverwriteButtonSelection.Append)
                    {
                        return;
                    }
                }

                // The header is written over the start of the .RBN file each time logging starts,
                // so an appended file keeps one header and the records already logged after it.
                _rawBinaryFileWriter.WriteBytes(_filename + ".RBN", _headerBytes);
                // The flag is set last, so the loop cannot append records before the .RBN header
                // has been written.
                _logData = true;
                DisplayedData.IsLogging = true;
                // The Home button and the config controls are disabled while logging, and
                // re-enabled by the stop branch or OnDeactivate.
                EnableHomeButton?.Invoke(false);
                DisplayedData.ConfigOptionsEnabled = false;
                DisplayedData.ProcessButtonText = Global.GetString("ViewLiveData_StopLoggingButton");
            }
        }

        /// <summary>
        /// Looks for each log file by its exact name in the output directory. It returns one
        /// "\n"-prefixed name per file found, or "" if none exist. For example, base "run1" with
        /// run1.csv and run1.RBN present gives "\nrun1.csv\nrun1.RBN".
        /// </summary>
        private string CheckForFileOverwrite()
        {
            string fileNames = "";

            List<string> list = Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + ".csv").ToList();
            list.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + "_rs.csv"));
            list.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + ".RBN"));
            list.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + ".rtx"));

            if (list.Count > 0)
            {
                foreach (string file in list)
                {
                    fileNames = fileNames + "\n" + Path.GetFileName(file);
                }
            }

            return fileNames;
        }

        public void ChooseOutputFileButton()
        {
            // No overwrite prompt and no added extension, because only the folder and base name
            // are kept; clashes are handled when logging starts.
            SaveFileDialog saveFileDialog = new SaveFileDialog()
            {
                Title = "Choose Output File",
                Filter = "LISST data files|*.csv;*.RBN;*.rtx|All files (*.*)|*.*",
                AddExtension = false,
                OverwritePrompt = false
            };
            if (!string.IsNullOrEmpty(DisplayedData.OutputDirectory) && Directory.Exists(DisplayedData.OutputDirectory))
            {
                saveFileDialog.InitialDirectory = DisplayedData.OutputDirectory;
            }
            else
            {
                // Falls back to the user's documents folder when no usable output directory is
                // set.
                saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }
            if (!string.IsNullOrEmpty(DisplayedData.BaseFileName))
            {
                saveFileDialog.FileName = DisplayedData.BaseFileName;
            }
            if (saveFileDialog.ShowDialog() == true)
            {
                // The extension is stripped, so picking "data\run1.csv" gives the directory "data"
                // and the base name "run1", and all log files then derive from "run1".
                DisplayedData.OutputDirectory = Path.GetDirectoryName(saveFileDialog.FileName);
                DisplayedData.BaseFileName = Path.GetFileNameWithoutExtension(saveFileDialog.FileName);
            }
        }

        public void OptionsButton()
        {
            // A new menu is built on each press and opened at once; its only item clears the line
            // charts.
            ContextMenu cm = new ContextMenu();
            MenuItem mi = new MenuItem();
            mi.Header = Global.GetString("ViewLiveData_ClearPlotsButton");
            mi.Click += ClearPlots;
            cm.Items.Add(mi);
            cm.IsOpen = true;
        }

        private void ClearPlots(object sender, RoutedEventArgs e)
        {
            foreach (DockableBaseViewModel item in DockableWindows)
            {
                // Exact type match, so only line charts (including the VSF pane) are cleared; bar
                // charts and the numeric grid keep their values.
                if (item.GetType().Equals(typeof(DockableLineChartViewModel)))
                {
                    ((DockableLineChartViewModel)item).ClearDataPoints();
                }
            }
        }

        /// <summary>
        /// Picks a single accessory label, checked in order. A differing effective pathlength wins,
        /// then BioBlock, then none. So a config with a shortened pathlength and BioBlock set
        /// reports only the pathlength label.
        /// </summary>
        private string GenerateAccessoriesString(L200XConfigModel status)
        {
            string ret = "";
            if (status.EffectivePathlength_mm != status.FullPathlength_mm)
            {
                ret = Global.GetString("ProcessFiles_PRM");
            }
            else if (status.BioBlock)
            {
                ret = Global.GetString("StatusBarConnected_Accessory_BioBlock");
            }
            else
            {
                ret = Global.GetString("StatusBarConnected_Accessory_None");
            }

            return ret;
        }

        private DockableBaseViewModel GetDockableViewModel(DockableWindowTag tag)
        {
            // Returns null when no pane has the tag; the casts at the call sites assume the pane
            // type that the list declares for that tag.
            return DockableWindows.Where(i => i.Tag == tag).FirstOrDefault();
        }

        /// <summary>
        /// Background loop for one session. It reads and parses the header, powers the external
        /// sensors, then requests, processes, displays and optionally logs records until
        /// _readContinuousData is cleared. Any unhandled failure raises a connection-lost event.
        /// </summary>
        public void ReadContinuousData()
        {
            L200XCoeffModel LISSTCoefficients;
            L200XConfigModel configVariables;
            L200XBackgroundScatterModel UserBackground;
            L200XBackgroundScatterModel FactoryBackground;
            double[] DCAL;
            L200XRawDataModel sampleRecord = new L200XRawDataModel();
            L200XProcessedDataModel processedRecord = new L200XProcessedDataModel();
            // These defaults raise the settings handler, so the clamp and timing check run before
            // the first request.
            DisplayedData.MeasurementAverage = 32;
            DisplayedData.SampleInterval = 1;

            try
            {
                // Waits up to 4000 ms for the header. Each parser below reads its record from
                // offset 0, so the stream is rewound before every call.
                _headerBytes = _commandSender.SendBinaryResponseCommand(_instrumentConnection, "xbhead", 4000);
                using (MemoryStream stream = new MemoryStream(_headerBytes))
                {
                    LISSTCoefficients = _dataRecordParser.GetCoefficientRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    configVariables = _dataRecordParser.GetConfigurationRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    UserBackground = _dataRecordParser.GetUserBackgroundRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    FactoryBackground = _dataRecordParser.GetFactoryBackgroundRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    DCAL = _dataRecordParser.GetDCALRecord(stream);
                }

                // Newer firmware takes the average as an xbdata argument, so the control is shown.
                // For older firmware with an average above 180, the view returns to Home without
                // streaming.
                if (L200XFirmwareConstants.DoesFirmwareSupportXbdataMAArgument(configVariables.FirmwareVersionDouble))
                {
                    DisplayedData.ShowMeasurementAverage = true;
                }
                else if (configVariables.MeasurementsPerAverage > 180)
                {
                    var changeViewEvent = new ChangeViewEvent() { ChangeToView = ViewType.Home };
                    _events.PublishOnUIThread(changeViewEvent);
                    // This loop runs off the UI thread, so the message box is marshalled through
                    // the dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow, Global.GetString("ViewLiveData_MAWarningText"), Global.GetString("ViewLiveData_MAWarningTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                    });
                    return;
                }
                else
                {
                    // Older firmware averages its own configured count, so the read timeout and
                    // the timing check are worked out from that count.
                    DisplayedData.MeasurementAverage = configVariables.MeasurementsPerAverage;
                }

                // Without a user background, transmission and scatter correction cannot be
                // computed. The view returns to Home before streaming starts, with the external
                // sensors not yet powered on.
                if (UserBackground == null)
                {
                    System.Windows.MessageBox.Show(Global.GetString("ViewLiveData_InvalidBackgroundText"), Global.GetString("ViewLiveData_InvalidBackgroundTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    var changeViewEvent = new ChangeViewEvent() { ChangeToView = ViewType.Home };
                    _events.PublishOnUIThread(changeViewEvent);
                    return;
                }

                _instrumentProgrammer.SetExternalSensorPower(_instrumentConnection, true);

                // The background date is coloured red and a warning is shown once it is more than
                // 6 hours old; for example, 6.5 hours counts as old and exactly 6 does not.
                DateTime backgroundDate = _instrumentStatusReader.GetUserBackgroundDate(_instrumentConnection);
                DisplayedData.BackgroundDate = Global.DateTimeToString(backgroundDate);
                TimeSpan backgroundTimeDifference = (DateTime.Now - backgroundDate);
                if (backgroundTimeDifference.TotalHours <= 6)
                {
                    DisplayedData.BackgroundDateFontColor = Brushes.Black;
                    DisplayedData.ShowOldBackgroundMessage = false;
                }
                else
                {
                    DisplayedData.BackgroundDateFontColor = Brushes.Red;
                    DisplayedData.ShowOldBackgroundMessage = true;
                }

                DisplayedData.SerialNumber = configVariables.SerialNumber;
                DisplayedData.Accessory = GenerateAccessoriesString(configVariables);

                int failCount = 0;
                // Set only after all setup checks pass; OnDeactivate or OnApplicationClosing clear
                // it to end the loop after the current pass.
                _readContinuousData = true;
                while (_readContinuousData)
                {
                    watch.Restart();
                    try
                    {
                        // Allows the expected acquisition time plus one second. For example, 2.5 s
                        // expected gives (int)(2500) + 1000 = 3500 ms.
                        int timeout_ms = (int)(L200XFirmwareConstants.GetSecondsToAquireMeasurementAverage(DisplayedData.MeasurementAverage, ParticleInversionType.Undefined, TransmittedDataType.PSD, false) * 1000) + 1000;
                        byte[] rawRecordBytes = _commandSender.SendBinaryResponseCommand(_instrumentConnection, string.Format("xbdata {0}", DisplayedData.MeasurementAverage), timeout_ms);
                        sampleRecord = _dataRecordParser.ParseDataRecord(rawRecordBytes);
                    }
                    catch (TaskCanceledException)
                    {
                        // A cancelled read retries without counting as a failure; if the flag was
                        // cleared, the while test then ends the loop.
                        continue;
                    }
                    catch
                    {
                        // Up to four failures in a row are retried. The fifth is rethrown to the
                        // outer catch, which reports the connection as lost; any success resets
                        // the count.
                        failCount++;
                        if (failCount < 5)
                            continue;
                        throw;
                    }
                    failCount = 0;

                    processedRecord = _dataRecordProcessor.ApplyMetaDataCoefficients(sampleRecord, LISSTCoefficients);

                    // Transmission and attenuation are computed against the user background, and
                    // attenuation uses the effective pathlength divided by 1000.
                    processedRecord.OpticalTransmission = _scatterProcessor.ComputeOpticalTransmission(sampleRecord, UserBackground);
                    processedRecord.BeamAttenuation = _scatterProcessor.ComputeBeamAttenuation(processedRecord.OpticalTransmission, configVariables.EffectivePathlength_mm / 1000);

                    double[] correctedScatter = _scatterProcessor.CorrectScatter(sampleRecord, UserBackground, DCAL);
                    // VSF is taken from the corrected scatter before concentration calibration;
                    // the calibration call then replaces correctedScatter, and both inversions
                    // below use the calibrated values.
                    processedRecord.VSF = _scatterProcessor.ComputeVSF(correctedScatter, sampleRecord.ReferencePower, configVariables.EffectivePathlength_mm / 1000);
                    correctedScatter = _scatterProcessor.ApplyConcentrationCalibration(correctedScatter, configVariables.VCC, FactoryBackground.ReferencePower, sampleRecord.ReferencePower);

                    // The spherical inversion always runs, whatever the UI selection, so the .csv
                    // log gets spherical results even while the other model is displayed.
                    processedRecord.ParticleSizeDistribution = _scatterProcessor.InvertCorrectedScatterToPSD(correctedScatter, ParticleInversionType.Spherical, 50);
                    // Total concentration is the sum of the PSD bins; for example, bins 1, 2 and 3
                    // give 6.
                    processedRecord.TotalConcentration = processedRecord.ParticleSizeDistribution.Sum();
                    processedRecord.MeanDiameter = _scatterProcessor.ComputeMeanSize(processedRecord.ParticleSizeDistribution);

                    // "Spherical" inversion selected
                    if (DisplayedData.SphericalInversionModelSelected)
                    {
                        DisplayDataRecord(processedRecord, sampleRecord);
                    }

                    // Log Data
                    if (_logData)
                    {
                        // Each file gets one record per pass. The .csv and .rtx writes must happen
                        // here, before the fields are overwritten by the second inversion.
                        _textFileWriter.WriteProcessedRecordCSV(_filename + ".csv", new List<L200XProcessedDataModel>() { processedRecord });
                        _rawBinaryFileWriter.WriteRawDataRecord(_filename + ".RBN", sampleRecord);
                        _textFileWriter.WriteRawRecordCSV(_filename + ".rtx", new List<L200XRawDataModel>() { sampleRecord });
                    }

                    // The same processedRecord is reused: PSD, total and mean are replaced with
                    // the irregular-shape results, while transmission, attenuation and VSF carry
                    // over.
                    processedRecord.ParticleSizeDistribution = _scatterProcessor.InvertCorrectedScatterToPSD(correctedScatter, ParticleInversionType.IrregularShape, 150);
                    processedRecord.TotalConcentration = processedRecord.ParticleSizeDistribution.Sum();
                    processedRecord.MeanDiameter = _scatterProcessor.ComputeMeanSize(processedRecord.ParticleSizeDistribution);

                    // "Real Shape" inversion selected
                    if (!DisplayedData.SphericalInversionModelSelected)
                    {
                        DisplayDataRecord(processedRecord, sampleRecord);
                    }

                    // Log Data
                    if (_logData)
                    {
                        _textFileWriter.WriteProcessedRecordCSV(_filename + "_rs.csv", new List<L200XProcessedDataModel>() { processedRecord });
                    }


                    // Spins until the sample interval has passed since the pass began. For
                    // example, with a 1 s interval, a pass that took 0.4 s waits about 0.6 s, and
                    // one that took 1.3 s does not wait.
                    TimeSpan t;
                    do
                    {
                        t = watch.Elapsed;
                    } while (t.TotalSeconds < DisplayedData.SampleInterval);
                }
            }
            catch (Exception)
            {
                // Covers header read failures and a fifth consecutive record failure alike; the UI
                // decides what to do on the published event.
                HandleConnectionLost();
                watch.Stop();
            }
            watch.Stop();
            // The sensor power-off is tried after any loop exit, except the early returns, which
            // happen before power-on. A failure here is ignored, since the connection may already
            // be gone.
            try
            {
                _instrumentProgrammer.SetExternalSensorPower(_instrumentConnection, false);
            }
            catch { }
        }

        private void HandleConnectionLost()
        {
            // Published on the UI thread so subscribers can update views even though the loop runs
            // in the background.
            var connectionLostEvent = new ConnectionLostEvent() { Connection = _instrumentConnection };
            _events.PublishOnUIThread(connectionLostEvent);
        }

        /// <summary>
        /// Sends one record to every pane. Time-series panes gain one point each, the PSD and ring
        /// bars are replaced, and transmission is shown as a percentage (0.85 becomes 85).
        /// </summary>
        private void DisplayDataRecord(L200XProcessedDataModel processedRecord, L200XRawDataModel rawRecord)
        {
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.DEPTH)).AddDataPoint(processedRecord.Depth);
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.TEMPERATURE)).AddDataPoint(processedRecord.Temperature);
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.TOTAL_CONCENTRATION)).AddDataPoint(processedRecord.TotalConcentration);
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.MEAN_SIZE)).AddDataPoint(processedRecord.MeanDiameter);
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.OPTICAL_TRANSMISSION)).AddDataPoint(processedRecord.OpticalTransmission * 100);
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.EXTERNAL_SENSOR_1)).AddDataPoint(processedRecord.AnalogInput1_volts);
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.EXTERNAL_SENSOR_2)).AddDataPoint(processedRecord.AnalogInput2_volts);
            ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.EXTERNAL_SENSOR_3)).AddDataPoint(processedRecord.AnalogInput3_volts);
            ((DockableBarChartViewModel)GetDockableViewModel(DockableWindowTag.PSD)).Refresh(processedRecord.ParticleSizeDistribution);
            ((DockableBarChartViewModel)GetDockableViewModel(DockableWindowTag.RING_VALUES)).Refresh(rawRecord.DetectorCounts);
            ((DockableNumericGridViewModel)GetDockableViewModel(DockableWindowTag.NUMERIC_VALUES)).LoadValues(processedRecord);
            // The VSF pane keeps its last curve when a record has no VSF.
            if (processedRecord.VSF != null)
            {
                ((DockableLineChartViewModel)GetDockableViewModel(DockableWindowTag.VSF)).ParameterData = processedRecord.VSF;
            }
        }

        /// <summary>
        /// Shows a pane chosen from the view menu. Anything that is not a dockable pane, or a pane
        /// already shown, is ignored.
        /// </summary>
        public void AddDockingViewButtonPressed(object dataContext)
        {
            DockableBaseViewModel dockViewModel = dataContext as DockableBaseViewModel;

            if (dockViewModel == null || dockViewModel.IsShown)
            {
                return;
            }
            dockViewModel.IsClosed = false;
            dockViewModel.IsShown = true;
            dockViewModel.PropertyChanged += DockWindow_PropertyChanged;
            VisibleDockableWindows.Add(dockViewModel);
        }

        /// <summary>
        /// Runs while the saved layout is restored. A ContentId such as "PSD" is parsed as the tag
        /// name, and the stored pane is bound to the existing view model. Unknown ids or tags
        /// without a pane cancel that pane, so it is left out of the layout.
        /// </summary>
        public override void OnUpdateDockLayout(object sender, LayoutSerializationCallbackEventArgs args)
        {
            if (!Enum.TryParse(args.Model.ContentId, out DockableWindowTag tag))
            {
                args.Cancel = true;
                return;
            }

            DockableBaseViewModel viewModel = GetDockableViewModel(tag);
            if (viewModel == null)
            {
                args.Cancel = true;
                return;
            }

            args.Content = viewModel;
            viewModel.PropertyChanged += DockWindow_PropertyChanged;
            viewModel.IsShown = true;
            VisibleDockableWindows.Add(viewModel);
        }

        /// <summary>
        /// Leaving the view ends the read loop and logging and puts the controls back in their idle
        /// state, as the stop branch of LogDataButton does. Cancelling the pending read means the
        /// loop does not have to wait out its timeout.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            _readContinuousData = false;
            _commandSender.CancelBinaryResponseCommand();
            _logData = false;
            DisplayedData.IsLogging = false;
            EnableHomeButton?.Invoke(true);
            DisplayedData.ConfigOptionsEnabled = true;
            DisplayedData.ProcessButtonText = Global.GetString("ViewLiveData_StartLoggingButton");
        }
    }
}
