/*
 * Reads the instrument's state two ways: by parsing the binary header that the header command
 * returns, and by sending setting commands without a value and reading back the text answer.
 * GetStatus requests and parses the configuration record first and copies its fields into a new
 * status model. It then queries the settings the record lacks, followed by the clock, the supply
 * voltage and the free memory. GetUserBackground and GetFirmwareVersion each request the header
 * again rather than sharing one copy. A reply that cannot be parsed raises an exception instead of
 * leaving a field at its default.
 */
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace L200XLibrary.Implementations
{
    /// <summary>
    /// Reads the status of an L-200X: the settings held in its header records, and the values that
    /// the commands of InstrumentProgrammer show when sent without a value.
    /// </summary>
    public class InstrumentStatusReader : IInstrumentStatusReader
    {
        private ICommandSender _commandSender;
        private IDataRecordParser _dataRecordParser;

        public InstrumentStatusReader(ICommandSender commandSender, IDataRecordParser dataRecordParser)
        {
            _commandSender = commandSender;
            _dataRecordParser = dataRecordParser;
        }

        public L200XStatusModel GetStatus(IInstrumentConnection connection)
        {
            L200XConfigModel config;
            // The header bytes are wrapped in a MemoryStream positioned at 0, so the parser reads
            // from the first byte. The using block disposes the stream once the record has been
            // read.
            using (MemoryStream stream = new MemoryStream(_commandSender.SendBinaryResponseCommand(connection, InstrumentProgrammer.HeaderCommand)))
            {
                config = _dataRecordParser.GetConfigurationRecord(stream);
            }

            L200XStatusModel status = new L200XStatusModel();
            status.InstrumentType = config.InstrumentType;
            status.SerialNumber = config.SerialNumber;
            status.FirmwareVersionDouble = config.FirmwareVersionDouble;
            status.EndcapConfiguration = config.EndcapConfiguration;
            status.FullPathlength = config.FullPathlength;
            status.EffectivePathlength = config.EffectivePathlength;
            status.BioBlock = config.BioBlock;
            status.SettlingColumn = config.SettlingColumn;
            status.StartCondition = config.StartCondition;
            // The record pads the condition data to 20 characters with zero bytes.
            status.StartConditionData = config.StartConditionData.TrimEnd('\0');
            status.StopCondition = config.StopCondition;
            status.StopConditionData = config.StopConditionData.TrimEnd('\0');
            status.MeasurementsPerAverage = config.MeasurementsPerAverage;
            status.SampleInterval = config.SampleInterval;
            status.SampleMode = config.SampleMode;
            status.SamplesPerBurst = config.SamplesPerBurst;
            status.BurstInterval = config.BurstInterval;
            status.TransmitData = config.TransmitData;

            // Settings the configuration record does not hold are shown by their own commands.
            status.AutoStart = Query(connection, InstrumentProgrammer.AutoStartCommand) == "1";
            status.SavePSDFiles = Query(connection, InstrumentProgrammer.PSDFileSaveCommand) == "1";
            // int.Parse throws FormatException on non-numeric text. The number is cast without
            // checking that it is a defined ParticleInversionType member.
            status.PSDModel = (ParticleInversionType)int.Parse(Query(connection, InstrumentProgrammer.PSDModelCommand));
            status.ExternalSensorPowerEnabled = Query(connection, InstrumentProgrammer.ExternalSensorPowerCommand) == "1";

            status.CurrentTime = GetTime(connection);
            // The raw integer from the instrument is stored as-is here; GetSupplyVoltage is the
            // method that divides it by SupplyVoltgeMultiplier.
            status.SupplyVoltage = ushort.Parse(Query(connection, InstrumentProgrammer.SupplyVoltageCommand));
            status.AvailibleMemory = ulong.Parse(Query(connection, InstrumentProgrammer.FreeMemoryCommand));
            return status;
        }

        public DateTime GetTime(IInstrumentConnection connection)
        {
            // ParseExact requires the answer to match TimeFormat exactly and throws
            // FormatException otherwise.
            return DateTime.ParseExact(Query(connection, InstrumentProgrammer.ClockCommand), L200XConfigurationSettings.TimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// An instrument without a user background gives the default date, as ToDateTime does for a
        /// record without a valid date.
        /// </summary>
        public DateTime GetUserBackgroundDate(IInstrumentConnection connection)
        {
            // A null record makes the null-conditional chain fall through to DateTime.MinValue.
            return GetUserBackground(connection)?.ToDateTime() ?? new DateTime();
        }

        public L200XBackgroundScatterModel GetUserBackground(IInstrumentConnection connection)
        {
            using (MemoryStream stream = new MemoryStream(_commandSender.SendBinaryResponseCommand(connection, InstrumentProgrammer.HeaderCommand)))
            {
                return _dataRecordParser.GetUserBackgroundRecord(stream);
            }
        }

        public double GetSupplyVoltage(IInstrumentConnection connection)
        {
            // The invariant culture reads a decimal point the same way on every machine before the
            // value is scaled.
            return double.Parse(Query(connection, InstrumentProgrammer.SupplyVoltageCommand), CultureInfo.InvariantCulture) / L200XFirmwareConstants.SupplyVoltgeMultiplier;
        }

        public double GetFirmwareVersion(IInstrumentConnection connection)
        {
            using (MemoryStream stream = new MemoryStream(_commandSender.SendBinaryResponseCommand(connection, InstrumentProgrammer.HeaderCommand)))
            {
                // The scaled version comes from the record's integer FirmwareVersion field,
                // whereas GetStatus copies FirmwareVersionDouble directly.
                return _dataRecordParser.GetConfigurationRecord(stream).FirmwareVersion / L200XFirmwareConstants.FirmwareVersionMultiplier;
            }
        }

        /// <summary>
        /// The first non-empty line of the answer to a command sent without a value.
        /// </summary>
        private string Query(IInstrumentConnection connection, string command)
        {
            // Blank lines are skipped, so a leading empty line does not count as the answer. First
            // throws InvalidOperationException when every line is blank or the response is empty.
            return _commandSender.Send(connection, command).Select(x => x.Trim()).First(x => x.Length > 0);
        }
    }
}
