using System;
using System.Linq;
using L200XLibrary;
using L200XLibrary.Implementations;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using Stubs.InstrumentStandIn;
using Xunit;

namespace L200X.Tests
{
    /// <summary>
    /// InstrumentStatusReader and InstrumentProgrammer against the instrument stand-in, through a
    /// connection made as the program makes it.
    /// </summary>
    [Collection("L200XConfigurationSettings")]
    public class InstrumentStatusTests : IDisposable
    {
        private readonly InstrumentLink link = new InstrumentLink();
        private readonly IInstrumentConnection connection;
        private readonly CommandSender commandSender = new CommandSender(new DataRecordParser());
        private readonly InstrumentStatusReader reader;
        private readonly InstrumentProgrammer programmer;

        private InstrumentState State => link.Instrument.State;

        public InstrumentStatusTests()
        {
            var repository = new ConnectionRepository();
            repository.Add();
            connection = repository.Get(0);
            // These settings are static and must be set before Initialize for the connection to
            // use the link's port instead of searching.
            L200XConfigurationSettings.AutoSearch = false;
            L200XConfigurationSettings.UserSetCom = link.PortName;
            connection.Initialize();
            reader = new InstrumentStatusReader(commandSender, new DataRecordParser());
            programmer = new InstrumentProgrammer(commandSender);
        }

        public void Dispose()
        {
            // The connection is closed before the link kills socat and deletes the pty folder.
            connection.Close();
            link.Dispose();
        }

        [Fact]
        public void StatusShowsTheInstrumentsState()
        {
            var status = reader.GetStatus(connection);

            Assert.Equal(LISSTInstrumentType.L200X, status.InstrumentType);
            Assert.Equal(State.SerialNumber, status.SerialNumber);
            // The firmware version is kept in thousandths, so 2103 would read as 2.103.
            Assert.Equal(State.FirmwareVersion / 1000.0, status.FirmwareVersionDouble);
            Assert.Equal(State.SampleInterval, status.SampleInterval);
            Assert.Equal((StartConditionType)State.StartCondition, status.StartCondition);
            Assert.Equal((StopConditionType)State.StopCondition, status.StopCondition);
            Assert.Equal(State.FullPathlength, status.EffectivePathlength);
            Assert.Equal((EndcapConfigurationType)State.EndcapConfiguration, status.EndcapConfiguration);
            Assert.Equal((ulong)State.FreeMemory, status.AvailibleMemory);
            // The supply voltage is kept in hundredths of a volt, so 1250 reads as 12.5.
            Assert.Equal(State.SupplyVoltage / 100.0, status.SupplyVoltage_volts);
            Assert.Equal(State.AutoStart, status.AutoStart);
            Assert.InRange((State.Now - status.CurrentTime).TotalSeconds, 0, 5);
        }

        [Fact]
        public void TheClockSetIsTheTimeReadBack()
        {
            var date = new DateTime(2031, 2, 3, 4, 5, 6);

            Assert.True(programmer.SetClock(connection, date));

            Assert.InRange((reader.GetTime(connection) - date).TotalSeconds, 0, 3);
        }

        [Fact]
        public void ZeroingDepthZeroesTheDepthReported()
        {
            // Before zeroing, the depth offset is 0, so the recorded depth is the raw pressure
            // depth.
            Assert.Equal(State.PressureDepth, DepthRecorded());

            // zdepth takes the current pressure depth as the offset, so the depth reported
            // afterwards is 0.
            Assert.True(programmer.SetZeroDepth(connection));

            Assert.Equal(0, DepthRecorded());
        }

        private int DepthRecorded()
        {
            // Firmware that takes the average argument measures once, which takes about 0.38 s;
            // other firmware averages over its own setting.
            return new DataRecordParser().ParseDataRecord(commandSender.SendBinaryResponseCommand(connection, "xbdata 1")).Depth;
        }

        [Fact]
        public void EachSamplingSettingIsReadBackThroughTheStatus()
        {
            Assert.True(programmer.SetSamplingMode(connection, SamplingModeType.Burst));
            Assert.True(programmer.SetSampleAverage(connection, 200));
            Assert.True(programmer.SetSampleInterval(connection, 10));
            Assert.True(programmer.SetSamplesPerBurst(connection, 6));
            Assert.True(programmer.SetBurstInterval(connection, 300));
            Assert.True(programmer.SetStartCondition(connection, StartConditionType.Time));
            Assert.True(programmer.SetStartConditionDate(connection, new DateTime(2032, 7, 8, 9, 10, 11)));
            Assert.True(programmer.SetStopCondition(connection, StopConditionType.SampleNumber));
            Assert.True(programmer.SetStopConditionData(connection, 500));
            Assert.True(programmer.SetAutoStart(connection, true));
            Assert.True(programmer.SetPathlength(connection, 5));
            Assert.True(programmer.SetBioBlock(connection, true));
            Assert.True(programmer.SetTransmittedData(connection, TransmittedDataType.PSD));
            Assert.True(programmer.SetPSDFileSave(connection, true));
            Assert.True(programmer.SetPSDModel(connection, ParticleInversionType.IrregularShape));

            var status = reader.GetStatus(connection);

            Assert.Equal(SamplingModeType.Burst, status.SampleMode);
            Assert.Equal(200, status.MeasurementsPerAverage);
            Assert.Equal(10, status.SampleInterval);
            Assert.Equal(6, status.SamplesPerBurst);
            Assert.Equal(300, status.BurstInterval);
            Assert.Equal(StartConditionType.Time, status.StartCondition);
            Assert.Equal("2032/07/08 09:10:11", status.StartConditionData);
            Assert.Equal(StopConditionType.SampleNumber, status.StopCondition);
            Assert.Equal("500", status.StopConditionData);
            Assert.True(status.AutoStart);
            Assert.Equal(5.0, status.EffectivePathlength_mm);
            Assert.True(status.BioBlock);
            Assert.Equal(TransmittedDataType.PSD, status.TransmitData);
            Assert.True(status.SavePSDFiles);
            Assert.Equal(ParticleInversionType.IrregularShape, status.PSDModel);
        }

        [Fact]
        public void ARefusedValueGivesFalseAndLeavesTheSetting()
        {
            Assert.False(programmer.SetSampleAverage(connection, 0));

            Assert.Equal(State.MeasurementsPerAverage, reader.GetStatus(connection).MeasurementsPerAverage);
        }

        [Fact]
        public void RunningTheProgramStartsItAndMarksTheConnection()
        {
            Assert.True(programmer.RunSampleProgram(connection));

            Assert.True(link.Instrument.Asleep);
            Assert.Equal(ConnectionStatus.SampleProgramRunning, connection.Status);
        }

        [Fact]
        public void ExternalSensorPowerFollowsTheCommand()
        {
            Assert.True(programmer.SetExternalSensorPower(connection, true));
            Assert.True(reader.GetStatus(connection).ExternalSensorPowerEnabled);
        }

        [Fact]
        public void SupplyVoltageFirmwareVersionAndUserBackground()
        {
            // 1187 hundredths of a volt is expected to read as 11.87.
            State.SupplyVoltage = 1187;

            Assert.Equal(11.87, reader.GetSupplyVoltage(connection));
            Assert.Equal(State.FirmwareVersion / 1000.0, reader.GetFirmwareVersion(connection));

            var date = new DateTime(2033, 4, 5, 6, 7, 8);
            int[] counts = RecordBuilder.Scatter(31);
            // A saved user background takes the place of the ZSCAT record in the xbhead output, so
            // the reader finds these counts and this date there.
            State.UserBackground = RecordBuilder.ScatterRecord(RecordBuilder.ZSCAT, counts, 2900, 3000, date, 0, 2000, 1200, 2500);
            Assert.Equal(counts.Select(x => (double)x), reader.GetUserBackground(connection).DetectorCounts);
            Assert.Equal(date, reader.GetUserBackgroundDate(connection));
        }
    }
}
