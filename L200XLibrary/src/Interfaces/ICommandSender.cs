/*
 * Sends commands over an instrument connection and returns the replies as text lines, as raw
 * bytes, or as background records passed to callbacks.
 */
namespace L200XLibrary.Interfaces
{
    using System;
    using System.Collections.Generic;
    using L200XLibrary.Models;

    public interface ICommandSender
    {
        /// <summary>
        /// limitResponseLines defaults to int.MaxValue, so by default no line limit is set.
        /// </summary>
        List<string> Send(IInstrumentConnection connection, string command, int limitResponseLines = int.MaxValue);
        byte[] SendBinaryResponseCommand(IInstrumentConnection connection, string command, int timeout_ms = 4000);
        void CancelBinaryResponseCommand();
        bool GetPrompt(IInstrumentConnection connection);
        List<string> SendBackgroundCommand(IInstrumentConnection connection, int numMeasurements, Action<L200XBackgroundScatterModel> executeOnNewRecord, Action<List<string>> executeOnComplete);
    }
}
