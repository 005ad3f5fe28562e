/*
 * Adds a WriteByte extension method that sends a single byte through a SerialPort as a one-byte
 * array.
 */
using System.IO.Ports;

namespace AlvaLix
{
    public static class ExtensionMethods
    {
        public static void WriteByte(this SerialPort port, byte sendByte)
        {
            port.Write(new byte[] { sendByte }, 0, 1);
        }
    }
}
