/*
 * Builds a confirmation window that shows the instrument's sampling schedule, start and stop
 * conditions, accessories and current background before a sampling program starts. The constructor
 * fills every label from the status model and the background record. It marks the background date
 * red with a warning when the background's effective pathlength differs from the status's, or when
 * the background is more than six hours old. The Start and Cancel buttons set StartProgramSelected
 * and close the window, and callers read the choice afterwards through that field or
 * StartButtonClicked.
 */
using L200XLibrary;
using L200XLibrary.Models;
using System;
using System.Windows;

namespace L200XDesktopUI.Helpers
{
    /// <summary>
    /// Interaction logic for StartSamplingProgramConfirmation.xaml
    /// </summary>
    public partial class StartSamplingProgramConfirmation : Window
    {
        public bool StartProgramSelected = false;

        public StartSamplingProgramConfirmation(L200XStatusModel status, L200XBackgroundScatterModel currentBackground)
        {
            InitializeComponent();

            SamplingScheduleLabel.Content = GenerateSampleScheduleString(status);
            // The start line joins the start condition text, a separator, the auto-start label and
            // ON or OFF.
            StartConditionLabel.Content = GenerateStartConditionString(status) + ";     " + Global.GetString("StatusBarConnected_AutoStart") + " " + (status.AutoStart ? Global.GetString("StatusBarConnected_ON") : Global.GetString("StatusBarConnected_OFF"));
            StopConditionLabel.Content = GenerateStopConditionString(status);
            AccessoriesLabel.Content = GenerateAccessoriesString(status);
            var backgroundDateTime = currentBackground.ToDateTime();
            BackgroundDateLabel.Content = Global.DateTimeToString(backgroundDateTime);
            // The pathlength mismatch is checked before age, so a mismatched background gets only
            // the pathlength warning even when it is also old.
            if (status.EffectivePathlength_mm != currentBackground.EffectivePathlength_mm)
            {
                BackgroundDateLabel.Foreground = System.Windows.Media.Brushes.Red;
                // Example: a status pathlength of 20 mm against a background of 10 mm means the
                // background is shorter, so the short-pathlength text is shown.
                if(status.EffectivePathlength_mm > currentBackground.EffectivePathlength_mm)
                {
                    BackgroundWarningLabel.Text = Global.GetString("SampleProgramConfirm_ShortBackgroundPathlength");
                }
                else
                {
                    BackgroundWarningLabel.Text = Global.GetString("SampleProgramConfirm_LongBackgroundPathlength");
                }
            }
            else if((DateTime.Now - backgroundDateTime).TotalHours > 6)
            {
                BackgroundDateLabel.Foreground = System.Windows.Media.Brushes.Red;
                BackgroundWarningLabel.Text = Global.GetString("SampleProgramConfirm_OldBackgroundText");
            }
            else
            {
                // A matching, recent background resets the colour to black and clears the warning.
                BackgroundDateLabel.Foreground = System.Windows.Media.Brushes.Black;
                BackgroundWarningLabel.Text = "";
            }
        }

        private string GenerateSampleScheduleString(L200XStatusModel status)
        {
            var sampleScheduleString = "";
            // Only FixedRate and Burst are handled, and any other mode returns an empty string.
            switch (status.SampleMode)
            {
                case SamplingModeType.FixedRate:
                    sampleScheduleString = string.Format(Global.GetString("StatusBarConnected_FixedRate"), status.SampleInterval);
                    break;
                case SamplingModeType.Burst:
                    sampleScheduleString = string.Format(Global.GetString("StatusBarConnected_Burst"), status.SamplesPerBurst, status.BurstInterval);
                    break;
            }
            return sampleScheduleString;
        }

        private string GenerateStartConditionString(L200XStatusModel status)
        {
            var startConditionString = "";

            // Depth and Delay put StartConditionData into a localised template, Switch and Digital
            // use fixed text, and unlisted values return an empty string.
            switch (status.StartCondition)
            {
                case StartConditionType.Depth:
                    startConditionString = string.Format(Global.GetString("StatusBarConnected_StartCondition_1"), status.StartConditionData);
                    break;
                case StartConditionType.Time:
                    // Time shows StartConditionData as it is, with no localised template.
                    startConditionString = status.StartConditionData;
                    break;
                case StartConditionType.Switch:
                    startConditionString = Global.GetString("StatusBarConnected_StartCondition_3");
                    break;
                case StartConditionType.Digital:
                    startConditionString = Global.GetString("StatusBarConnected_StartCondition_4");
                    break;
                case StartConditionType.Delay:
                    startConditionString = string.Format(Global.GetString("StatusBarConnected_StartCondition_5"), status.StartConditionData);
                    break;
            }
            return startConditionString;
        }

        private string GenerateStopConditionString(L200XStatusModel status)
        {
            var stopConditionString = "";
            // Depth and SampleNumber format StopConditionData into templates, the other listed
            // cases use fixed text, and unlisted values give an empty string.
            switch (status.StopCondition)
            {
                case StopConditionType.Depth:
                    stopConditionString = string.Format(Global.GetString("StatusBarConnected_StopCondition_1"), status.StopConditionData);
                    break;
                case StopConditionType.Time:
                    // Time shows StopConditionData as it is, with no localised template.
                    stopConditionString = status.StopConditionData;
                    break;
                case StopConditionType.SampleNumber:
                    stopConditionString = string.Format(Global.GetString("StatusBarConnected_StopCondition_5"), status.StopConditionData);
                    break;
                case StopConditionType.Switch:
                    stopConditionString = Global.GetString("StatusBarConnected_StopCondition_3");
                    break;
                case StopConditionType.Digital:
                    stopConditionString = Global.GetString("StatusBarConnected_StopCondition_4");
                    break;
                case StopConditionType.MaxMemBatt:
                    stopConditionString = Global.GetString("StatusBarConnected_StopCondition_6");
                    break;
                case StopConditionType.Command:
                    stopConditionString = Global.GetString("StatusBarConnected_StopCondition_7");
                    break;
            }

            return stopConditionString;
        }

        private string GenerateAccessoriesString(L200XStatusModel status)
        {
            var accessoriesString = "";

            // PRM takes precedence: any difference between the effective and full pathlength
            // reports PRM whatever BioBlock says, and only equal pathlengths let BioBlock choose.
            if (status.EffectivePathlength_mm != status.FullPathlength_mm)
            {
                accessoriesString = Global.GetString("StatusBarConnected_Accessory_PRM");
            }
            else
            {
                if (status.BioBlock)
                {
                    accessoriesString = Global.GetString("StatusBarConnected_Accessory_BioBlock");
                }
                else
                {
                    accessoriesString = Global.GetString("StatusBarConnected_Accessory_None");
                }
            }
            return accessoriesString;
        }


        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            // The flag is set before Close, so it already holds when the caller resumes after the
            // window closes.
            StartProgramSelected = true;
            Close();
        }

        /// <summary>
        /// Returns the same value as the public StartProgramSelected field.
        /// </summary>
        public bool StartButtonClicked()
        {
            return StartProgramSelected;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancel sets the flag to false explicitly, even though it starts as false.
            StartProgramSelected = false;
            Close();
        }
    }
}
