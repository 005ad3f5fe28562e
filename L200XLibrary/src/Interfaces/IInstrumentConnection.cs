/*
 * Describes a byte and text channel to an instrument. It has a status that raises StatusChanged, a
 * command prompt string, and read timeout control.
 */
namespace L200XLibrary.Interfaces
{
    using System;

    /// <summary>
    /// These are the states reported through Status, and SampleProgramRunning is separate from
    /// Open.
    /// </summary>
    public enum ConnectionStatus{ Closed, Open, Initializing, SampleProgramRunning }

    public interface IInstrumentConnection
    {
        event EventHandler StatusChanged;
        string CommandPrompt { get; set; }
        void Initialize();
        int Read(byte[] buffer, int offset, int numBytesToRead);
        string ReadLine();
        void Write(string str);
        void Write(byte[] bytes);
        string GetName();
        void Close();
        /// <summary>
        /// Lets callers mark whether the connection is running a sample program.
        /// </summary>
        void SampleProgramIsRunning(bool isRunning);
      
        ConnectionStatus Status { get; }
        int GetReadTimeout_ms();
        void SetReadTimeout_ms(int timeout);
        int GetBytesAvailableToRead();
    }
}
