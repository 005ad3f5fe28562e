/*
 * Reads a raw data file through the reader interface and fills DisplayedData with its
 * configuration, sampling schedule, timestamps and per-record channel rows for the accordion,
 * whose headers and data arrays are built in matching order. LoadFile has to run first: it sets
 * _filepath and hands the records and backgrounds to the select-background dialog, and later
 * actions depend on both. The user can then pick an output location and accept an alternate
 * background, which is stored in AlternateBackgroundSelection and also recomputes the Transmission
 * row. ProcessDataButton copies the current selections into a FileProcConfig and runs processing
 * on a worker thread with progress and cancellation. On success it opens the resulting csv in a
 * new tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Caliburn.Micro;
using L200XDesktopUI.Models;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Microsoft.Win32;

namespace L200XDesktopUI.ViewModels {
    public class ProcessRawDataViewModel : Screen {
        private IRawBinaryFileReader _rawBinaryFileReader;
        private IRawFileProcessor _rawFileProcessor;
        private IScatterProcessor _scatterProcessor;
        private IDataRecordProcessor _dataRecordProcessor;
        private string _filepath;
        public TearableTabsViewModel TabController { get; set; }
        /// <summary>
        /// ProcessDataButton cancels whichever source is current, and CreateProcessingConfiguration
        /// replaces it for every run, because a source that has been cancelled stays cancelled and
        /// would stop the next run at once.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private SelectBackgroundViewModel _selectBackgroundViewModel;
        private IWindowManager _windowManager;
        /// <summary>
        /// Stays null until the user accepts a background in SelectBackgroundButton. It is passed
        /// unchanged as AlternateBackground in every later processing configuration.
        /// </summary>
        public L200XBackgroundScatterModel AlternateBackgroundSelection;

        public RawDataDisplayModel DisplayedData { get; set; } = new RawDataDisplayModel();

        public ProcessRawDataViewModel(IRawBinaryFileReader rawBinaryFileReader,
            IRawFileProcessor rawFileProcessor, IScatterProcessor scatterProcessor, IDataRecordProcessor dataRecordProcessor,
            IWindowManager windowManager, SelectBackgroundViewModel selectBackgroundViewModel) {
            this._rawBinaryFileReader = rawBinaryFileReader;
            this._rawFileProcessor = rawFileProcessor;
            this._scatterProcessor = scatterProcessor;
            this._dataRecordProcessor = dataRecordProcessor;
            this._windowManager = windowManager;
            this._selectBackgroundViewModel = selectBackgroundViewModel;

            // Starting with this flag false means the first click on the process button starts a
            // run rather than cancelling one.
            DisplayedData.WaitingOnProcessing = false;
        }

        /// <summary>
        /// The configuration, user background, coefficients and record count are read on the
        /// calling thread; only the bulk record read goes through Task.Run. The Progress instance
        /// is created here on the caller's thread, so its ProgressChanged handler is posted back to
        /// that thread's synchronization context, which lets it set FileLoadProgressBar safely.
        /// </summary>
        public async Task LoadFile(string filepath) {
            DisplayedData.FileLoadingSpinnerVisible = true;
            this._filepath = filepath;

            DisplayedData.FileName = Path.GetFileName(_filepath);

            L200XConfigModel config = _rawBinaryFileReader.GetConfigurationRecord(_filepath);
            // Headers are added now and the matching data arrays only at the end of this method,
            // in LoadAccordionData, so header i labels AccordionData[i] only if both methods add
            // rows in the same order.
            LoadAccordionHeaders(config.EndcapConfiguration);

            L200XBackgroundScatterModel userBackground = _rawBinaryFileReader.GetUserBackground(_filepath);
            L200XCoeffModel coeff = _rawBinaryFileReader.GetCoefficientRecord(_filepath);

            long numberOfDataRecords = _rawBinaryFileReader.GetNumberOfDataRecords(_filepath);

            DisplayedData.SerialNumber = config.SerialNumber;
            DisplayedData.NumberOfSamples = numberOfDataRecords;

            DisplayedData.DisplayFullDataSet = true;
            DisplayedData.Accessories = GenerateAccessoriesString(config);
            DisplayedData.SampleProgramString = GenerateSampleScheduleString(config);


            Progress<double> percentFileLoaded = new Progress<double>();
            percentFileLoaded.ProgressChanged += (s, e) => { DisplayedData.FileLoadProgressBar = e; };

            List<L200XRawDataModel> rawRecords = await Task.Run(() => _rawBinaryFileReader.GetRawDataRecords(_filepath, 0, numberOfDataRecords, percentFileLoaded));
            // The count is taken again from the records actually returned, and this figure is the
            // one used for the sample count and the selection range.
            numberOfDataRecords = rawRecords.Count();
            DisplayedData.NumberOfSamples = numberOfDataRecords;

            List<L200XProcessedDataModel> processedRecords = new List<L200XProcessedDataModel>();

            foreach (L200XRawDataModel rawDataRecord in rawRecords) {
                // processedRecords is filled in the same order as rawRecords, so index i in both
                // lists refers to the same record; the transmission loop below depends on this.
                processedRecords.Add(_dataRecordProcessor.ApplyMetaDataCoefficients(rawDataRecord, coeff));
            }

            rawRecords.ForEach(x => DisplayedData.TimeStamps.Add(x.ToDateTime()));
            // Timestamps are appended in record order, so the first and last entries give the
            // displayed start and end of the file.
            DateTime fileEndDateTime = DisplayedData.TimeStamps.Last();
            DateTime fileStartDateTime = DisplayedData.TimeStamps.First();
            DisplayedData.FileStartDate = Global.DateTimeToString(fileStartDateTime);
            DisplayedData.FileEndDate = Global.DateTimeToString(fileEndDateTime);

            // The selection range is 1-based and inclusive. For 500 records it starts as 1..500,
            // and CreateProcessingConfiguration turns this into StartingIndex 0 and EndingIndex
            // 500.
            DisplayedData.SelectedMax = (int)DisplayedData.NumberOfSamples;
            DisplayedData.SelectedMin = 1;

            for (int i = 0; i < rawRecords.Count; i++) {
                // Transmission is computed against the background stored in the file, as a
                // fraction. LoadAccordionData scales it to percent afterwards.
                processedRecords[i].OpticalTransmission = _scatterProcessor.ComputeOpticalTransmission(rawRecords[i], userBackground);

                // A single record with transmission below 0.3 turns the warning on. After that the
                // flag short-circuits the comparison for the remaining records.
                if (!DisplayedData.ShowLowTransmissionWarning && processedRecords[i].OpticalTransmission < 0.3) {
                    DisplayedData.ShowLowTransmissionWarning = true;
                }
            }

            LoadAccordionData(processedRecords, config.EndcapConfiguration);

            DateTime backgroundDate = userBackground.ToDateTime();
            DisplayedData.BackgroundTypeText = Global.GetString("ProcessFiles_RBNFile") + "\n" + Global.DateTimeToString(backgroundDate);
            // The dialog receives the records, the fraction transmissions and both stored
            // backgrounds. SelectBackgroundButton later reads its RawDataRecords to recompute
            // transmission.
            _selectBackgroundViewModel.LoadDataDisplay(config.EffectivePathlength_mm, rawRecords, processedRecords.Select(x => x.OpticalTransmission).ToArray(), _rawBinaryFileReader.GetUserBackground(_filepath), _rawBinaryFileReader.GetFactoryBackground(_filepath));

            DisplayedData.FileLoadingSpinnerVisible = false;
        }

        /*
         * Using the given endcapType, formats the accordion headers with the proper headers.
         */
        private void LoadAccordionHeaders(EndcapConfigurationType endcapType) {
            // These four rows always start at positions 0 to 3, before the endcap-specific
            // changes. Endcap values not listed in the switch add no sensor rows.
            DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_Depth"));
            DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_Transmission"));
            DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_Temperature"));
            DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_SupplyVoltage"));

            switch (endcapType) {
                case EndcapConfigurationType.DigitalAnalogInput:
                    DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_ExternalSensor1"));
                    break;
                case EndcapConfigurationType.DualAnalogInput:
                case EndcapConfigurationType.DualAnalogInputWithTrigger_SoftwareConfigurable:
                    DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_ExternalSensor1"));
                    DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_ExternalSensor2"));
                    break;
                case EndcapConfigurationType.TripleAnalogInput:
                case EndcapConfigurationType.TripleAnalogInput_SoftwareConfigurable:
                    DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_ExternalSensor1"));
                    DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_ExternalSensor2"));
                    DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_ExternalSensor3"));
                    break;
                case EndcapConfigurationType.SettlingColumn:
                    // Settling-column files drop two. After RemoveAt(0) removes Depth, the list
                    // shifts, so RemoveAt(1) removes Temperature (originally index 2). This leaves
                    // Transmission and SupplyVoltage. LoadAccordionData must remove the same
                    // positions to stay aligned.
                    DisplayedData.AccordionHeaders.RemoveAt(0);
                    DisplayedData.AccordionHeaders.RemoveAt(1);
                    break;
            }
            // These two rows always end the list. A triple-input endcap gives nine headers, a
            // settling column gives four.
            DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_TransmittedPower"));
            DisplayedData.AccordionHeaders.Add(Global.GetString("ProcessFiles_AccordionHeader_LaserReference"));
        }

        /*
         * Using the given endcapType, formats the accordion data with the proper data.
         */
        private void LoadAccordionData(List<L200XProcessedDataModel> processedRecords, EndcapConfigurationType endcapType) {
            // Each row holds one value per processed record. Transmission is scaled to percent
            // here, so 0.85 becomes 85.
            DisplayedData.AccordionData.Add(processedRecords.Select(x => x.Depth).ToArray());
            DisplayedData.AccordionData.Add(processedRecords.Select(x => x.OpticalTransmission * 100).ToArray());
            DisplayedData.AccordionData.Add(processedRecords.Select(x => x.Temperature).ToArray());
            DisplayedData.AccordionData.Add(processedRecords.Select(x => x.SupplyVoltage_volts).ToArray());

            switch (endcapType) {
                case EndcapConfigurationType.DigitalAnalogInput:
                    DisplayedData.AccordionData.Add(processedRecords.Select(x => x.AnalogInput1_volts).ToArray());
                    break;
                case EndcapConfigurationType.DualAnalogInput:
                case EndcapConfigurationType.DualAnalogInputWithTrigger_SoftwareConfigurable:
                    DisplayedData.AccordionData.Add(processedRecords.Select(x => x.AnalogInput1_volts).ToArray());
                    DisplayedData.AccordionData.Add(processedRecords.Select(x => x.AnalogInput2_volts).ToArray());
                    break;
                case EndcapConfigurationType.TripleAnalogInput:
                case EndcapConfigurationType.TripleAnalogInput_SoftwareConfigurable:
                    DisplayedData.AccordionData.Add(processedRecords.Select(x => x.AnalogInput1_volts).ToArray());
                    DisplayedData.AccordionData.Add(processedRecords.Select(x => x.AnalogInput2_volts).ToArray());
                    DisplayedData.AccordionData.Add(processedRecords.Select(x => x.AnalogInput3_volts).ToArray());
                    break;
                case EndcapConfigurationType.SettlingColumn:
                    DisplayedData.AccordionData.RemoveAt(0);
                    DisplayedData.AccordionData.RemoveAt(1);
                    break;
            }
            // These two rows close the data in the same positions as the last two headers added in
            // LoadAccordionHeaders.
            DisplayedData.AccordionData.Add(processedRecords.Select(x => x.TransmittedPower).ToArray());
            DisplayedData.AccordionData.Add(processedRecords.Select(x => x.ReferencePower).ToArray());
        }

        private string GenerateAccessoriesString(L200XConfigModel config) {
            string accessoryString = "";

            // Any difference between effective and full pathlength reports that accessory and
            // takes precedence over the BioBlock flag.
            if (config.EffectivePathlength_mm != config.FullPathlength_mm) {
                accessoryString = Global.GetString("ProcessFiles_PRM");
            } else if (config.BioBlock) {
                accessoryString = Global.GetString("StatusBarConnected_Accessory_BioBlock");
            } else {
                accessoryString = Global.GetString("StatusBarConnected_Accessory_None");
            }

            return accessoryString;
        }

        private string GenerateSampleScheduleString(L200XConfigModel status) {
            string schedule = "";

            // Sampling modes other than the two handled here leave the schedule text empty.
            switch (status.SampleMode) {
                case SamplingModeType.FixedRate:
                    schedule = string.Format(Global.GetString("ProcessFiles_FixedSamplingString"), status.SampleInterval);
                    break;
                case SamplingModeType.Burst:
                    schedule = string.Format(Global.GetString("ProcessFiles_BurstSamplingString"), status.SamplesPerBurst, status.BurstInterval);
                    break;
                default:
                    break;
            }
            return schedule;
        }

        public void AccordionPreviewMouseWheel(object sender, MouseWheelEventArgs e) {
            var scrollviewer = (sender as ScrollViewer);
            // Delta is positive when the wheel turns away from the user, so the offset shrinks and
            // the view scrolls up. The integer halving makes a delta of 120 move the view by 60.
            scrollviewer.ScrollToVerticalOffset(scrollviewer.VerticalOffset - e.Delta / 2);

            // Marking the event handled stops further processing of this wheel turn, so the
            // accordion's own ScrollViewer does the scrolling.
            e.Handled = true;
        }

        public void ChooseOutputFileButton() {
            // OverwritePrompt is off because VerifyFileOverwrite checks every output name before
            // processing. Only the folder and base name are kept from the choice.
            SaveFileDialog dialog = new SaveFileDialog {
                Title = "Choose Output File",
                Filter = "LISST data files|*.csv;*.rtx|All files (*.*)|*.*",
                AddExtension = false,
                OverwritePrompt = false
            };

            // The previously chosen output folder is preferred if it still exists. Otherwise the
            // dialog opens in the folder of the loaded source file.
            if (!String.IsNullOrEmpty(DisplayedData.OutputDirectory) && Directory.Exists(DisplayedData.OutputDirectory)) {
                dialog.InitialDirectory = DisplayedData.OutputDirectory;
            } else if (!String.IsNullOrEmpty(this._filepath)) {
                dialog.InitialDirectory = Path.GetDirectoryName(this._filepath);
            }

            if (!String.IsNullOrEmpty(DisplayedData.BaseFileName)) {
                //Possibility the user would prefer it further changed
                dialog.FileName = DisplayedData.BaseFileName;
            }

            if (dialog.ShowDialog() == true) {
                // Choosing run1.csv in a folder stores that folder and "run1". Extensions are
                // dropped because processing appends its own suffixes.
                DisplayedData.OutputDirectory = Path.GetDirectoryName(dialog.FileName);
                DisplayedData.BaseFileName = Path.GetFileNameWithoutExtension(dialog.FileName);
            }
        }

        /// <summary>
        /// The same button starts a run and also cancels it. While WaitingOnProcessing is true a
        /// click only signals the current token and returns.
        /// </summary>
        public async void ProcessDataButton() {
            if (DisplayedData.WaitingOnProcessing) {
                this.cancellationTokenSource.Cancel();
                return;
            }

            // A No in the overwrite prompt aborts before any state changes.
            if (VerifyFileOverwrite() == false) {
                return;
            }

            // The flag is set before the await so that a click during processing takes the cancel
            // branch above.
            DisplayedData.WaitingOnProcessing = true;

            FileProcConfig procConfig = CreateProcessingConfiguration();
            bool operationCanceled = false;

            try {
                // Processing runs on a worker thread. A failure other than cancellation is shown
                // and, like a cancellation, opens no output.
                await Task.Run(() => _rawFileProcessor.ProcessFile(procConfig));
            } catch (OperationCanceledException) {
                operationCanceled = true;
            } catch (Exception ex) {
                operationCanceled = true;
                MessageBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // The output name follows the spherical choice. With base name "run1" the tab opens
            // run1.csv when SphericalInversion is set, otherwise run1_rs.csv.
            if (!operationCanceled) {
                // Load the output file in a new tab since it already has all the processing done
                string outputFilepath;

                if (procConfig.SphericalInversion) {
                    outputFilepath = procConfig.OutputFilePathAndBaseName + ".csv";
                } else {
                    outputFilepath = procConfig.OutputFilePathAndBaseName + "_rs.csv";
                }

                OpenNewProcessedDataTab(outputFilepath);
            }

            // The flag is reset after success, cancellation or error, so the next click starts a
            // new run.
            this.DisplayedData.WaitingOnProcessing = false;
        }

        /// <summary>
        /// This runs on the thread that called ProcessDataButton, so progress reports are posted
        /// back there. It needs OutputDirectory and BaseFileName set, normally through
        /// ChooseOutputFileButton, because VerifyFileOverwrite has already listed files from that
        /// directory.
        /// </summary>
        private FileProcConfig CreateProcessingConfiguration() {
            Progress<double> fileProcProgress = new Progress<double>();
            fileProcProgress.ProgressChanged += FileProcessingProgressChanged;
            // A fresh source is made for this run and its token goes into the configuration below.
            // ProcessDataButton cancels through this same field.
            cancellationTokenSource = new CancellationTokenSource();

            return new FileProcConfig {
                SourceFilePath = this._filepath,
                OutputFilePathAndBaseName = Path.Combine(DisplayedData.OutputDirectory, DisplayedData.BaseFileName),
                SphericalInversion = DisplayedData.SphericalModelChecked,
                IrregularShapeInversion = DisplayedData.IrregularModelChecked,
                ComputeVSF = DisplayedData.ComputeVSFChecked,
                StartingIndex = DisplayedData.SelectedMin - 1,
                EndingIndex = DisplayedData.SelectedMax,
                DataRecordBufferLength = 20,
                PercentageComplete = fileProcProgress,
                CancelToken = cancellationTokenSource.Token,
                AlternateBackground = AlternateBackgroundSelection
            };
        }

        /// <summary>
        /// Each of the four names is matched exactly within the output directory, so the list holds
        /// only files this base name would produce. With no matches, it returns true without
        /// asking.
        /// </summary>
        private bool VerifyFileOverwrite() {
            bool proceed = true;
            List<string> filesInDir = Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + ".rtx").ToList();
            filesInDir.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + ".csv"));
            filesInDir.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + "_rs.csv"));
            filesInDir.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, DisplayedData.BaseFileName + "_vsf.csv"));

            if (filesInDir.Count > 0) {
                string filesString = "";
                foreach (string filepath in filesInDir) {
                    filesString += "\n" + Path.GetFileName(filepath);
                }

                MessageBoxResult result = MessageBox.Show(Global.GetString("FileOffload_OverwriteText") + "\n" + filesString,
                                                            Global.GetString("FileOffload_OverwriteTitle"),
                                                            MessageBoxButton.YesNo,
                                                            MessageBoxImage.Question);
                // Yes keeps proceed true. No aborts so the user can choose another name. With
                // YesNo buttons the default branch only leaves proceed unchanged.
                switch (result) {
                    case MessageBoxResult.Yes:
                        //Overwrite
                        break;
                    case MessageBoxResult.No:
                        //Cancel everything, let the user go choose a different filepath
                        proceed = false;
                        break;
                    default:
                        break;
                }
            }
            return proceed;
        }

        private void OpenNewProcessedDataTab(string filepath) {
            // Each processed output gets a fresh view model from the container. It is loaded and
            // then added as a tab titled with the output file name.
            ViewProcessedDataViewModel openedFile = IoC.Get<ViewProcessedDataViewModel>();
            openedFile.LoadFile(filepath);
            TabController.AddTab(openedFile, Path.GetFileName(filepath));
        }

        private void FileProcessingProgressChanged(object sender, double e) {
            // This is subscribed in CreateProcessingConfiguration and receives the processor's
            // reported percentage on the UI thread.
            DisplayedData.ProgressBarPercentage = e;
        }

        public void SelectBackgroundButton() {
            dynamic settings = new System.Dynamic.ExpandoObject();
            settings.Title = Global.GetString("ProcessFiles_ViewSelectBackground");
            settings.MinHeight = 450;
            settings.MinWidth = 800;
            settings.Height = 450;
            settings.Width = 800;
            settings.SizeToContent = SizeToContent.Manual;

            // The dialog reuses the view model filled by LoadFile. Its BackgroundAccepted and
            // SelectedBackground are read once ShowDialog returns.
            _windowManager.ShowDialog(_selectBackgroundViewModel, null, settings);

            //check response 
            if (_selectBackgroundViewModel.BackgroundAccepted) {
                // The accepted background is used by the next processing run and is also shown in
                // the background text.
                AlternateBackgroundSelection = _selectBackgroundViewModel.SelectedBackground;
                DisplayedData.BackgroundTypeText = _selectBackgroundViewModel.BackgroundString;
                double[] transmissionArray = new double[_selectBackgroundViewModel.RawDataRecords.Count];
                for (int i = 0; i < _selectBackgroundViewModel.RawDataRecords.Count; i++) {
                    // Each record held by the dialog is recomputed against the accepted
                    // background. The array has one entry per record, matching the row it replaces
                    // below.
                    transmissionArray[i] = _scatterProcessor.ComputeOpticalTransmission(_selectBackgroundViewModel.RawDataRecords[i],
                        AlternateBackgroundSelection) * 100;
                }
                // Replaces the Transmission row (index 1, or 0 for a settling column) with
                // transmission recomputed against the accepted background. It is scaled by 100 to
                // match the percent values built in LoadAccordionData.
                DisplayedData.AccordionData[DisplayedData.AccordionHeaders.IndexOf(Global.GetString("ProcessFiles_AccordionHeader_Transmission"))] = transmissionArray;
            } else {
                // When the user does not accept, the dialog view model reloads its saved state
                // instead of keeping the choices made during this session.
                _selectBackgroundViewModel.LoadSavedState();
            }
        }
    }
}
