/*
 * Sets instrument sampling and hardware options over a given connection. Each method writes one
 * setting and returns a bool. Nothing here holds a connection, so every call must pass one in.
 */
namespace L200XLibrary.Interfaces
{
    using System;
    using L200XLibrary.Models;

    public interface IInstrumentProgrammer
    {
        /// <summary>
        /// Starts sampling on the instrument. IInstrumentConnection separately has a
        /// SampleProgramRunning status.
        /// </summary>
        bool RunSampleProgram(IInstrumentConnection connection);
        bool SetClock(IInstrumentConnection connection, DateTime date);
        bool SetZeroDepth(IInstrumentConnection connection);
        /// <summary>
        /// SamplingModeType holds FixedRate and Burst, plus Undefined with the value 99.
        /// </summary>
        bool SetSamplingMode(IInstrumentConnection connection, SamplingModeType samplingMode);
        bool SetSampleAverage(IInstrumentConnection connection, int sampleAverage);
        bool SetSampleInterval(IInstrumentConnection connection, int sampleInterval);
        bool SetSamplesPerBurst(IInstrumentConnection connection, int samplesPerBurst);
        bool SetBurstInterval(IInstrumentConnection connection, int burstInterval);
        /// <summary>
        /// The start and stop settings come in pairs: a condition type, then its data or its date.
        /// </summary>
        bool SetStartCondition(IInstrumentConnection connection, StartConditionType startCondition);
        bool SetStartConditionData(IInstrumentConnection connection, int startConditionData);
        /// <summary>
        /// The date is nullable, so a caller may pass no date.
        /// </summary>
        bool SetStartConditionDate(IInstrumentConnection connection, DateTime? startConditionDate);
        bool SetStopCondition(IInstrumentConnection connection, StopConditionType stopCondition);
        bool SetStopConditionData(IInstrumentConnection connection, int stopConditionData);
        bool SetStopConditionDate(IInstrumentConnection connection, DateTime? stopConditionDate);
        bool SetAutoStart(IInstrumentConnection connection, bool autostart);
        bool SetPathlength(IInstrumentConnection connection, int pathlength);
        bool SetBioBlock(IInstrumentConnection connection, bool bioblock);
        bool SetTransmittedData(IInstrumentConnection connection, TransmittedDataType dataType);
        bool SetPSDFileSave(IInstrumentConnection connection, bool savePSDFiles);
        bool SetPSDModel(IInstrumentConnection connection, ParticleInversionType model);
        bool SetExternalSensorPower(IInstrumentConnection connection, bool powerON);
        /// <summary>
        /// EndcapConfigurationType runs from 0 to 9, and Undefined sits at 7 rather than at the
        /// end.
        /// </summary>
        bool SetEndcapConfiguration(IInstrumentConnection connection, EndcapConfigurationType endcapConfig);
    }
}
