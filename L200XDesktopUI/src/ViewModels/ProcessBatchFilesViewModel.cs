/*
 * Batch processing of raw data files, driven by one view model. LoadFiles stores the chosen paths
 * and adds one grid row per path, the user picks an output folder and an optional BGT background,
 * and ProcessDataButton runs the files one after another through the raw file processor on a
 * worker thread. Progress reports are written to the grid row at the index of the file in
 * progress, and the loop advances that index after each file. While a run is active, the same
 * button cancels it.
 */
using Caliburn.Micro;
using L200XDesktopUI.Models;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;

namespace L200XDesktopUI.ViewModels
{
    public class ProcessBatchFilesViewModel : Caliburn.Micro.Screen
    {
        private IRawFileProcessor _rawFileProcessor;
        private ITextFileReader _textFileReader;

        private string[] _filenames;
        /// <summary>
        /// Index into both _filenames and DataGridItems; the two line up because LoadFiles adds
        /// rows in the same order as the paths.
        /// </summary>
        private int _currentProcessingDataFile = 0;

        /// <summary>
        /// Replaced with a fresh source for every file in CreateProcessingConfiguration, so Cancel
        /// reaches the token handed to the file now running.
        /// </summary>
        private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

        public ProcessBatchFileDisplayModel DisplayedData { get; set; } = new ProcessBatchFileDisplayModel();

        /// <summary>
        /// Null means no alternate background goes into the configuration; SelectBackgroundButton
        /// sets and clears it.
        /// </summary>
        public L200XLibrary.Models.L200XBackgroundScatterModel AlternateBackgroundSelection = null;

        public ProcessBatchFilesViewModel(IRawFileProcessor rawFileProcessor, ITextFileReader textFileReader)
        {
            _textFileReader = textFileReader;
            _rawFileProcessor = rawFileProcessor;
            DisplayedData.WaitingOnProcessing = false;
            DisplayedData.ConfigOptionsEnabled = true;
        }

        public void LoadFiles(string[] filenames)
        {
            _filenames = filenames;
            // Each row's size comes from FileInfo, so a path to a missing file throws here.
            DisplayedData.NumberOfFiles = filenames.Length;

            foreach (var file in filenames)
            {
                var item = new BatchFileDataGridItem()
                {
                    Filename = Path.GetFileName(file),
                    FileSize = new FileInfo(file).Length,
                    Progress = 0
                };

                DisplayedData.DataGridItems.Add(item);
            }
        }

        public void BrowseOuputDirectoryButton()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                // Opens at the folder of the first loaded file, so LoadFiles must have run with at
                // least one path.
                dialog.SelectedPath = Path.GetDirectoryName(_filenames[0]);
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    if (Directory.Exists(dialog.SelectedPath))
                    {
                        DisplayedData.OutputDirectory = dialog.SelectedPath;
                    }
                }
            }
        }
        public async void ProcessDataButton()
        {
            // A press during a run cancels the current token instead of starting a second run; the
            // batch stops only if the processor throws OperationCanceledException, which is
            // swallowed below, otherwise the loop moves on with a fresh token.
            if (DisplayedData.WaitingOnProcessing)
            {
                cancellationTokenSource.Cancel();
            }
            else
            {
                if (!VerifyFileOverwrite())
                    return;

                // Rows are reset so that a repeated run starts every bar from zero.
                foreach (var file in DisplayedData.DataGridItems)
                {
                    file.Progress = 0;
                }

                // Set before the first await, so a click during processing takes the cancel branch
                // above.
                DisplayedData.WaitingOnProcessing = true;
                DisplayedData.ConfigOptionsEnabled = false;

                try
                {
                    _currentProcessingDataFile = 0;

                    foreach (var file in _filenames)
                    {
                        FileProcConfig procConfig = CreateProcessingConfiguration(file);

                        // The Progress instance is created on the UI thread, so its reports are
                        // posted back there while ProcessFile runs on the thread pool.
                        await Task.Run(() => _rawFileProcessor.ProcessFile(procConfig));

                        _currentProcessingDataFile++;
                    }

                }
                catch (OperationCanceledException) { }
                catch (Exception ex)
                {
                    // Any other failure ends the batch at that file and shows the message; later
                    // files are not processed.
                    System.Windows.MessageBox.Show(ex.Message, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                }

                // Reached after success, cancellation or error, restoring the idle state.
                DisplayedData.WaitingOnProcessing = false;
                DisplayedData.ConfigOptionsEnabled = true;
            }
        }

        /// <summary>
        /// Builds a fresh progress reporter and token for each file. For example, source
        /// C:\data\run1.raw with output folder D:\out gives the base name D:\out\run1.
        /// </summary>
        private FileProcConfig CreateProcessingConfiguration(string filepath)
        {
            var progress = new Progress<double>();
            progress.ProgressChanged += FileProcessingProgressChanged;

            cancellationTokenSource = new CancellationTokenSource();

            return new FileProcConfig
            {
                SourceFilePath = filepath,
                OutputFilePathAndBaseName = Path.Combine(DisplayedData.OutputDirectory, Path.GetFileNameWithoutExtension(filepath)),
                SphericalInversion = DisplayedData.SphericalModelChecked,
                IrregularShapeInversion = DisplayedData.IrregularModelChecked,
                ComputeVSF = DisplayedData.ComputeVSFChecked,
                StartingIndex = 0,
                EndingIndex = -1,
                DataRecordBufferLength = 20,
                PercentageComplete = progress,
                CancelToken = cancellationTokenSource.Token,
                AlternateBackground = AlternateBackgroundSelection
            };
        }

        private void FileProcessingProgressChanged(object sender, double e)
        {
            // Writes the reported value to the row of the current file, which relies on the
            // counter advancing in step with the loop.
            DisplayedData.DataGridItems[_currentProcessingDataFile].Progress = e;
        }

        /// <summary>
        /// Looks for each source's base name with the .rtx, .csv, _rs.csv and _vsf.csv endings in
        /// the output folder. It returns true without asking when nothing matches; otherwise it
        /// returns false only if the user answers No.
        /// </summary>
        private bool VerifyFileOverwrite()
        {
            bool doProcess = true;

            var overwrittenFiles = new List<string>();
            foreach (var file in _filenames)
            {
                overwrittenFiles.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, Path.GetFileNameWithoutExtension(file) + ".rtx").ToList());
                overwrittenFiles.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, Path.GetFileNameWithoutExtension(file) + ".csv"));
                overwrittenFiles.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, Path.GetFileNameWithoutExtension(file) + "_rs.csv"));
                overwrittenFiles.AddRange(Directory.GetFiles(DisplayedData.OutputDirectory, Path.GetFileNameWithoutExtension(file) + "_vsf.csv"));
            }

            if (overwrittenFiles.Count > 0)
            {
                string fileListString = "";

                var count = 0;
                foreach (var file in overwrittenFiles)
                {
                    // The first nine names are listed; with 12 matches, count reaches 9 at the
                    // tenth name, and the prompt ends with "+ 3" and the localized text.
                    if (count > 8)
                    {
                        fileListString += "\n\n+ " + (overwrittenFiles.Count - count) + " " + Global.GetString("ProcessBatchFiles_OtherFiles");
                        break;
                    }

                    fileListString += "\n" + Path.GetFileName(file);
                    count++;
                }

                if (System.Windows.MessageBox.Show(Global.GetString("FileOffload_OverwriteText") + "\n" + fileListString, Global.GetString("FileOffload_OverwriteTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question)
                    == MessageBoxResult.No)
                {
                    doProcess = false;
                }
            }

            return doProcess;
        }

        public void SelectBackgroundButton()
        {
            // The button toggles: with no background chosen it opens a file dialog, otherwise it
            // clears the choice.
            if (AlternateBackgroundSelection == null)
            {
                var openFileDialog = new Microsoft.Win32.OpenFileDialog()
                {
                    Multiselect = false,
                    Filter = Global.GetString("ProcessBatchFiles_200XBackgroundFiles") + "(*.BGT)|*.BGT|All files (*.*)|*.*"
                };

                bool? dialogResult = openFileDialog.ShowDialog();
                string backgroundFilepath = openFileDialog.FileName;

                if (dialogResult == true)
                {
                    // The "All files" filter lets other files through, so the extension is checked
                    // here; ToUpper makes the check ignore case.
                    if (Path.GetExtension(backgroundFilepath).ToUpper().Equals(".BGT"))
                    {
                        AlternateBackgroundSelection = _textFileReader.ReadBGTFile(backgroundFilepath);

                        var backgroundDateTime = AlternateBackgroundSelection.ToDateTime();

                        DisplayedData.SelectBackgroundButtonText = Global.GetString("ProcessBatchFiles_UseRBNBackground");
                        DisplayedData.BackgroundTypeText = Path.GetFileName(backgroundFilepath) + "\n" + Global.DateTimeToString(backgroundDateTime);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(Global.GetString("MainWindow_InvalidFileMsgBoxText"),
                            Global.GetString("MainWindow_InvalidFileMsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            else
            {
                // Clearing the background restores the default labels, and later runs pass null
                // again.
                AlternateBackgroundSelection = null;
                DisplayedData.SelectBackgroundButtonText = Global.GetString("ProcessBatchFiles_SelectBGTFile");
                DisplayedData.BackgroundTypeText = Global.GetString("ProcessBatchFiles_RBNFile");
            }
        }
    }
}
