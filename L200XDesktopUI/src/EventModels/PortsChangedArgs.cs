/*
 * Event arguments that pair an insertion or removal with the array of serial port names it
 * concerns. Both values are set once in the constructor and only exposed through getters.
 */
using System;

namespace L200XDesktopUI.EventModels
{
    public enum EventType
    {
        Insertion,
        Removal
    }

    public class PortsChangedArgs : EventArgs
    {
        private readonly EventType _eventType;
        private readonly string[] _serialPorts;

        public PortsChangedArgs( EventType eventType, string[] serialPorts)
        {
            // The array is stored as passed, so the caller and the getter share the same array.
            _serialPorts = serialPorts;
            _eventType = eventType;
        }

        public string[] SerialPorts
        {
            get { return _serialPorts; }
        }

        public EventType EventType
        {
            get { return _eventType; }
        }
    }
}
