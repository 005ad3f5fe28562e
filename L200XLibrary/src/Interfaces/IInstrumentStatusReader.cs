/*
 * Queries an instrument over a connection for its status, clock, supply voltage, firmware version,
 * and stored user background with its date.
 */
namespace L200XLibrary.Interfaces
{
    using System;
    using L200XLibrary.Models;

    public interface IInstrumentStatusReader
    {
        L200XStatusModel GetStatus(IInstrumentConnection connection);
        DateTime GetTime(IInstrumentConnection connection);
        DateTime GetUserBackgroundDate(IInstrumentConnection connection);
        L200XBackgroundScatterModel GetUserBackground(IInstrumentConnection connection);
        double GetSupplyVoltage(IInstrumentConnection connection);
        /// <summary>
        /// The firmware version comes back as a double.
        /// </summary>
        double GetFirmwareVersion(IInstrumentConnection connection);
    }
}
