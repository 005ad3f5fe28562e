/*
 * Event carrying the instrument connection whose link was lost.
 */
using L200XLibrary.Interfaces;

namespace L200XDesktopUI.EventModels
{
    public class ConnectionLostEvent
    {
        public IInstrumentConnection Connection;
    }
}
