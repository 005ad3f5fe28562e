/*
 * Lists the data files on a connected instrument over its serial port, lets the user choose a
 * local folder, and offloads or deletes the selected instrument files. AttachConnection must run
 * first. It stores the connection and reads the firmware version, which decides the baud choices
 * and whether wildcard deletion is used. It then opens the saved or Personal folder and starts a
 * background listing. Listing, offload and deletion run on worker tasks that lock the serial
 * connection object, so they take turns on the port, and they report progress by setting
 * properties on the shared display model. Exceptions and failed transfers end in
 * HandleConnectionLost, which publishes a connection-lost event.
 */
using Caliburn.Micro;
using AlvaLix;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Diagnostics;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using static AlvaLix.SQComms;
using static AlvaLix.YModem;

namespace L200XDesktopUI.ViewModels
{
    public class FileOffloadViewModel : Screen
    {
        L200XLibrary.Interfaces.IInstrumentConnection _instrumentConnection;
        Models.FileOffloadDisplayModel _displayedData = new Models.FileOffloadDisplayModel();
        IEventAggregator _events;

        L200XLibrary.Interfaces.IInstrumentStatusReader _instrumentStatusReader;

        string _numFilesFound;
        /// <summary>
        /// Rows selected in the instrument list. Each selection change replaces this list, and both
        /// offload and delete read it.
        /// </summary>
        List<FileStats> _selectedLisstFiles = new List<FileStats>();

        /// <summary>
        /// Two-slot arrays, of which the header sort reads and writes only slot 0, to flip
        /// direction when the same header is clicked twice.
        /// </summary>
        GridViewColumnHeader[] _lastHeaderClicked = new GridViewColumnHeader [2];
        ListSortDirection[] _lastDirection = new ListSortDirection[2];

        /// <summary>
        /// Folder that files are offloaded into. updateDir sets it even when the folder does not
        /// exist, so OffloadButton and CreateNewFolder check it again before using it.
        /// </summary>
        string currentDir;

        /// <summary>
        /// CancelButton sets this flag and the offload loop checks it after each file; the offload
        /// resets it both at its start and at its end.
        /// </summary>
        bool Cancel = false;

        double _firmwareVersion;

        /// <summary>
        /// YModem object of the latest offload. Until the first offload creates it, CancelButton
        /// does nothing.
        /// </summary>
        YModem YM;

        public Models.FileOffloadDisplayModel DisplayedData { get => _displayedData; set => _displayedData = value; }

        public FileOffloadViewModel(IEventAggregator events, L200XLibrary.Interfaces.IInstrumentStatusReader instrumentStatusReader)
        {
            _events = events;
            _instrumentStatusReader = instrumentStatusReader;
        }

        public void AttachConnection(L200XLibrary.Interfaces.IInstrumentConnection instrumentConnection)
        {
            _instrumentConnection = instrumentConnection;
            _firmwareVersion = _instrumentStatusReader.GetFirmwareVersion(_instrumentConnection);
            // The baud list is rebuilt on every attach. The selected index points at the last,
            // fastest entry: 5 (230400) when the firmware allows it, otherwise 4 (115200). GetFile
            // later receives this index, not the rate text.
            _displayedData.BaudRates.Clear();
            _displayedData.BaudRates.Add("9600");
            _displayedData.BaudRates.Add("19200");
            _displayedData.BaudRates.Add("38400");
            _displayedData.BaudRates.Add("57600");
            _displayedData.BaudRates.Add("115200");
            if (L200XLibrary.L200XFirmwareConstants.DoesFirmwareSupport230KOffloadBaud(_firmwareVersion))
            {
                _displayedData.BaudRates.Add("230400");
                _displayedData.SelectedBaudIndex = 5;
            }
            else
            {
                _displayedData.SelectedBaudIndex = 4;
            }
            _displayedData.CanOffload = false;
            _displayedData.ControlButtonsEnabled = true;

            string lastDir = Properties.Settings.Default.DefaultOffloadDir;
            // A saved folder that no longer exists falls back to Personal.
            if (!string.IsNullOrEmpty(lastDir) && Directory.Exists(lastDir))
            {
                updateDir(lastDir);
            }
            else
            {
                // Any exception while opening the Personal folder is swallowed, so attaching still
                // goes on to the latency check and the listing.
                try
                {
                    updateDir(Environment.GetFolderPath(Environment.SpecialFolder.Personal));
                }
                catch { }
            }

            // Only serial connections get the latency check. A reported latency above 1 shows the
            // warning that FixLatency acts on.
            var serialConnection = _instrumentConnection as L200XLibrary.Implementations.SerialPortConnection;
            if (serialConnection != null && serialConnection.Port != null)
            {
                int latency = FtdiLatency.GetLatencyTimer(serialConnection.Port.PortName);
                _displayedData.LatencyWarningVisible = latency > 1;
            }

            // Listing talks to the port, so it runs on a worker task rather than the UI thread.
            RefreshInstrFilesInBackground();
        }

        void RefreshInstrFilesInBackground()
        {
            System.Threading.Tasks.Task.Factory.StartNew(RefreshInstrFiles);
        }

        /// <summary>
        /// Runs on a worker thread. Changes to the file collection go through the dispatcher, while
        /// plain properties of the display model are set directly.
        /// </summary>
        void RefreshInstrFiles()
        {
            _displayedData.CanOffload = false;
            _displayedData.ControlButtonsEnabled = false;
            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                _displayedData.LISSTDataFiles.Clear();
            }));
            _displayedData.SpinnerVisibility = true;

            // SQComms.numFiles is a shared static delegate, and each listing replaces the previous
            // handler. The count it is given is kept in _numFilesFound so that the later status
            // texts can reuse it.
            AlvaLix.SQComms.numFiles = (num) =>
            {
                _numFilesFound = num.ToString() + " " + Global.GetString("FileOffload_FilesFound");
                _displayedData.FilesFoundOrSelectedText = _numFilesFound;
            };
            _displayedData.FilesFoundOrSelectedText = "0 " + Global.GetString("FileOffload_FilesFound");

            List<FileStats> lisstFiles = new List<FileStats>();
            bool filesFound = false;
            var serialConnection = _instrumentConnection as L200XLibrary.Implementations.SerialPortConnection;
            if (serialConnection != null)
            {
                try
                {
                    // Locking the connection object stops the listing from overlapping an offload,
                    // a deletion or a latency change on the same port.
                    lock (serialConnection)
                    {
                        // A false return gets the same handling as an exception: the connection is
                        // reported lost below.
                        if (SQComms.getFileNames(serialConnection.Port, out lisstFiles, ""))
                            filesFound = true;
                    }
                }
                catch
                {
                    HandleConnectionLost();
                    return;
                }
            }

            if (filesFound)
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    foreach (var file in lisstFiles)
                        _displayedData.LISSTDataFiles.Add(file);
                }));
                _displayedData.FilesFoundOrSelectedText = _numFilesFound + "; 0 " + Global.GetString("FileOffload_Selected");
                _displayedData.ControlButtonsEnabled = true;
                // fadeOutSpinner sleeps on this worker thread, so the listing task ends only after
                // the fade.
                fadeOutSpinner();
            }
            else
                HandleConnectionLost();
        }

        /// <summary>
        /// Fades the spinner out in 95 steps. Each step lowers opacity by 0.01 and width by 1, so
        /// from the restored 1 and 100 it ends near 0.05 and 5, after at least about 285 ms of
        /// sleeps. It then hides the spinner and restores 1 and 100 for the next listing.
        /// </summary>
        void fadeOutSpinner()
        {
            for (int i = 0; i < 95; i++)
            {
                _displayedData.SpinnerOpacity -= .01;
                _displayedData.SpinnerWidth += -1;
                System.Threading.Thread.Sleep(3);
            }

            _displayedData.SpinnerVisibility = false;
            _displayedData.SpinnerOpacity = 1;
            _displayedData.SpinnerWidth = 100;
        }

        /// <summary>
        /// Checks the target folder, asks before overwriting, then copies the selected files one by
        /// one, in selection order, over YModem on a worker task, updating per-file and overall
        /// progress.
        /// </summary>
        public void OffloadButton()
        {
            if (!Directory.Exists(currentDir)) //If the directory is invalid, warn the user
            {
                MessageBox.Show(Global.GetString("FileOffload_InvalidOffloadDirText"), Global.GetString("FileOffload_InvalidOffloadDirTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // CheckFolderPermission confirms write access by actually creating a temporary file in
            // the folder.
            if (!CheckFolderPermission(currentDir))
            {
                MessageBox.Show(Global.GetString("FileOffload_InvalidPermissionText"), Global.GetString("FileOffload_InvalidPermissionTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            //Check if any files will be overwritten
            string overwriteList = null;
            // The prompt names at most 10 clashing files. From the 11th clash on, overwriteMore is
            // rewritten with the remaining count; for example, 13 clashes list 10 names followed
            // by "+ 3".
            string overwriteMore = null;
            int overwriteCount = 0;
            foreach (var file in _selectedLisstFiles)
                if (File.Exists(Path.Combine(currentDir, file.Name)))
                {
                    overwriteCount++;
                    if (overwriteCount < 11)
                        overwriteList += "\n" + file.Name;
                    else
                        overwriteMore = "\n\n + " + (overwriteCount - 10).ToString() + " " + Global.GetString("FileOffload_MoreFiles");
                }

            // An empty selection is only rejected after the scan, which finds nothing in that
            // case.
            if (_selectedLisstFiles.Count == 0)
            {
                MessageBox.Show(Global.GetString("FileOffload_NoFilesSelectedText"), Global.GetString("FileOffload_NoFilesSelectedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!string.IsNullOrEmpty(overwriteList) && MessageBox.Show(
                Global.GetString("FileOffload_OverwriteText") + "\n" + overwriteList + overwriteMore,
                Global.GetString("FileOffload_OverwriteTitle"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            _displayedData.OffloadInProgress = true;
            Cancel = false;

            //Threaded...
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                // Marked as a background thread so it does not keep the process alive.
                System.Threading.Thread.CurrentThread.IsBackground = true;

                var serialConnection = _instrumentConnection as L200XLibrary.Implementations.SerialPortConnection;
                if (serialConnection == null)
                    return;

                try
                {
                    lock (serialConnection)
                    {
                        YM = new YModem(serialConnection.Port);
                        List<int> fileSizeArray = new List<int>();
                        // The total comes from the listed sizes, parsed with thousands separators
                        // such as "1,024". A size that does not parse is left out of both the
                        // total and fileSizeArray.
                        int totalSize = 0;
                        long totalTransfered = 0;
                        long previousTransfer = 0;
                        int fileIndex = 0;

                        foreach (var file in _selectedLisstFiles)
                        {
                            if (int.TryParse(file.Size, NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out int size))
                            {
                                fileSizeArray.Add(size);
                                totalSize += size;
                            }
                        }

                        // filePosition is treated as the position inside the current file. Each
                        // event adds the change since the previous event to the running total, and
                        // previousTransfer goes back to 0 after each file. Example: with files of
                        // 1000 and 3000 bytes, position 500 in the second file gives a total of
                        // 1500, so overall shows 37.5 % as "37 %" and the file shows 16.6 % as "16
                        // %".
                        YM.BytesTransfered += (sender, args) =>
                        {
                            totalTransfered += YM.filePosition - previousTransfer;
                            previousTransfer = YM.filePosition;
                            float overallProgress = (float)totalTransfered / totalSize * 100;
                            float fileProgress = (float)YM.filePosition / fileSizeArray[fileIndex] * 100;
                            _displayedData.OverallProgressBar = overallProgress;
                            _displayedData.OverallProgressText = ((int)overallProgress).ToString() + " %";
                            _displayedData.FileProgressBar = fileProgress;
                            _displayedData.FileProgressText = ((int)fileProgress).ToString() + " %";
                        };

                        foreach (var file in _selectedLisstFiles)
                        {
                            _displayedData.CurrentFileOffloadName = Global.GetString("FileOffload_OffloadingFile") + " '" + file.Name + "'";

                            DateTime fileDate;
                            // A date shorter than 19 characters is read as two-digit-year
                            // month-day-year with 12-hour time and a one-letter AM/PM marker,
                            // upper-cased so that a lowercase marker still matches. Longer dates
                            // use the four-digit-year, 24-hour form. Text in any other form
                            // throws, and the outer catch treats that as a lost connection.
                            if (file.Date.Length < 19)
                                fileDate = DateTime.ParseExact(file.Date.ToUpper(), "MM-dd-yy h:mmt", CultureInfo.InvariantCulture);
                            else
                                fileDate = DateTime.ParseExact(file.Date, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

                            bool success;
                            try
                            {
                                // The baud list index is passed as is, not the rate text.
                                success = YM.GetFile(file.Name, currentDir, _displayedData.SelectedBaudIndex, fileDate);
                            }

                            catch
                            {
                                HandleConnectionLost();
                                break;
                            }

                            // Cancel is checked only after GetFile returns, so the loop stops once
                            // the current call ends.
                            if (Cancel)
                                break;

                            if (!success)
                            {
                                HandleConnectionLost();
                                break;
                            }

                            // Resets the per-file counters for the next file. updateDir re-reads
                            // the local folder so the file just written appears in the list.
                            previousTransfer = 0;
                            fileIndex++;
                            updateDir(currentDir);
                            _displayedData.FileProgressBar = 0;
                            _displayedData.FileProgressText = "0 %";
                        }

                        // Reached when the loop finishes, is cancelled or breaks on a failure; in
                        // every case the progress display goes back to idle.
                        Cancel = false;
                        _displayedData.OffloadInProgress = false;
                        _displayedData.FileProgressBar = 0;
                        _displayedData.FileProgressText = "0 %";
                        _displayedData.OverallProgressBar = 0;
                        _displayedData.OverallProgressText = "0 %";
                        _displayedData.CurrentFileOffloadName = Global.GetString("FileOffload_OffloadingFile") + " ''";
                    }
                }
                catch
                {
                    // Also catches failures from creating the YModem object and from parsing
                    // dates.
                    HandleConnectionLost();
                }
            });

        }   

        /// <summary>
        /// Publishes the event through PublishOnUIThread, so the worker tasks above can call it.
        /// </summary>
        void HandleConnectionLost()
        {
            EventModels.ConnectionLostEvent e = new EventModels.ConnectionLostEvent();
            e.Connection = _instrumentConnection;
            _events.PublishOnUIThread(e);
        }
        /// <summary>
        /// Deletes the selected instrument files after the user confirms, using one command per
        /// file type where the firmware allows it. The instrument list is then re-read.
        /// </summary>
        public void DeleteFilesButton()
        {
            if (_selectedLisstFiles.Count == 0)
            {
                MessageBox.Show(Global.GetString("FileOffload_NoFilesSelectedText"), Global.GetString("FileOffload_NoFilesSelectedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A selection made up only of ZSLOG.BIN is refused with an explanation; in a larger
            // selection that file is dropped below instead.
            if (_selectedLisstFiles.Count == 1 && _selectedLisstFiles[0].Name.Equals("ZSLOG.BIN"))
            {
                MessageBox.Show(Global.GetString("FileOffload_ZSLOGWarningText"), Global.GetString("FileOffload_ZSLOGWarningTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show(Global.GetString("FileOffload_DeleteText"), Global.GetString("FileOffload_DeleteTile"), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                return;

            // Remove all ZSLOG.BIN files because they can't be deleted
            for (int i = 0; i < _selectedLisstFiles.Count; i++)
                if (_selectedLisstFiles[i].Name.Equals("ZSLOG.BIN", StringComparison.OrdinalIgnoreCase))
                    _selectedLisstFiles.RemoveAt(i);

            // Check if file type wildcard deletion should be used instead of one at a time
            bool wildcardsSupported = L200XLibrary.L200XFirmwareConstants.DoesFirmwareSupportWildcardFileDeletion(_firmwareVersion);
            // Wildcards are tried only when the firmware supports them and more than 10 files are
            // selected. An extension gets a wildcard only when every listed instrument file of
            // that type is selected. Example: selecting all 40 .CSV files plus 3 of 5 .RBN files
            // deletes "*.CSV" in one command and the 3 .RBN files by name.
            string[] wildExtensions = new[] { ".RBN", ".CSV" };
            var wildcardPatterns = new List<string>();
            var wildcardFileCounts = new Dictionary<string, int>();
            var filesToDeleteIndividually = new List<FileStats>(_selectedLisstFiles);

            if (wildcardsSupported && _selectedLisstFiles.Count > 10)
            {
                var selectedNames = new HashSet<string>(_selectedLisstFiles.Select(f => f.Name), StringComparer.OrdinalIgnoreCase);
                foreach (var ext in wildExtensions)
                {
                    var filesOfType = _displayedData.LISSTDataFiles.Where(f => f.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase)).ToList();
                    if (filesOfType.Count > 0 && filesOfType.All(f => selectedNames.Contains(f.Name)))
                    {
                        var wildcard = "*" + ext;
                        wildcardPatterns.Add(wildcard);
                        wildcardFileCounts[wildcard] = filesOfType.Count;
                        filesToDeleteIndividually.RemoveAll(f => f.Name.EndsWith(ext, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }

            // Number of files already removed by earlier commands, so that progress keeps rising
            // from the wildcard phase into the per-name phase.
            int deletedBase = 0;

            _displayedData.OffloadInProgress = true;
            _displayedData.OverallProgressBar = 1;
            _displayedData.OverallProgressText = "1 %";
            _displayedData.CurrentFileOffloadName = Global.GetString("FileOffload_DeletingFile") + " '" + _selectedLisstFiles[0].Name + "'";

            // Shared static delegate replaced on each deletion. Progress is (deletedBase + num)
            // divided by the selection count; for example, 40 removed by wildcard plus num 2 out
            // of 43 gives 97.6 %, shown as "97 %". The name shown next is the selection entry at
            // that total.
            AlvaLix.SQComms.numFilesDeleted = (num) =>
            {
                int totalProgress = deletedBase + num;
                float deleteProgress = ((float)totalProgress / _selectedLisstFiles.Count) * 100;
                _displayedData.OverallProgressBar = deleteProgress;
                _displayedData.OverallProgressText = ((int)deleteProgress).ToString() + " %";

                if (totalProgress < _selectedLisstFiles.Count)
                    _displayedData.CurrentFileOffloadName = Global.GetString("FileOffload_DeletingFile") + " '" + _selectedLisstFiles[totalProgress].Name + "'";
            };

            //Threaded...
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                var serialConnection = _instrumentConnection as L200XLibrary.Implementations.SerialPortConnection;
                if (serialConnection == null)
                    return;

                try
                {
                    lock (serialConnection)
                    {
                        foreach (var wildcard in wildcardPatterns)
                        {
                            SQComms.DeleteFilesWithWildcard(serialConnection.Port, wildcard);
                            deletedBase += wildcardFileCounts[wildcard];
                        }
                        if (filesToDeleteIndividually.Count > 0)
                        {
                            var fileNames = filesToDeleteIndividually.Select(f => f.Name).ToArray();
                            SQComms.deleteFiles(serialConnection.Port, fileNames);
                            deletedBase += filesToDeleteIndividually.Count;
                        }
                        // Waits one second while still holding the port lock, before the display
                        // is reset and the list is re-read.
                        System.Threading.Thread.Sleep(1000);
                    }
                }
                catch
                {
                    HandleConnectionLost();
                    return;
                }

                _displayedData.OverallProgressBar = 0;
                _displayedData.OverallProgressText = "0 %";
                _displayedData.CurrentFileOffloadName = Global.GetString("FileOffload_OffloadingFile") + " ''";
                _displayedData.OffloadInProgress = false;
                // Called directly because this code is already on a worker task.
                RefreshInstrFiles();
            });
        }

        /// <summary>
        /// Pressing Enter in the path box opens the typed path, even if it does not exist.
        /// </summary>
        public void LocalDirectoryKeyDown(KeyEventArgs e)
        {
            switch (e.Key)
            {                
                case (Key.Return):
                    updateDir(_displayedData.CurrentDirString);
                    break;
            }
        }

        /// <summary>
        /// With exactly one backslash, such as "C:\Data", it cuts after the slash to keep the root
        /// "C:\". Deeper paths drop their last segment, so "C:\Data\Run" becomes "C:\Data". A root
        /// such as "C:\" has one slash and maps to itself, and a path with no backslash is left
        /// unchanged.
        /// </summary>
        public void UpDirectoryButton()
        {
            int slashCount = currentDir.Count(x => x == '\\');
            if (slashCount == 1) //Root dir
            {
                int slash = currentDir.LastIndexOf("\\");
                updateDir(currentDir.Substring(0, slash + 1));
            }            
            else if (slashCount > 1)
            {
                int slash = currentDir.LastIndexOf("\\");
                updateDir(currentDir.Substring(0, slash));
            }
                
        }

        public void BrowseDirectoryButton()
        {
            var dialog = new System.Windows.Forms.FolderBrowserDialog();

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                updateDir(dialog.SelectedPath);
        }

        public void RefreshButton()
        {
            RefreshInstrFilesInBackground();
        }

        /// <summary>
        /// Closes the port while the latency for that port name is changed, then reopens it and
        /// re-reads the value to update the warning. Holding the connection lock keeps transfers
        /// off the port while it is closed.
        /// </summary>
        public void FixLatency()
        {
            var serialConnection = _instrumentConnection as L200XLibrary.Implementations.SerialPortConnection;
            if (serialConnection == null || serialConnection.Port == null)
                return;

            string portName = serialConnection.Port.PortName;
            lock (serialConnection)
            {
                serialConnection.Port.Close();
                FtdiLatency.PromptAndSetLatencyTimer(portName, 1, true);
                serialConnection.Port.Open();
            }

            int latency = FtdiLatency.GetLatencyTimer(portName);
            _displayedData.LatencyWarningVisible = latency > 1;
        }

        /// <summary>
        /// Tells the YModem object to stop and sets the flag that ends the offload loop.
        /// </summary>
        public void CancelButton()
        {
            if (YM != null)
            {
                YM.CancelOffload();
                Cancel = true;
            }
        }

        /// <summary>
        /// Switches the local pane to a folder. A missing folder is still stored in currentDir,
        /// with an empty list and a not-found message. An unwritable folder shows a warning and
        /// leaves the previous folder displayed. Otherwise the pane lists subfolders first and then
        /// files, each with its shell icon and type name, and the folder is saved as the default
        /// for the next attach.
        /// </summary>
        private void updateDir(string dir)
        {
            if (!Directory.Exists(dir))
            {
                Application.Current.Dispatcher.Invoke(new System.Action(() =>
                {
                    _displayedData.LocalDirectoryItems.Clear();
                }));
                _displayedData.DirDoesNotExistMsgVisibility = true;

                currentDir = dir;
                _displayedData.CurrentDirString = currentDir;

                return;
            }
            else
                _displayedData.DirDoesNotExistMsgVisibility = false;

            if (!CheckFolderPermission(dir))
            {
                MessageBox.Show(Global.GetString("FileOffload_UnauthorizedText"), Global.GetString("FileOffload_UnauthorizedTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
                // currentDir has not changed yet at this point, so this redisplays the folder that
                // was open before.
                updateDir(currentDir);
                return;
            }

            currentDir = dir;
            _displayedData.CurrentDirString = currentDir;

            // A single SHFILEINFO is reused for every entry; each call overwrites it.
            SHFILEINFO shinfo = new SHFILEINFO();
            string[] directories = Directory.GetDirectories(dir);
            string[] files = Directory.GetFiles(dir);
            string[] contents = new string[files.Length + directories.Length];
            directories.CopyTo(contents, 0);
            files.CopyTo(contents, directories.Length);

            Application.Current.Dispatcher.Invoke(new System.Action(() =>
            {
                _displayedData.LocalDirectoryItems.Clear();
                for (int i = 0; i < contents.Length; i++)
                {
                    // The flags ask for a small icon (0x1 together with 0x100) and for the type
                    // name (0x400), both written into shinfo.
                    SHGetFileInfo(contents[i], 0, ref shinfo, (uint)Marshal.SizeOf(shinfo), 0x000000001 | 0x000000100 | 0x000000400);
                    ImageSource icon = null;
                    try
                    {
                        // If the icon cannot be converted, the entry is still added, with no icon.
                        icon = Imaging.CreateBitmapSourceFromHIcon(Icon.FromHandle(shinfo.hIcon).Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                    catch { }

                    string name = Path.GetFileName(contents[i]);
                    _displayedData.LocalDirectoryItems.Add(new FileStats()
                    {
                        Name = name,
                        icon = icon,
                        Type = shinfo.szTypeName
                    });

                    // The shell returns a new icon handle for each entry. It is freed once a WPF
                    // image has been made from it.
                    DestroyIcon(shinfo.hIcon);
                }
            }));

            // The folder is saved as the default only after it has been opened successfully.
            Properties.Settings.Default.DefaultOffloadDir = dir;
            Properties.Settings.Default.Save();
        }

        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);
        /// <summary>
        /// Receives results from SHGetFileInfo. The display name and type name are inline strings
        /// of fixed length, 260 and 80 characters.
        /// </summary>
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public IntPtr iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        };

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Tests write access by creating a randomly named file with DeleteOnClose, so the file
        /// disappears when it is disposed. A new name is drawn while the current one already
        /// exists. Any exception, including a missing folder, returns false. Because tmpFile is
        /// already a full path, Path.Combine returns it unchanged.
        /// </summary>
        bool CheckFolderPermission(string path)
        {
            try
            {
                string tmpFile = Path.Combine(path, Path.GetRandomFileName());
                while (File.Exists(tmpFile))
                    tmpFile = Path.Combine(path, Path.GetRandomFileName());
                using (File.Create(Path.Combine(path, tmpFile), 1, FileOptions.DeleteOnClose)) { }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Opens the item only when it is a folder; double-clicking a file, or having no selection
        /// (index -1), does nothing.
        /// </summary>
        public void LocalDirDoubleClick()
        {
            if (_displayedData.LocalDirSelectedIndex >= 0)
            {
                string fullPath = Path.Combine(currentDir, _displayedData.LocalDirectoryItems[_displayedData.LocalDirSelectedIndex].Name);
                if (Directory.Exists(fullPath))
                    updateDir(fullPath);                
            }
        }

        /// <summary>
        /// The sender is the instrument ListView. The selected count updates the status text and
        /// enables offloading, and the selected rows are copied into _selectedLisstFiles.
        /// </summary>
        public void LisstFileSelectionChanged(Object sender)
        {
            ListView files = sender as ListView;
            
            int selectedCount = files.SelectedItems.Count;
            _displayedData.FilesFoundOrSelectedText = _numFilesFound + "; " + selectedCount.ToString() + " " + Global.GetString("FileOffload_Selected");
            _displayedData.CanOffload = selectedCount > 0;

            _selectedLisstFiles = files.SelectedItems.Cast<FileStats>().ToList();
        }

        /// <summary>
        /// Asks for a name and creates that subfolder in the current folder, then refreshes the
        /// pane. An existing name or a missing current folder only shows a warning.
        /// </summary>
        public void CreateNewFolder()
        {
            if (Directory.Exists(currentDir))
            {
                Helpers.TextInputDialog dialog = new Helpers.TextInputDialog();
                dialog.Owner = Application.Current.MainWindow;
                dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                dialog.Question.Content = Global.GetString("FileOffload_NewFolderText");
                dialog.Title = Global.GetString("FileOffload_NewFolderTitle");
                dialog.ShowDialog();
                if (dialog.DialogResult == true && !string.IsNullOrEmpty(dialog.Answer))
                {
                    string dir = Path.Combine(currentDir, dialog.Answer);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                        updateDir(currentDir);
                    }
                    else
                    {
                        MessageBox.Show(Global.GetString("FileOffload_FolderExistsText"), Global.GetString("FileOffload_FolderExistsTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);                        
                    }
                }
            }
            else
                MessageBox.Show(Global.GetString("FileOffload_DirDoesNotExistText"), Global.GetString("FileOffload_DirDoesNotExistTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Clicking the same header as last time flips the direction; a different header starts
        /// ascending. The sort key is the column binding's path, or the header text when the column
        /// has no binding.
        /// </summary>
        public void FilesListViewHeaderClicked(RoutedEventArgs e)
        {

            if (e.OriginalSource is GridViewColumnHeader headerClicked &&
                headerClicked.Role != GridViewColumnHeaderRole.Padding)
            {
                ListSortDirection direction;
                if (headerClicked != _lastHeaderClicked[0])
                {
                    direction = ListSortDirection.Ascending;
                }
                else
                {
                    if (_lastDirection[0] == ListSortDirection.Ascending)
                    {
                        direction = ListSortDirection.Descending;
                    }
                    else
                    {
                        direction = ListSortDirection.Ascending;
                    }
                }

                var columnBinding = headerClicked.Column.DisplayMemberBinding as Binding;
                var sortBy = columnBinding?.Path.Path ?? headerClicked.Column.Header as string;

                SortLISSTFiles(sortBy, direction);

                _lastHeaderClicked[0] = headerClicked;
                _lastDirection[0] = direction;
            }

        }

        /// <summary>
        /// Sorts by clearing and refilling the same collection, so views bound to LISSTDataFiles
        /// keep their binding. An unknown column leaves the order unchanged.
        /// </summary>
        private void SortLISSTFiles(string columnName, ListSortDirection direction)
        {

            ObservableCollection<FileStats> theSortedFiles = new ObservableCollection<FileStats>(_displayedData.LISSTDataFiles);

            switch (columnName)
            {
                case ("Name"):
                    theSortedFiles = new ObservableCollection<FileStats>(from p in _displayedData.LISSTDataFiles orderby p.Name select p);
                    break;
                // Sizes are zero-padded to 15 characters so that a string sort orders them by
                // number, then the padding is stripped, keeping one digit of a size of "0".
                case ("Size"):              
                    // For example, "5" and "12" become 14 and 13 zeros followed by their digits,
                    // so "5" sorts first; without the padding, "12" would come before "5".
                    foreach (var p in _displayedData.LISSTDataFiles)
                        p.Size = p.Size.PadLeft(15, '0');
                    theSortedFiles = new ObservableCollection<FileStats>(from p in _displayedData.LISSTDataFiles orderby p.Size select p);
                    foreach (var p in theSortedFiles) //remove leading zeroes
                        p.Size = p.Size.TrimStart('0').PadLeft(1, '0');
                    break;
                case ("Date"):
                    // Dates are sorted by time, read in the two forms the offload accepts; any other
                    // text sorts first.
                    theSortedFiles = new ObservableCollection<FileStats>(_displayedData.LISSTDataFiles.OrderBy(p =>
                        DateTime.TryParseExact(p.Date.ToUpper(), new[] { "MM-dd-yy h:mmt", "yyyy-MM-dd HH:mm:ss" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date) ? date : DateTime.MinValue));
                    break;
                default:
                    return;
            }

            // Descending order is the reverse of the ascending result.
            if (direction == ListSortDirection.Descending)
                theSortedFiles = new ObservableCollection<FileStats>(theSortedFiles.Reverse());

            _displayedData.LISSTDataFiles.Clear();
            foreach (var p in theSortedFiles)
                _displayedData.LISSTDataFiles.Add(p);

        }

        public void Files_Local_Header_Click(RoutedEventArgs e)
        {
        }

    }
}
