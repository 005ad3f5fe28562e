using System;
using System.IO.Ports;
using System.Linq;
using System.Management;
using L200XDesktopUI.EventModels;

namespace L200XDesktopUI.Helpers
{
    /// <summary>
    /// Watches the system for devices being plugged in or removed and raises PortsChanged when the
    /// list of serial ports changes, passing the ports that are present afterwards. It starts
    /// itself on first use.
    /// </summary>
    public static class SerialPortService
    {
        private static readonly object _lock = new object();
        private static string[] _serialPorts;
        private static ManagementEventWatcher _arrival;
        private static ManagementEventWatcher _removal;

        public static event EventHandler<PortsChangedArgs> PortsChanged;

        static SerialPortService()
        {
            _serialPorts = SerialPort.GetPortNames();

            // Win32_DeviceChangeEvent EventType 2 is a device arrival, 3 a device removal.
            _arrival = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2"));
            _arrival.EventArrived += (sender, e) => RaisePortsChangedIfNecessary(EventType.Insertion);
            _arrival.Start();

            _removal = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 3"));
            _removal.EventArrived += (sender, e) => RaisePortsChangedIfNecessary(EventType.Removal);
            _removal.Start();
        }

        private static void RaisePortsChangedIfNecessary(EventType eventType)
        {
            lock (_lock)
            {
                string[] serialPorts = SerialPort.GetPortNames();
                // Devices that are not serial ports leave the list as it was and raise nothing.
                if (!_serialPorts.OrderBy(s => s).SequenceEqual(serialPorts.OrderBy(s => s)))
                {
                    _serialPorts = serialPorts;
                    PortsChanged?.Invoke(null, new PortsChangedArgs(eventType, serialPorts));
                }
            }
        }
    }
}
