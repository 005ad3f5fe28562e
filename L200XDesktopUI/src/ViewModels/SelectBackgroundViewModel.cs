/*
 * Dialog view model for choosing which background scatter detector counts to use: the current
 * RBN-file background, one raw data record, or a BGT file read from disk. LoadDataDisplay must run
 * first. It builds a 36-category detector plot, draws the factory and current backgrounds as
 * stair-step lines, stores the records and the tau sparkline, and takes an initial snapshot.
 * Changing SelectedSample on the display model raises PropertyChanged, which calls
 * UpdateSelectedPoint to refresh the columns and the sparkline marker. Each selection button
 * replaces the single black selection series and sets the pending choice, its type and its label.
 * Only AcceptSelectionButton copies the pending choice to SelectedBackground and snapshots again,
 * and LoadSavedState brings back the last snapshot.
 */
using Caliburn.Micro;
using L200XDesktopUI.Models;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace L200XDesktopUI.ViewModels
{
    public class SelectBackgroundViewModel : Screen
    {
        /// <summary>
        /// The one black stair-step line for the chosen data record or BGT file; each new selection
        /// removes the previous one from the plot before adding its own.
        /// </summary>
        private StairStepSeries backgroundSelectionSeries;
        private StairStepSeries currentBackgroundSeries;
        private ITextFileReader _textFileReader;
        /// <summary>
        /// Background passed in as current to LoadDataDisplay; SelectRBNFileBackground makes it the
        /// pending choice again.
        /// </summary>
        private L200XBackgroundScatterModel RBNFileBackground;
        /// <summary>
        /// Pending choice that becomes SelectedBackground only when AcceptSelectionButton runs.
        /// </summary>
        private L200XBackgroundScatterModel UnsavedBackgroundSelection;
        private double _effectivePathlength_mm;
        /// <summary>
        /// Set false on each view load and true on accept, so it reads true only if the user
        /// accepted during the current showing.
        /// </summary>
        public bool BackgroundAccepted;
        public List<L200XRawDataModel> RawDataRecords { get; set; }
        public L200XBackgroundScatterModel SelectedBackground { get; set; }
        public BackgroundType BackgroundSelectionType { get; set; }
        public SelectBackgroundDisplayModel DisplayedData { get; set; } = new SelectBackgroundDisplayModel();
        /// <summary>
        /// Starts as the bare RBN-file label; each selection replaces it with a name and a
        /// date/time on two lines.
        /// </summary>
        public string BackgroundString { get; set; } = Global.GetString("ProcessFiles_RBNFile");

        public SelectBackgroundViewModel(ITextFileReader textFileReader)
        {
            _textFileReader = textFileReader;
        }

        public void LoadDataDisplay(double EffectivePathlength_mm, List<L200XRawDataModel> dataRecords, double[] tau, L200XBackgroundScatterModel currentBackground, L200XBackgroundScatterModel factoryBackground)
        {
            // Kept for ConvertDataRecordToBackground, which copies it into backgrounds built from
            // data records.
            _effectivePathlength_mm = EffectivePathlength_mm;
            DisplayedData.Sparkline.LineSeriesData = tau;
            DisplayedData.NumberOfSamples = dataRecords.Count;
            RBNFileBackground = currentBackground;
            UnsavedBackgroundSelection = RBNFileBackground;
            RawDataRecords = dataRecords;
            // Sample changes on the display model reach UpdateSelectedPoint only through this
            // handler.
            DisplayedData.PropertyChanged += OnDisplayedDataChanged;

            // Configure axes of detector counts plot
            var detectorLabels = new string[36];
            // Only detectors 1, 18 and 36 get labels; the other 33 entries stay null, so those
            // categories show no text.
            detectorLabels[0] = "1";
            detectorLabels[17] = "18";
            detectorLabels[35] = "36";
            DisplayedData.BackgroundPlot.Axes.Add(new CategoryAxis
            {
                Title = Global.GetString("SelectBackground_DetectorNumber"),
                GapWidth = 0,
                FontSize = 16,
                ItemsSource = detectorLabels,
                IsPanEnabled = false,
                IsZoomEnabled = false
            });
            // Hidden at first; the first click of SelectCurrentRecordButton only makes it visible.
            DisplayedData.RingColumnSeries = new ColumnSeries() { ColumnWidth = 1, FillColor = OxyColors.LightSkyBlue, Title = Global.GetString("SelectBackground_RingDetectorCounts"), IsVisible = false };
            DisplayedData.BackgroundPlot.Series.Add(DisplayedData.RingColumnSeries);
            DisplayedData.BackgroundPlot.Axes.Add(new LinearAxis
            {
                Title = Global.GetString("SelectBackground_DetectorSignal"),
                FontSize = 16,
                IsPanEnabled = false,
                IsZoomEnabled = false

            });

            // Add factory background and RBN current background to plot
            var factoryBackgroundSeries = new StairStepSeries() { Color = OxyColors.Red, Title = Global.GetString("SelectBackground_FactoryBackground") };
            DisplayedData.BackgroundPlot.Series.Add(factoryBackgroundSeries);
            var tempDateTime = currentBackground.ToDateTime();
            this.currentBackgroundSeries = new StairStepSeries()
            {
                Color = OxyColors.Blue,
                Title = Global.GetString("SelectBackground_RBNBackground") + " \n (" + Global.DateTimeToString(tempDateTime, null) + ")",
                LineStyle = LineStyle.Dot,
                VerticalLineStyle = LineStyle.Dot
            };
            DisplayedData.BackgroundPlot.Series.Add(currentBackgroundSeries);
            DisplayedData.BackgroundPlot.LegendFontSize = 12;
            DisplayedData.BackgroundPlot.LegendPosition = LegendPosition.TopLeft;
            DisplayedData.BackgroundPlot.LegendLineSpacing = 6;

            // Both backgrounds must have at least one detector count, because
            // UpdateStairStepSeries reads the last element.
            UpdateStairStepSeries(factoryBackgroundSeries, factoryBackground.DetectorCounts);
            UpdateStairStepSeries(currentBackgroundSeries, currentBackground.DetectorCounts);
            var line = new LineSeries
            {
                Color = OxyColors.Red,
                StrokeThickness = 1.5,
                MarkerType = MarkerType.Circle,
                MarkerFill = OxyColors.Red,
                MarkerSize = 5,
                CanTrackerInterpolatePoints = false
            };
            DisplayedData.Sparkline.Series.Add(line);
            // Shows sample 1, so dataRecords must hold at least one record, or the index 0 lookup
            // in UpdateSelectedPoint fails.
            UpdateSelectedPoint(1);
            // Snapshot of the initial display, which LoadSavedState returns to if nothing is
            // accepted.
            SaveState();
        }

        /// <summary>
        /// Draws one flat step per detector, centred on its category: value i runs from i - 0.5 to
        /// i + 0.5. A stair-step line only draws a step between two points, so a last point repeats
        /// the final value to close the last step. For [5, 7, 9] the points are (-0.5, 5), (0.5,
        /// 7), (1.5, 9) and (2.5, 9). An empty array makes values[-1] fail.
        /// </summary>
        private void UpdateStairStepSeries(StairStepSeries series, double[] values)
        {
            series.Points.Clear();
            for (var i = 0; i < values.Length; i++)
                series.Points.Add(new DataPoint(i - 0.5, values[i]));

            series.Points.Add(new DataPoint(values.Length - 0.5, values[values.Length - 1]));
        }

        private void OnDisplayedDataChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reacts only to SelectedSample; all other display-model properties are ignored here.
            if (e.PropertyName.Equals(nameof(DisplayedData.SelectedSample)))
                UpdateSelectedPoint(DisplayedData.SelectedSample);
        }

        /// <summary>
        /// sampleNumber is 1-based, so sample 1 reads RawDataRecords[0] and sparkline point 0.
        /// </summary>
        private void UpdateSelectedPoint(int sampleNumber)
        {
            // Update displayed detector counts
            DisplayedData.RingColumnSeries.ItemsSource = RawDataRecords[sampleNumber - 1].DetectorCounts.Select(p => new ColumnItem(p, -1)).ToList();
            DisplayedData.BackgroundPlot.InvalidatePlot(true);

            // Ignore setting marker point if default display (with no file loaded)
            if (DisplayedData.Sparkline.Series.Count > 1)
            {
                // SelectedTau holds 100 times the plotted Y and is divided back for the marker so
                // the marker sits on the curve. For example, Y = 0.42 at sample 1 gives
                // SelectedTau 42 and a marker at (0, 0.42).
                DisplayedData.SelectedTau = ((DisplayedData.Sparkline.Series[0] as LineSeries).Points[sampleNumber - 1].Y * 100);
                (DisplayedData.Sparkline.Series[1] as LineSeries).Points.Clear();
                (DisplayedData.Sparkline.Series[1] as LineSeries).Points.Add(new DataPoint(sampleNumber - 1, DisplayedData.SelectedTau / 100));

                var tempDateTime = RawDataRecords[sampleNumber - 1].ToDateTime();
                DisplayedData.RingColumnSeries.Title = " " + Global.GetString("SelectBackground_RingDetectorCounts") + " \n  (" + Global.DateTimeToString(tempDateTime, null) + ")";
                DisplayedData.BackgroundPlot.LegendLineSpacing = 6;    // Force legend to adjust spacing
                DisplayedData.Sparkline.InvalidatePlot(true);
            }
        }

        // Executed when 'Use Selected Data Record' button is clicked.
        public void SelectCurrentRecordButton()
        {
            if (!DisplayedData.RingColumnSeries.IsVisible)
            {
                DisplayedData.RingColumnSeries.IsVisible = true;
                DisplayedData.InSituBackgroundVisiblity = true;

                DisplayedData.BackgroundPlot.InvalidatePlot(true);
                return;
            }

            // If a data record has previously been selected, then delete entry from plot
            if (backgroundSelectionSeries != null)
                DisplayedData.BackgroundPlot.Series.Remove(backgroundSelectionSeries);


            // Insert new entry into plot and list
            var tempDateTime = RawDataRecords[DisplayedData.SelectedSample - 1].ToDateTime();
            backgroundSelectionSeries = new StairStepSeries()
            {
                Color = OxyColors.Black,
                Title = Global.GetString("SelectBackground_DataRecord") + " \n (" + Global.DateTimeToString(tempDateTime, null) + ")",
                LineStyle = LineStyle.Solid,
                VerticalLineStyle = LineStyle.Solid
            };
            DisplayedData.BackgroundPlot.Series.Add(backgroundSelectionSeries);
            DisplayedData.BackgroundPlot.LegendFontSize = 12;
            DisplayedData.BackgroundPlot.LegendPosition = LegendPosition.TopLeft;
            DisplayedData.BackgroundPlot.LegendLineSpacing = 2;

            // Uses the same 1-based SelectedSample as UpdateSelectedPoint, so the black line
            // matches the blue columns.
            UpdateStairStepSeries(backgroundSelectionSeries, RawDataRecords[DisplayedData.SelectedSample - 1].DetectorCounts);
            DisplayedData.BackgroundPlot.LegendLineSpacing = 6;    // Force legend to adjust spacing
            DisplayedData.BackgroundPlot.InvalidatePlot(true);
            // Hides the RBN-file indicator, since the pending choice no longer comes from the RBN
            // file.
            DisplayedData.FileBackgroundSelectedVisibility = false;

            // The record is converted with the pathlength stored by LoadDataDisplay rather than
            // one from the record.
            UnsavedBackgroundSelection = ConvertDataRecordToBackground(RawDataRecords[DisplayedData.SelectedSample - 1]);
            BackgroundSelectionType = BackgroundType.DataRecord;
            BackgroundString = Global.GetString("SelectBackground_DataRecord") + "\n" + Global.DateTimeToString(tempDateTime, null);
        }

        /// <summary>
        /// Executed when 'Use BGR File' button is clicked.
        /// </summary>
        public void SelectRBNFileBackground()
        {
            // If a data record has previously been selected, then delete entry from plot
            if (backgroundSelectionSeries != null)
                DisplayedData.BackgroundPlot.Series.Remove(backgroundSelectionSeries);

            DisplayedData.BackgroundPlot.LegendLineSpacing = 6;    // Force legend to adjust spacing
            DisplayedData.BackgroundPlot.InvalidatePlot(true);
            DisplayedData.FileBackgroundSelectedVisibility = true;

            UnsavedBackgroundSelection = RBNFileBackground;
            BackgroundSelectionType = BackgroundType.RBNFile;
            var tempDateTime = RBNFileBackground.ToDateTime();
            BackgroundString = Global.GetString("ProcessFiles_RBNFile") + "\n" + Global.DateTimeToString(tempDateTime, null);
        }

        /// <summary>
        /// Executed when 'Browse Background' button is clicked.
        /// </summary>
        public void LoadBGTButton()
        {
            if (BrowseForBGTFile(out var BGTFileName))
            {
                var bgtData = _textFileReader.ReadBGTFile(BGTFileName);

                // If a data record has previously been selected, then delete entry from plot
                if (backgroundSelectionSeries != null)
                    DisplayedData.BackgroundPlot.Series.Remove(backgroundSelectionSeries);

                var tempDateTime = bgtData.ToDateTime();
                backgroundSelectionSeries = new StairStepSeries()
                {
                    Color = OxyColors.Black,
                    Title = Path.GetFileName(BGTFileName) + " \n (" + Global.DateTimeToString(tempDateTime, null) + ")",
                    LineStyle = LineStyle.Solid,
                    VerticalLineStyle = LineStyle.Solid
                };
                DisplayedData.BackgroundPlot.Series.Add(backgroundSelectionSeries);
                DisplayedData.BackgroundPlot.LegendFontSize = 12;
                DisplayedData.BackgroundPlot.LegendPosition = LegendPosition.TopLeft;
                DisplayedData.BackgroundPlot.LegendLineSpacing = 2; // Reset to smaller line spacing

                UpdateStairStepSeries(backgroundSelectionSeries, bgtData.DetectorCounts);
                DisplayedData.BackgroundPlot.LegendLineSpacing = 6;    // Force legend to adjust spacing
                DisplayedData.BackgroundPlot.InvalidatePlot(true);
                DisplayedData.FileBackgroundSelectedVisibility = false;
                // The object returned by the reader becomes the pending choice as is, without
                // going through ConvertDataRecordToBackground.
                UnsavedBackgroundSelection = bgtData;
                BackgroundSelectionType = BackgroundType.BGTFile;
                BackgroundString = Path.GetFileName(BGTFileName) + "\n" + Global.DateTimeToString(tempDateTime, null);
            }
        }

        /// <summary>
        /// Returns true only when the dialog was confirmed and the extension is .BGT in any letter
        /// case: "scan.bgt" becomes ".BGT" and passes. Because the "All files" filter allows any
        /// file, other extensions are rejected here with a message box. fileName is assigned even
        /// on cancel, so callers must check the return value.
        /// </summary>
        private bool BrowseForBGTFile(out string fileName)
        {
            var retVal = false;
            var openFileDialog = new OpenFileDialog
            {
                Multiselect = false,
                Filter = Global.GetString("ProcessBatchFiles_200XBackgroundFiles") + "(*.BGT)|*.BGT|All files (*.*)|*.*"
            };

            var result = openFileDialog.ShowDialog();
            fileName = openFileDialog.FileName;
            if (result == true)
            {
                if (Path.GetExtension(fileName).ToUpper().Equals(".BGT"))
                    retVal = true;
                else
                    MessageBox.Show(Global.GetString("MainWindow_InvalidFileMsgBoxText"), Global.GetString("MainWindow_InvalidFileMsgBoxTitle"), MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            return retVal;
        }

        /// <summary>
        /// Commits the pending choice, then snapshots so a later LoadSavedState returns to this
        /// accepted state rather than the one from LoadDataDisplay.
        /// </summary>
        public void AcceptSelectionButton()
        {
            SelectedBackground = UnsavedBackgroundSelection;
            BackgroundAccepted = true;
            SaveState();
            TryClose();
        }

        /// <summary>
        /// Closes without touching SelectedBackground or the snapshot, so the last accepted or
        /// initial state stays saved.
        /// </summary>
        public void CancelButton()
        {
            TryClose();
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            BackgroundAccepted = false;
        }

        /// <summary>
        /// Builds a background from one raw record field by field. DetectorCounts is an array
        /// assignment, so the new background and the record share the same array.
        /// </summary>
        private L200XBackgroundScatterModel ConvertDataRecordToBackground(L200XRawDataModel record)
        {
            return new L200XBackgroundScatterModel
            {
                DetectorCounts = record.DetectorCounts,
                TransmittedPower = record.TransmittedPower,
                SupplyVoltage = record.SupplyVoltage,
                AnalogInput1 = record.AnalogInput1,
                ReferencePower = record.ReferencePower,
                Depth = record.Depth,
                Temperature = record.Temperature,
                Year = record.Year,
                Month = record.Month,
                Day = record.Day,
                Hour = record.Hour,
                Minute = record.Minute,
                Second = record.Second,
                AnalogInput2 = record.AnalogInput2,
                EstimatedMeanDiameter = record.EstimatedMeanDiameter,
                EffectivePathlength_mm = _effectivePathlength_mm,
                Humidity = record.Humidity,
                AccelerometerX = record.AccelerometerX,
                AccelerometerY = record.AccelerometerY,
                AccelerometerZ = record.AccelerometerZ,
                RawPressure_msw = record.RawPressure_msw,
                RawPressure_lsw = record.RawPressure_lsw,
                AmbientLight = record.AmbientLight
            };
        }

        /// <summary>
        /// Snapshot written by SaveState and read by LoadSavedState; it starts as an empty display
        /// model until the first SaveState.
        /// </summary>
        private SelectBackgroundDisplayModel savedDisplayedData = new SelectBackgroundDisplayModel();
        private StairStepSeries savedCurrentBackgroundSeries;
        private BackgroundType savedBackgroundSelectionType;
        private string savedBackgroundString;
        private L200XBackgroundScatterModel savedUnsavedBackgroundSelection;

        /// <summary>
        /// Stores references to the plot objects, not copies, and the pending background choice.
        /// The date/time fields are not part of this state.
        /// </summary>
        private void SaveState()
        {
            savedDisplayedData.BackgroundPlot = DisplayedData.BackgroundPlot;
            savedDisplayedData.Sparkline = DisplayedData.Sparkline;
            savedDisplayedData.RingColumnSeries= DisplayedData.RingColumnSeries;
            savedDisplayedData.MinTextBox= DisplayedData.MinTextBox;
            savedDisplayedData.MaxTextBox= DisplayedData.MaxTextBox;
            savedDisplayedData.SelectedSample= DisplayedData.SelectedSample;
            savedDisplayedData.SelectedTau= DisplayedData.SelectedTau;
            savedDisplayedData.FileBackgroundSelectedVisibility= DisplayedData.FileBackgroundSelectedVisibility;
            savedDisplayedData.InSituBackgroundVisiblity= DisplayedData.InSituBackgroundVisiblity;
            savedCurrentBackgroundSeries= currentBackgroundSeries;
            savedBackgroundString = BackgroundString;
            savedBackgroundSelectionType = BackgroundSelectionType;
            savedUnsavedBackgroundSelection = UnsavedBackgroundSelection;
        }
        
        /// <summary>
        /// Puts the display values, the pending choice, its type and its label back to the last
        /// SaveState. Because the plot objects were saved by reference, assigning them back
        /// restores which objects are shown, not what they held at snapshot time.
        /// </summary>
        public void LoadSavedState()
        {
            DisplayedData.BackgroundPlot = savedDisplayedData.BackgroundPlot;
            DisplayedData.Sparkline = savedDisplayedData.Sparkline;
            DisplayedData.RingColumnSeries= savedDisplayedData.RingColumnSeries;
            DisplayedData.MinTextBox= savedDisplayedData.MinTextBox;
            DisplayedData.MaxTextBox= savedDisplayedData.MaxTextBox;
            DisplayedData.SelectedSample= savedDisplayedData.SelectedSample;
            DisplayedData.SelectedTau= savedDisplayedData.SelectedTau;
            DisplayedData.FileBackgroundSelectedVisibility= savedDisplayedData.FileBackgroundSelectedVisibility;
            // The column series is shared with the saved state, so its visibility is set back from
            // the saved panel visibility, and the panel and the columns always agree.
            DisplayedData.InSituBackgroundVisiblity = savedDisplayedData.InSituBackgroundVisiblity;
            DisplayedData.RingColumnSeries.IsVisible = DisplayedData.InSituBackgroundVisiblity;
            // Restores the reference to the blue RBN series object as saved; the plot's series
            // list itself is not rebuilt here.
            currentBackgroundSeries = savedCurrentBackgroundSeries;
            BackgroundString = savedBackgroundString;
            BackgroundSelectionType = savedBackgroundSelectionType;
            // Only the pending choice is restored; SelectedBackground and BackgroundAccepted keep
            // their current values.
            UnsavedBackgroundSelection = savedUnsavedBackgroundSelection;
        }
    }
}
