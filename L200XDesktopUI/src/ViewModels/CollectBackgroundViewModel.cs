/*
 * Shows the instrument's live detector counts against its stored user and factory backgrounds, and
 * runs the collection of a new user background. LoadBackgroundRecords reads the stored records
 * and, through SetupBackgroundPlot, builds the plot and starts a worker loop that polls counts
 * until _readContinuousData is cleared. CollectBackgroundButton stops that loop and hands the
 * command sender two callbacks. OnNewBackgroundRecord averages each record into a candidate curve.
 * AcceptDiscardBackground waits for Save or Discard, answers the instrument with Y or N, and
 * restarts polling. Failed exchanges are reported as a lost connection.
 */
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace L200XDesktopUI.ViewModels
{
    public class CollectBackgroundViewModel : Screen
    {
        private ICommandSender _commandSender;
        private IInstrumentConnection _instrumentConnection;
        private IDataRecordParser _dataRecordParser;
        private ITextFileWriter _textFileWriter;
        private IEventAggregator _events;

        /// <summary>
        /// Written on the UI thread and read by the polling loop on a worker thread; volatile so
        /// the loop sees a clear and ends after its current read.
        /// </summary>
        private volatile bool _readContinuousData;

        /// <summary>
        /// ReadContinuousData runs on a worker thread and writes into this bound model as well as
        /// the UI-thread handlers.
        /// </summary>
        public L200XDesktopUI.Models.CollectBackgroundDisplayModel DisplayedData { get; set; } = new Models.CollectBackgroundDisplayModel();

        /// <summary>
        /// Number of records requested for each new background and the divisor for the progress
        /// percentage; at 20, each record adds 5%.
        /// </summary>
        private int _numRecordsInBackground = 20;
        private int _backgroundRecordsCollected;
        /// <summary>
        /// Records of the collection in progress; every one enters the running average, and the
        /// list is emptied in AcceptDiscardBackground when the collection ends.
        /// </summary>
        private List<L200XBackgroundScatterModel> _backgroundRecords = new List<L200XBackgroundScatterModel>();
        /// <summary>
        /// User background from the last "xbhead" read, or null when none is found; it is drawn on
        /// the plot and is what SaveBGTFileButton writes.
        /// </summary>
        private L200XBackgroundScatterModel currentBackground;
        /// <summary>
        /// These two flags hand the user's Save or Discard choice from the UI thread to the thread
        /// waiting in AcceptDiscardBackground. The choice is written before the evaluated flag, so
        /// the waiting thread reads it once it sees the flag.
        /// </summary>
        private volatile bool _backgroundEvaluated;
        private volatile bool _backgroundAccepted;
        /// <summary>
        /// Full pathlength from the configuration record; a background whose effective pathlength
        /// is shorter is labeled as having the PRM installed.
        /// </summary>
        private double _fullPathlength_mm;

        /// <summary>
        /// Assigned by the owner of this view model; it is invoked without a null check, so it must
        /// be set before a collection starts.
        /// </summary>
        public Action<bool> EnableHomeButton;

        public CollectBackgroundViewModel(ICommandSender commandSender, IDataRecordParser dataRecordParser, ITextFileWriter textFileWriter, IEventAggregator events)
        {
            _commandSender = commandSender;
            _dataRecordParser = dataRecordParser;
            _textFileWriter = textFileWriter;
            _events = events;
        }

        /// <summary>
        /// Must run before LoadBackgroundRecords or any button handler, since every instrument
        /// exchange goes through this connection.
        /// </summary>
        public void AttachConnection(IInstrumentConnection instrumentConnection)
        {
            _instrumentConnection = instrumentConnection;
        }

        public void LoadBackgroundRecords()
        {
            try
            {
                L200XBackgroundScatterModel factoryBackground;
                L200XConfigModel configurationRecord;

                // One "xbhead" response carries all three records; the stream is rewound before
                // each parser so each one starts reading at the beginning of the buffer.
                using (MemoryStream stream = new MemoryStream(_commandSender.SendBinaryResponseCommand(_instrumentConnection, "xbhead", 4000)))
                {
                    currentBackground = _dataRecordParser.GetUserBackgroundRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    factoryBackground = _dataRecordParser.GetFactoryBackgroundRecord(stream);
                    stream.Seek(0, SeekOrigin.Begin);
                    configurationRecord = _dataRecordParser.GetConfigurationRecord(stream);
                }

                _fullPathlength_mm = configurationRecord.FullPathlength_mm;

                // Firmware without support for the xbdata MA argument, combined with more than 180
                // measurements per average, sends the user back Home with a warning; returning
                // here skips SetupBackgroundPlot, so polling never starts.
                if (!L200XFirmwareConstants.DoesFirmwareSupportXbdataMAArgument(configurationRecord.FirmwareVersionDouble) && configurationRecord.MeasurementsPerAverage > 180)
                {
                    _events.PublishOnUIThread(new ChangeViewEvent { ChangeToView = ViewType.Home });
                    System.Windows.Application.Current.Dispatcher.Invoke(delegate { System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("CollectBackground_MAWarningText"), Global.GetString("CollectBackground_MAWarningTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk); });
                    return;
                }

                SetupBackgroundPlot(currentBackground, factoryBackground);
            }
            catch
            {
                // Any exception from the read, the parsers or the plot setup is reported as a lost
                // connection rather than rethrown.
                HandleConnectionLost();
            }
        }

        /// <summary>
        /// Rebuilds the plot from scratch: a column series for live counts, a red stair-step for
        /// the factory background and a dotted blue one for the user background, then starts
        /// polling. Because axes and series are cleared first, calling it again after a save
        /// replaces the old curves instead of stacking them.
        /// </summary>
        private void SetupBackgroundPlot(L200XBackgroundScatterModel currentBackground, L200XBackgroundScatterModel factoryBackground)
        {
            DisplayedData.BackgroundPlot.Series.Clear();
            DisplayedData.BackgroundPlot.Axes.Clear();
            // Only the first, middle and last of the 36 detector labels are filled in; the other
            // entries stay null so the axis is not crowded.
            string[] categories = new string[36];
            categories[0] = "1";
            categories[17] = "18";
            categories[35] = "36";

            var categoryAxis = new CategoryAxis
            {
                Title = Global.GetString("CollectBackground_DetectorNumber"),
                GapWidth = 0,
                FontSize = 16,
                ItemsSource = categories,
                IsPanEnabled = false,
                IsZoomEnabled = false
            };
            DisplayedData.BackgroundPlot.Axes.Add(categoryAxis);

            DisplayedData.RingColumnSeries = new ColumnSeries()
            {
                ColumnWidth = 1,
                FillColor = OxyColors.LightSkyBlue,
                Title = Global.GetString("CollectBackground_DetectorCounts")
            };
            DisplayedData.BackgroundPlot.Series.Add(DisplayedData.RingColumnSeries);

            var signalAxis = new LinearAxis() { Title = Global.GetString("CollectBackground_DetectorSignal"), FontSize = 16, IsPanEnabled = false, IsZoomEnabled = false };
            DisplayedData.BackgroundPlot.Axes.Add(signalAxis);

            var factoryStairStepSeries = new StairStepSeries
            {
                Color = OxyColors.Red
            };
            DisplayedData.BackgroundPlot.Series.Add(factoryStairStepSeries);

            var userStairStepSeries = new StairStepSeries
            {
                Color = OxyColors.Blue,
                LineStyle = LineStyle.Dot,
                VerticalLineStyle = LineStyle.Dot,
            };
            if (currentBackground != null)
            {
                var backgroundDateTime = currentBackground.ToDateTime();
                // A user background recorded with a shorter effective pathlength than the full one
                // gets an extra PRM line in its legend title.
                if (currentBackground.EffectivePathlength_mm < _fullPathlength_mm)
                    userStairStepSeries.Title = Global.GetString("CollectBackground_CurrentBackground") + "\n (" + Global.DateTimeToString(backgroundDateTime) + ")\n " + Global.GetString("CollectBackground_PRMInstalled");
                else
                userStairStepSeries.Title = Global.GetString("CollectBackground_CurrentBackground") + "\n (" + Global.DateTimeToString(backgroundDateTime) + ")";
                UpdateStairStepSeries(userStairStepSeries, currentBackground.DetectorCounts);
            }
            else
            {
                userStairStepSeries.Title = Global.GetString("CollectBackground_NoUserBackground");
            }

            DisplayedData.BackgroundPlot.LegendFontSize = 12;
            DisplayedData.BackgroundPlot.LegendPosition = LegendPosition.TopLeft;
            DisplayedData.BackgroundPlot.LegendLineSpacing = 2;
            DisplayedData.BackgroundPlot.Series.Add(userStairStepSeries);

            // Without a factory background the limit text boxes keep whatever they held before.
            if (factoryBackground != null)
            {
                factoryStairStepSeries.Title = Global.GetString("CollectBackground_FactoryBackground");
                UpdateStairStepSeries(factoryStairStepSeries, factoryBackground.DetectorCounts);
                DisplayedData.MinTextBox = "0";
                // The upper limit starts at three times the largest factory count, e.g. a peak of
                // 120 gives "360".
                DisplayedData.MaxTextBox = (factoryBackground.DetectorCounts.Max() * 3).ToString();
            }
            else
            {
                factoryStairStepSeries.Title = Global.GetString("CollectBackground_NoFactBackground");
            }

            // Polling runs on a worker thread so the blocking instrument reads do not stall the
            // UI. The flag is set before the task is queued, so a stop that comes first holds.
            _readContinuousData = true;
            Task.Run(() => { ReadContinuousData(); });
        }

        /// <summary>
        /// Draws each value as a flat step centered on its column: point i sits at i - 0.5, and a
        /// closing point repeats the last value at Length - 0.5. For 36 detectors that is 37 points
        /// from -0.5 to 35.5, matching the category columns at 0 to 35. The array must be
        /// non-empty, since the closing point reads its last element.
        /// </summary>
        private void UpdateStairStepSeries(StairStepSeries series, double[] values)
        {
            series.Points.Clear();
            for (int i = 0; i < values.Length; i++)
            {
                series.Points.Add(new DataPoint(i - 0.5, values[i]));
            }
            series.Points.Add(new DataPoint(values.Length - 0.5, values[values.Length - 1]));
        }

        /// <summary>
        /// Resets the panel to its idle state, then reads one "xbdata 32" record per pass and shows
        /// its counts as columns until the flag is cleared.
        /// </summary>
        public void ReadContinuousData()
        {
            DisplayedData.BackgroundInfoText = Global.GetString("CollectBackground_HelpText");
            DisplayedData.SaveBackgroundVisible = false;
            DisplayedData.NewBackgroundButtonVisible = true;
            DisplayedData.RingColumnSeries.FillColor = OxyColors.LightBlue;

            // Failures are counted over the whole loop and not reset by a good read, so the third
            // failed exchange in total ends polling and reports a lost connection; earlier ones
            // retry at once.
            int numFails = 0;
            while (_readContinuousData)
            {
                L200XRawDataModel dataModel;

                try
                {
                    var response = _commandSender.SendBinaryResponseCommand(_instrumentConnection, "xbdata 32", 4000);
                    dataModel = _dataRecordParser.ParseDataRecord(response);
                }
                catch
                {
                    numFails++;
                    if (numFails < 3)
                        continue;
                    HandleConnectionLost();
                    break;
                }

                // A category index of -1 lets each column take its position in the list, so
                // detector i lands in category i.
                DisplayedData.RingColumnSeries.ItemsSource = dataModel.DetectorCounts.Select(p => new ColumnItem(p, -1)).ToList();
                DisplayedData.BackgroundPlot.InvalidatePlot(true);
            }
        }

        private void HandleConnectionLost()
        {
            var evnt = new ConnectionLostEvent { Connection = _instrumentConnection };
            _events.PublishOnUIThread(evnt);
        }

        /// <summary>
        /// Stops polling, adds an empty black candidate series, and runs the collection on a worker
        /// thread with OnNewBackgroundRecord and AcceptDiscardBackground as the callbacks given to
        /// the command sender.
        /// </summary>
        public async void CollectBackgroundButton()
        {
            _readContinuousData = false;
            // Cleared here so AcceptDiscardBackground waits for a fresh Save or Discard click
            // instead of reusing the previous answer.
            _backgroundEvaluated = false;
            DisplayedData.NewBackgroundButtonVisible = false;
            DisplayedData.ProgressBarVisible = true;
            EnableHomeButton(false);
            DisplayedData.RingColumnSeries.ItemsSource = null;
            DisplayedData.BackgroundPlot.InvalidatePlot(true);
            DisplayedData.RingColumnSeries.FillColor = OxyColors.LightGreen;

            DisplayedData.CandidateBackground = new StairStepSeries
            {
                Color = OxyColors.Black,
                Title = Global.GetString("CollectBackground_NewBackground")
            };
            DisplayedData.BackgroundPlot.Series.Add(DisplayedData.CandidateBackground);

            try
            {
                await Task.Run(() => _commandSender.SendBackgroundCommand(_instrumentConnection, _numRecordsInBackground, OnNewBackgroundRecord, AcceptDiscardBackground));
            }
            catch
            {
                HandleConnectionLost();
            }
        }

        /// <summary>
        /// Ends a collection: resets progress and the record list for the next run, shows the
        /// instrument's report, then blocks this worker thread until Save or Discard sets the
        /// evaluated flag. The reply sent to the instrument, Y or N, follows the final choice.
        /// </summary>
        private void AcceptDiscardBackground(List<string> response)
        {
            DisplayedData.ProgressText = "";
            DisplayedData.ProgressBarValue = 0;
            _backgroundRecordsCollected = 0;
            _backgroundRecords.Clear();
            // The report shown is every line after the first one containing "C2"; if none contains
            // it, FindIndex gives -1 and Skip(0) keeps all lines.
            int c2Index = response.FindIndex(s => s.Contains("C2"));
            DisplayedData.BackgroundInfoText = string.Join("\r\n", response.Skip(c2Index + 1).ToArray());
            DisplayedData.SaveBackgroundVisible = true;
            DisplayedData.ProgressBarVisible = false;

            while (!_backgroundEvaluated) { };
            
            EnableHomeButton(true);
            if (_backgroundAccepted)
            {
                MessageBoxResult result = MessageBoxResult.No;
                System.Windows.Application.Current.Dispatcher.Invoke(delegate { result = System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("CollectBackground_SaveConfirmation"), Global.GetString("CollectBackground_SaveConfirmationTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question); });
                // Declining the confirmation discards the background, so N still reaches the
                // instrument.
                _backgroundAccepted = result == MessageBoxResult.Yes;
            }
            // Saving reloads the records, which redraws the plot with the new user background and
            // restarts polling through SetupBackgroundPlot; the candidate series is cleared away
            // by that rebuild.
            if (_backgroundAccepted)
            {
                _instrumentConnection.Write("Y\r");
                LoadBackgroundRecords();
                System.Windows.Application.Current.Dispatcher.Invoke(delegate { System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("CollectBackground_BackgroundSaved"), Global.GetString("CollectBackground_BackgroundSavedTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk); });
                _events.PublishOnUIThread(new InstrumentConfigurationChangedEvent());
            }
            else
            {
                _instrumentConnection.Write("N\r");
                // Discarding removes the candidate curve and restarts polling directly, since the
                // stored records are unchanged.
                DisplayedData.BackgroundPlot.Series.Remove(DisplayedData.CandidateBackground);
                _readContinuousData = true;
                Task.Run(() => { ReadContinuousData(); });
            }
        }

        /// <summary>
        /// Adds a record to the running average: each detector's candidate value is the mean of its
        /// counts over all records received so far, e.g. counts of 10 and 14 give 12 after two
        /// records. The columns show the latest raw record.
        /// </summary>
        private void OnNewBackgroundRecord(L200XBackgroundScatterModel record)
        {
            _backgroundRecords.Add(record);

            if (record.EffectivePathlength_mm < _fullPathlength_mm)
                DisplayedData.CandidateBackground.Title = Global.GetString("CollectBackground_NewBackground") + "\n" + Global.GetString("CollectBackground_PRMInstalled");

            DisplayedData.RingColumnSeries.ItemsSource = record.DetectorCounts.Select(p => new ColumnItem(p, -1)).ToList();

            var averagedSignals = new double[record.DetectorCounts.Length];
            for (int i = 0; i < averagedSignals.Length; i++)
            {
                averagedSignals[i] = _backgroundRecords.Select(x => x.DetectorCounts[i]).ToArray().Average();
            }

            UpdateStairStepSeries(DisplayedData.CandidateBackground, averagedSignals);

            DisplayedData.BackgroundPlot.InvalidatePlot(true);

            _backgroundRecordsCollected++;
            // Integer arithmetic: with 20 records, the seventh gives 7 * 100 / 20 = 35.
            double value = _backgroundRecordsCollected * 100 / _numRecordsInBackground;
            DisplayedData.ProgressBarValue = value;
            DisplayedData.ProgressText = Math.Round(value).ToString() + "%";
        }

        public void DiscardBackgroundButton()
        {
            _backgroundAccepted = false;
            _backgroundEvaluated = true;
        }

        public void SaveBackgroundButton()
        {
            _backgroundAccepted = true;
            _backgroundEvaluated = true;
        }

        /// <summary>
        /// Opens the first PDF in the application folder whose name contains
        /// InterpretingBackgrounds, or warns when there is none.
        /// </summary>
        public void BackgroundHelpButton()
        {
            var files = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*InterpretingBackgrounds*.pdf");
            if (files.Length == 0)
            {
                Application.Current.Dispatcher.Invoke(delegate { MessageBox.Show(Application.Current.MainWindow, Global.GetString("CollectBackground_MissingHelp"), Global.GetString("CollectBackground_MissingHelpTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation); });
                return;
            }

            Process.Start(files[0]);
        }

        /// <summary>
        /// Writes the user background from the last LoadBackgroundRecords to a .bgt file the user
        /// picks; the dialog asks before overwriting.
        /// </summary>
        public void SaveBGTFileButton()
        {
            var saveDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "BGT File|*.bgt",
                Title = Global.GetString("CollectBackground_SaveBackgroundFile"),
                AddExtension = true,
                DefaultExt = ".bgt",
                OverwritePrompt = true,
                AutoUpgradeEnabled = true,
                ValidateNames = true,
            };
            if (saveDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                _textFileWriter.WriteBGTFile(saveDialog.FileName, currentBackground);
                System.Windows.Application.Current.Dispatcher.Invoke(delegate { System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow, Global.GetString("CollectBackground_BGTSaved"), Global.GetString("CollectBackground_BGTSavedTitle"), MessageBoxButton.OK, MessageBoxImage.Asterisk); });
            }
        }

        /// <summary>
        /// Leaving the view stops the polling loop after its current read.
        /// </summary>
        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            _readContinuousData = false;
        }
    }
}
