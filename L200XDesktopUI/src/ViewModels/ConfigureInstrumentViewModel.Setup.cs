/*
 * Builds one ConfigurationParameter for each instrument setting, tied to the programmer method
 * that sends it, and registers them in ConfigParams under their upload names. It then attaches the
 * change handlers that check timing limits, refresh the section headers, track unsaved changes and
 * recompute battery estimates. It sets the battery derating percentages and, last, fills the
 * values from the connected instrument or from the default configuration.
 */
using System;
using System.ComponentModel;
using L200XDesktopUI.Models;
using L200XLibrary;
using L200XLibrary.Models;
using L200XLibrary.Utilities;

namespace L200XDesktopUI.ViewModels
{
    public partial class ConfigureInstrumentViewModel
    {
        /// <summary>
        /// Each parameter only keeps its setter here. Nothing is sent until UploadParameter runs,
        /// and then only for values that differ from the last one read or sent, unless the upload
        /// is forced.
        /// </summary>
        private void SetupInitialData()
        {
            //Sampling Schedule
            SamplingMode = new ConfigurationParameter<SamplingModeType>(_instrumentProgrammer.SetSamplingMode);
            SampleAverage = new ConfigurationParameter<int>(_instrumentProgrammer.SetSampleAverage);
            SampleInterval = new ConfigurationParameter<int>(_instrumentProgrammer.SetSampleInterval);
            SamplesPerBurst = new ConfigurationParameter<int>(_instrumentProgrammer.SetSamplesPerBurst);
            BurstInterval = new ConfigurationParameter<int>(_instrumentProgrammer.SetBurstInterval);

            //Start / Stop Conditions
            StartCondition = new ConfigurationParameter<StartConditionType>(_instrumentProgrammer.SetStartCondition);
            // Depth and delay both upload through SetStartConditionData. Each one sends only when
            // it has changed, so the instrument gets whichever changed, and both in ConfigParams
            // order if both did.
            StartConditionDepth = new ConfigurationParameter<int>(_instrumentProgrammer.SetStartConditionData);
            // Nullable, so an unset date is a valid value. EqualityComparer treats two nulls as
            // equal, so a date that stays unset does not count as a change.
            StartConditionDateValue = new ConfigurationParameter<DateTime?>(_instrumentProgrammer.SetStartConditionDate);
            StartConditionDelayMinutes = new ConfigurationParameter<int>(_instrumentProgrammer.SetStartConditionData);
            StopCondition = new ConfigurationParameter<StopConditionType>(_instrumentProgrammer.SetStopCondition);
            // Depth and sample count share SetStopConditionData, in the same way as the start
            // condition data.
            StopConditionDepth = new ConfigurationParameter<int>(_instrumentProgrammer.SetStopConditionData);
            StopConditionDateValue = new ConfigurationParameter<DateTime?>(_instrumentProgrammer.SetStopConditionDate);
            StopConditionNumberOfSamples = new ConfigurationParameter<int>(_instrumentProgrammer.SetStopConditionData);
            AutoStart = new ConfigurationParameter<bool>(_instrumentProgrammer.SetAutoStart);

            //Accessories
            Pathlength = new ConfigurationParameter<int>(_instrumentProgrammer.SetPathlength);
            BioBlock = new ConfigurationParameter<bool>(_instrumentProgrammer.SetBioBlock);

            //Data Output
            TransmittedData = new ConfigurationParameter<TransmittedDataType>(_instrumentProgrammer.SetTransmittedData);
            SavePSDFiles = new ConfigurationParameter<bool>(_instrumentProgrammer.SetPSDFileSave);
            InversionModel = new ConfigurationParameter<ParticleInversionType>(_instrumentProgrammer.SetPSDModel);

            //Upload order: each start/stop condition is followed by its data (see UploadConfigurationButton)
            ConfigParams.Add("SamplingMode", SamplingMode);
            ConfigParams.Add("SampleAverage", SampleAverage);
            ConfigParams.Add("SampleInterval", SampleInterval);
            ConfigParams.Add("SamplesPerBurst", SamplesPerBurst);
            ConfigParams.Add("BurstInterval", BurstInterval);
            ConfigParams.Add("StartCondition", StartCondition);
            ConfigParams.Add("StartConditionDepth", StartConditionDepth);
            ConfigParams.Add("StartConditionDateValue", StartConditionDateValue);
            ConfigParams.Add("StartConditionDelayMinutes", StartConditionDelayMinutes);
            ConfigParams.Add("StopCondition", StopCondition);
            ConfigParams.Add("StopConditionDepth", StopConditionDepth);
            ConfigParams.Add("StopConditionDateValue", StopConditionDateValue);
            ConfigParams.Add("StopConditionNumberOfSamples", StopConditionNumberOfSamples);
            ConfigParams.Add("AutoStart", AutoStart);
            ConfigParams.Add("Pathlength", Pathlength);
            ConfigParams.Add("BioBlock", BioBlock);
            ConfigParams.Add("TransmittedData", TransmittedData);
            ConfigParams.Add("SavePSDFiles", SavePSDFiles);
            ConfigParams.Add("InversionModel", InversionModel);

            // Attached before the timing check, so on a SampleAverage change VerifyMaxMAValue runs
            // first. Event handlers run in the order they were added.
            SampleAverage.PropertyChanged += VerifyMaxMAValue;
            // The parameters have different type arguments and no common base, so they are
            // gathered as objects and foreach casts each one to INotifyPropertyChanged.
            // ResetValueChangedFlag also raises PropertyChanged, so these handlers run after a
            // successful upload as well as after edits.
            foreach (INotifyPropertyChanged param in new object[] { SamplingMode, SampleAverage, SampleInterval, SamplesPerBurst, BurstInterval, TransmittedData, SavePSDFiles, InversionModel })
            {
                param.PropertyChanged += VerifySamplingScheduleTiming;
            }
            foreach (INotifyPropertyChanged param in new object[] { SamplingMode, SampleInterval, SamplesPerBurst, BurstInterval })
            {
                param.PropertyChanged += UpdateSamplingScheduleHeader;
            }
            foreach (INotifyPropertyChanged param in new object[] { StartCondition, StartConditionDepth, StartConditionDateValue, StartConditionDelayMinutes, AutoStart })
            {
                param.PropertyChanged += UpdateStartConditionHeader;
            }
            foreach (INotifyPropertyChanged param in new object[] { StopCondition, StopConditionDepth, StopConditionDateValue, StopConditionNumberOfSamples })
            {
                param.PropertyChanged += UpdateStopConditionHeader;
            }
            Pathlength.PropertyChanged += UpdateAccessoryHeader;
            BioBlock.PropertyChanged += UpdateAccessoryHeader;
            TransmittedData.PropertyChanged += UpdateDataOutputHeader;
            SavePSDFiles.PropertyChanged += UpdateDataOutputHeader;
            // Only the parameters registered in ConfigParams get change tracking and battery
            // estimates.
            foreach (INotifyPropertyChanged param in ConfigParams.Values)
            {
                param.PropertyChanged += ConfigurationPropertyChanged;
                param.PropertyChanged += UpdateBatteryLifeEstimates;
            }

            // The defaults are fractions, and multiplying by 100 shows them as percentages, so a
            // factor of 0.8 would appear as 80.
            AlkalineBatteryDeratingFactor = BatteryLifeCalculator.DefaultAlkalineDeratingFactor * 100.0;
            NiMHBatteryDeratingFactor = BatteryLifeCalculator.DefaultNiMHDeratingFactor * 100.0;

            //Read the connected instrument's configuration, else the last one used or the defaults (LISST200X layout)
            _fullPathlength_mm = L200XConfigurationSettings.LISSTInstrumentData[LISSTInstrumentType.L200X].FullPathlength_mm;
            // Loading comes after the handlers are attached, so the values it sets raise
            // PropertyChanged into them and bring the headers and estimates up to date.
            if (DisplayedData.IsInstrumentConnected)
            {
                ReadInstrumentConfiguration();
            }
            else
            {
                SetConfigurationParameters(GetDefaultConfiguration(), true);
            }
        }
    }
}
