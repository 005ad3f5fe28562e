/*
 * Runs instrument updates over a serial port. A small text config lists files to delete on the
 * device, files to upload and a firmware image, and the loader carries these out by writing
 * console commands and sending file data through a YModem object bound to the same port. Two
 * device types are handled differently. PR1 uses forward-slash paths, names the target directory
 * with "yr" and deletes through SQComms.deleteFiles. CF2 uses backslash paths, erases files with
 * ERASE, and uploads to the root before renaming each file into place. Transfers run on a
 * background task while a modal progress window holds the caller, with UI updates sent through the
 * application dispatcher. Progress comes from the YModem BytesTransfered event. Most steps are
 * paced by fixed sleeps, and only the fwload path reads a reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;


namespace AlvaLix
{
    public class FirmwareLoader
    {
        /// <summary>
        /// Built once over the shared port and used for every send. The progress handlers read its
        /// filePosition and fileSize.
        /// </summary>
        YModem ymodem;
        SerialPort port;

        //Constructor
        public FirmwareLoader(SerialPort pPort)
        {
            port = pPort;
            ymodem = new YModem(port);
        }

        /// <summary>
        /// Turns both separator kinds into the device's separator and trims trailing ones. For CF2,
        /// "data/logs/" becomes "data\logs". Any type other than CF2 uses '/'.
        /// </summary>
        public string FormatRemotePath(string remotePath, MicroprocessorType microprocessorType)
        {
            char devicePathSeparator = '/';
            if (microprocessorType == MicroprocessorType.PR1)
                devicePathSeparator = '/';
            else if (microprocessorType == MicroprocessorType.CF2)
                devicePathSeparator = '\\';

            return remotePath.Replace('/', devicePathSeparator).Replace('\\', devicePathSeparator).TrimEnd(devicePathSeparator);
        }

        /// <summary>
        /// Each config line is comma-separated, with a case-insensitive command first:
        /// DELETE,remote path; UPLOAD,local file,remote directory; FIRMWARE,local image. Lines with
        /// any other command are ignored. Returns false only when the config file is missing;
        /// otherwise it returns true once the progress window closes, whatever the outcome.
        /// </summary>
        public bool RunUpdateFromConfigFile(string configFilePath, MicroprocessorType microprocessorType)
        {
            if (!File.Exists(configFilePath))
                return false;

            var lines = System.IO.File.ReadAllLines(configFilePath);

            List<string> filesToDelete = new List<string>();
            List<FileUploadDirectories> filesToUpload = new List<FileUploadDirectories>();

            string firmwarePath = "";
            // Summed while parsing from the local file sizes, and later used as the denominator
            // for the file-upload phase.
            double totalUploadFileSize = 0;

            foreach (string line in lines)
            {
                string[] split = line.Split(',');
                switch (split[0].ToUpper())
                {
                    case "DELETE":
                        {
                            filesToDelete.Add(FormatRemotePath(split[1], microprocessorType));
                            break;
                        }
                    case "UPLOAD":
                        {
                            string sourcePath;
                            // Relative local paths are resolved against the config file's folder,
                            // so the config can sit beside the files it names.
                            if (IsFullPath(split[1]))
                                sourcePath = split[1];
                            else
                                sourcePath = Path.Combine(Path.GetDirectoryName(configFilePath), split[1]);
                            filesToUpload.Add(new FileUploadDirectories() { Source = sourcePath, Destination = FormatRemotePath(split[2], microprocessorType) });
                            totalUploadFileSize += new FileInfo(sourcePath).Length;
                            break;
                        }
                    case "FIRMWARE":
                        {
                            // A later FIRMWARE line replaces an earlier one; only the last image
                            // is used.
                            if (IsFullPath(split[1]))
                                firmwarePath = split[1];
                            else
                                firmwarePath = Path.Combine(Path.GetDirectoryName(configFilePath), split[1]);
                            break;
                        }
                    default:
                        {
                            continue;
                        }
                }


            }

            //Run Progress Window
            Window progressBarPopup = new Window();
            ProgressBar progressBar = new ProgressBar();
            progressBar.Maximum = 100;
            progressBar.Height = 20;
            progressBar.Width = 400;
            progressBar.VerticalAlignment = VerticalAlignment.Center;
            progressBar.HorizontalAlignment = HorizontalAlignment.Center;

            Label transferCompletionStatus = new Label();
            transferCompletionStatus.FontSize = 18;
            transferCompletionStatus.HorizontalAlignment = HorizontalAlignment.Center;
            transferCompletionStatus.VerticalAlignment = VerticalAlignment.Center;
            transferCompletionStatus.Visibility = Visibility.Hidden;

            Button cancelButton = new Button();
            cancelButton.Width = 50;
            cancelButton.Height = 25;
            cancelButton.Content = "Close";
            cancelButton.VerticalAlignment = VerticalAlignment.Center;
            cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
            cancelButton.Visibility = Visibility.Hidden;
            cancelButton.Click += (s, args) => { progressBarPopup.Close();  };

            Label percentLabel = new Label();
            percentLabel.FontSize = 12;
            percentLabel.Content = "Starting...";
            percentLabel.HorizontalAlignment = HorizontalAlignment.Center;

            StackPanel stackpanel = new StackPanel();
            stackpanel.Orientation = Orientation.Horizontal;
            stackpanel.Margin = new Thickness(5);
            stackpanel.Children.Add(progressBar);
            stackpanel.Children.Add(percentLabel);

            Label currentOperationLabel = new Label();
            currentOperationLabel.FontSize = 14;
            currentOperationLabel.HorizontalAlignment = HorizontalAlignment.Left;
            currentOperationLabel.VerticalAlignment = VerticalAlignment.Bottom;

            Label NoDisconnectLabel = new Label();
            NoDisconnectLabel.Content = "(Do Not Disconnect Instrument)";
            NoDisconnectLabel.FontSize = 14;
            NoDisconnectLabel.HorizontalAlignment = HorizontalAlignment.Center;

            // Row 0 shows the current step, row 1 the bar and percent, and row 2 holds both the
            // Close button and the warning label. The completion status spans rows 0 to 1 and
            // stays hidden until the end.
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            grid.Children.Add(currentOperationLabel);
            Grid.SetRow(currentOperationLabel, 0);
            grid.Children.Add(stackpanel);
            Grid.SetRow(stackpanel, 1);
            grid.Children.Add(cancelButton);
            Grid.SetRow(cancelButton, 2);
            grid.Children.Add(transferCompletionStatus);
            Grid.SetRow(transferCompletionStatus, 0);
            Grid.SetRowSpan(transferCompletionStatus, 2);
            grid.Children.Add(NoDisconnectLabel);
            Grid.SetRow(NoDisconnectLabel, 2);

            progressBarPopup.Height = 160;
            progressBarPopup.Width = 500;
            // With the main window as Owner, CenterOwner places the popup over it and ShowDialog
            // blocks it.
            progressBarPopup.Owner = Application.Current.MainWindow;
            progressBarPopup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            progressBarPopup.Content = grid;
            progressBarPopup.Title = "File Transmission Progress";
            progressBarPopup.ResizeMode = ResizeMode.NoResize;

            //Upload and delete files on another thread, but prevent user from closing this page
            Task.Factory.StartNew(() =>
            {
                // These locals are captured by the progress handler below and are also reset by
                // the task between phases.
                double totalFileTransferSize = 0;
                double totalBytesUploaded = 0;
                double LastFilePosition = 0;
                // Any upload that fails makes the closing message a failure.
                bool updated = true;

                // This handler serves both the firmware upload and the file uploads. Progress is
                // accumulated as the delta of filePosition, so LastFilePosition has to be reset to
                // 0 between files. With a zero total size the ratio becomes NaN or infinity. It is
                // removed once the uploads end.
                EventHandler progress = (o, a) =>
                 {

                     totalBytesUploaded += (ymodem.filePosition - LastFilePosition);
                     LastFilePosition = ymodem.filePosition;

                     // For example, with a total of 2000 bytes and 500 sent, overallRatio is 25
                     // and the label reads "25 %".
                     double overallRatio = totalBytesUploaded / totalFileTransferSize * 100.0;


                     string OverallProgressText = ((int)overallRatio).ToString() + " %";
                     Application.Current.Dispatcher.Invoke(new Action(() =>
                     {

                         progressBar.Value = overallRatio;

                         percentLabel.FontSize = 18;
                         percentLabel.Content = OverallProgressText;

                     }));

                 };
                ymodem.BytesTransfered += progress;

                //Upload firmware
                if (microprocessorType == MicroprocessorType.PR1 && File.Exists(firmwarePath))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        currentOperationLabel.Content = "Uploading Firmware ...";
                        progressBar.Value = 0;
                    }));

                    totalFileTransferSize = new FileInfo(firmwarePath).Length;

                    totalBytesUploaded = 0;
                    updated &= UploadFirmware(firmwarePath);
                    Thread.Sleep(6000); //wait 6 seconds before resuming file deletion on remote
                    port.Write("dd NoDirectory" + "\r"); //If not CF2, need to change to the NoDirectory on remote
                }

                //Delete files from remote
                if (microprocessorType == MicroprocessorType.PR1)
                {
                    //Set delegate to update file deletion progress bar
                    SQComms.numFilesDeleted = (num) =>
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            currentOperationLabel.Content = "Deleting Files ...";
                            float deletingRatio = (float)num / filesToDelete.Count * 100.0f;
                            progressBar.Value = deletingRatio;


                            string OverallProgressText = ((int)deletingRatio).ToString() + " %";
                            percentLabel.FontSize = 18;
                            percentLabel.Content = OverallProgressText;
                        }));
                    };

                    SQComms.deleteFiles(port, filesToDelete.ToArray());
                }
                else if (microprocessorType == MicroprocessorType.CF2)
                {
                    port.Write("xx" + "\r"); //Reboot into updater
                    Thread.Sleep(500);
                    // CF2 deletion sends one ERASE per file with a 500 ms pause. The count rises
                    // before the UI update, so the last file shows 100.
                    int numFileDeleted = 0;
                    foreach (string fileToDelete in filesToDelete)
                    {
                        port.Write("ERASE " + fileToDelete + "\r");
                        numFileDeleted++;
                        Thread.Sleep(500);

                        // Invoke is synchronous, so the lambda reads numFileDeleted before the
                        // loop moves it on.
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            currentOperationLabel.Content = "Deleting Files ...";
                            float deletingRatio = (float)numFileDeleted / filesToDelete.Count * 100.0f;
                            progressBar.Value = deletingRatio;


                            string OverallProgressText = ((int)deletingRatio).ToString() + " %";
                            percentLabel.FontSize = 18;
                            percentLabel.Content = OverallProgressText;
                        }));
                    }

                }

                //upload Files
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    currentOperationLabel.Content = "Uploading Files ...";
                    progressBar.Value = 0;
                    percentLabel.Content = "0 %";
                }));


                // File progress is measured against the combined size of all files. A failed upload
                // is skipped, so the bar may stop short of 100, and the update is reported failed.
                totalFileTransferSize = totalUploadFileSize;
                foreach (FileUploadDirectories fileToUpload in filesToUpload)
                {
                    // Device types other than PR1 and CF2 upload nothing here.
                    if (microprocessorType == MicroprocessorType.PR1)
                        updated &= UploadFile_PR1(fileToUpload.Source, fileToUpload.Destination);
                    else if(microprocessorType == MicroprocessorType.CF2)
                        updated &= UploadFile_CF2(fileToUpload.Source, fileToUpload.Destination);

                    // The next file's filePosition starts again from 0. Without this reset, its
                    // first progress event would give a negative delta.
                    LastFilePosition = 0;
                }
                // Unsubscribed so later sends through the same ymodem no longer update this
                // window.
                ymodem.BytesTransfered -= progress;

                //Reset microprocessor
                if(microprocessorType == MicroprocessorType.CF2)
                    port.Write("app" + "\r");
                else
                    port.Write("reset" + "\r");

                // Replaces the progress widgets with the final status and shows the Close button.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    NoDisconnectLabel.Visibility = Visibility.Hidden;
                    currentOperationLabel.Visibility = Visibility.Collapsed;
                    stackpanel.Visibility = Visibility.Collapsed;
                    transferCompletionStatus.Visibility = Visibility.Visible;
                    cancelButton.Visibility = Visibility.Visible;
                    transferCompletionStatus.Content = updated ? "Update Complete" : "Update Failed";
                }));


            });

            // Blocks the caller until the window closes. The Close button becomes visible only
            // after the task's final step.
            progressBarPopup.ShowDialog();

            return true;
        }

        /// <summary>
        /// Returns false if the local file is missing or the YModem send fails. The 500 ms pause
        /// after "yr" gives the device time to start receiving.
        /// </summary>
        public bool UploadFile_PR1(string filePath, string destinationDirectory)
        {
            if (!File.Exists(filePath))
                return false;

            //Tell device what directory the files are about to be uploaded to.
            port.Write("yr " + destinationDirectory + "\r");
            Thread.Sleep(500);

            if (!ymodem.SendFile(filePath))
                return false;

            return true;
        }

        /// <summary>
        /// The CF2 receiver stores files in the root, so after a 4 s pause the file is renamed into
        /// the destination. For example, "C:\x\cal.dat" with destination "cfg" sends "REN cal.dat
        /// cfg\cal.dat". A true result does not confirm the rename.
        /// </summary>
        public bool UploadFile_CF2(string filePath, string destinationDirectory)
        {
            if (!File.Exists(filePath))
                return false;

            //Upload Directly to remote device
            port.Write("YR" + "\r");
            Thread.Sleep(500);

            if (!ymodem.SendFile(filePath))
                return false;

            Thread.Sleep(4000);
            //Move the file from the root directory on the remote to a different directory on the remote
            var fileName = Path.GetFileName(filePath);
            port.Write("REN " + fileName + " " + destinationDirectory + @"\" + fileName + "\r");
            Thread.Sleep(500);


            return true;
        }
        /// <summary>
        /// Sends a single firmware image with its own progress window. Returns false only when the
        /// image is missing; otherwise it returns true once the window closes, even if the upload
        /// failed.
        /// </summary>
        public bool UploadFirmwareWithProgressBar(string firmwarePath, bool UseFWLoadCommand = false)
        {
            if (!File.Exists(firmwarePath))
                return false;

            Window progressBarPopup = new Window();
            ProgressBar progressBar = new ProgressBar();
            progressBar.Maximum = 100;
            progressBar.Height = 25;
            progressBar.Width = 400;
            progressBar.VerticalAlignment = VerticalAlignment.Center;
            progressBar.HorizontalAlignment = HorizontalAlignment.Center;
            progressBar.Margin = new Thickness(5);

            Label transferCompletionStatus = new Label();
            transferCompletionStatus.FontSize = 18;
            transferCompletionStatus.VerticalAlignment = VerticalAlignment.Top;
            transferCompletionStatus.HorizontalAlignment = HorizontalAlignment.Center;
            transferCompletionStatus.Visibility = Visibility.Hidden;

            Button cancelButton = new Button();
            cancelButton.Width = 50;
            cancelButton.Height = 25;
            cancelButton.Content = "Close";
            cancelButton.VerticalAlignment = VerticalAlignment.Center;
            cancelButton.HorizontalAlignment = HorizontalAlignment.Center;
            cancelButton.Visibility = Visibility.Hidden;
            cancelButton.Click += (s,args) => progressBarPopup.Close();

            Label percentLabel = new Label();
            percentLabel.FontSize = 12;
            percentLabel.Content = "Starting...";
            percentLabel.HorizontalAlignment = HorizontalAlignment.Center;

            StackPanel stackpanel = new StackPanel();
            stackpanel.Orientation = Orientation.Horizontal;
            stackpanel.Margin = new Thickness(5);
            stackpanel.Children.Add(progressBar);
            stackpanel.Children.Add(percentLabel);

            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());

            grid.Children.Add(stackpanel);
            Grid.SetRow(stackpanel, 0);
            grid.Children.Add(cancelButton);
            Grid.SetRow(cancelButton, 1);
            grid.Children.Add(transferCompletionStatus);
            Grid.SetRow(transferCompletionStatus, 0);

            progressBarPopup.Height = 125;
            progressBarPopup.Width = 500;
            progressBarPopup.Owner = Application.Current.MainWindow;
            progressBarPopup.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            progressBarPopup.Content = grid;
            progressBarPopup.Title = "File Transmission Progress";
            progressBarPopup.ResizeMode = ResizeMode.NoResize;

            // The handler is removed once the upload ends. Percent is the position within this
            // single file.
            EventHandler progress = (o, a) =>
            {
                // For example, 512 of 2048 bytes gives 25 %.
                float overallRatio = (float)ymodem.filePosition / ymodem.fileSize * 100.0f;

                string OverallProgressText = ((int)overallRatio).ToString() + " %";

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    progressBar.Value = overallRatio;

                    percentLabel.FontSize = 18;
                    percentLabel.Content = OverallProgressText;
                }));

            };
            ymodem.BytesTransfered += progress;

            Task.Factory.StartNew(() =>
            {

                bool updated = UploadFirmware(firmwarePath, UseFWLoadCommand);
                ymodem.BytesTransfered -= progress;
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    stackpanel.Visibility = Visibility.Collapsed;
                    transferCompletionStatus.Visibility = Visibility.Visible;
                    transferCompletionStatus.Content = updated ? "Update Complete" : "Update Failed";
                    cancelButton.Visibility = Visibility.Visible;
                }));


            });

            progressBarPopup.ShowDialog();

            return true;
        }

        /// <summary>
        /// Puts the device into its loader, either with fwload and the prompt reply or with a reset
        /// followed by ESC. It then selects option 2, sends the image and presses 1 to restart.
        /// Returns false for a missing file, a missing prompt or a failed send.
        /// </summary>
        public bool UploadFirmware(string firmwarePath, bool UseFWLoadCommand = false)
        {
            if (!File.Exists(firmwarePath))
                return false;

            // Clears old input so that ReadTo matches only text that arrives after fwload.
            port.DiscardInBuffer();
            //send reset command
            if (UseFWLoadCommand)
            {
                port.Write("fwload" + "\r");
                // If the prompt never arrives, the device is not in its loader and nothing more is
                // sent.
                try { port.ReadTo("Type SEQUOIA"); Thread.Sleep(1000);  port.Write("SEQUOIA" + "\r"); }
                catch (TimeoutException){ return false; }
            }
            else
            {
                port.Write("reset" + "\r");
                Thread.Sleep(1000);
                port.WriteByte(27); //escape
            }

            // Pause for the loader menu to appear before the "2" keypress.
            Thread.Sleep(3500);

            port.Write("2"); //send keypress 2
            Thread.Sleep(1000);
            if (!ymodem.SendFile(firmwarePath))
                return false;


            // Gives the device time to finish with the image before the restart key.
            Thread.Sleep(4000); 
            port.Write("1"); //keypress 1 to restart


            return true;
        }

        /// <summary>
        /// Pairs a local source file with its formatted remote directory for the upload phase.
        /// </summary>
        private struct FileUploadDirectories
        {
            public string Source;
            public string Destination;
        }


        /// <summary>
        /// True only for non-blank paths with no invalid characters, rooted with more than a bare
        /// separator. So "C:\fw\a.bin" is full, while "\fw\a.bin" and "fw\a.bin" are treated as
        /// relative.
        /// </summary>
        public bool IsFullPath(string path)
        {
            return !string.IsNullOrWhiteSpace(path)
                && path.IndexOfAny(Path.GetInvalidPathChars().ToArray()) == -1
                && Path.IsPathRooted(path)
                && !Path.GetPathRoot(path).Equals(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal);
        }
    }
}
