using System;
using System.Collections.Generic;
using System.ComponentModel;
using L200XLibrary.Interfaces;

namespace L200XDesktopUI.Models
{
    /// <summary>
    /// One instrument setting on the configure screen: the value shown, whether it differs from
    /// the value last read or sent, and the programmer call that sends it to the instrument.
    /// </summary>
    public class ConfigurationParameter<T> : INotifyPropertyChanged
    {
        private T _currentValue;
        private T _initialValue;
        private Func<IInstrumentConnection, T, bool> _uploadFunction;

        public event PropertyChangedEventHandler PropertyChanged;

        public ConfigurationParameter(Func<IInstrumentConnection, T, bool> uploadFunction)
        {
            _uploadFunction = uploadFunction;
        }

        public T CurrentValue
        {
            get { return _currentValue; }
            set
            {
                _currentValue = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CurrentValue"));
            }
        }

        public bool ValueChangedFromInitalValue
        {
            get { return !EqualityComparer<T>.Default.Equals(_currentValue, _initialValue); }
        }

        public void ResetValueChangedFlag()
        {
            _initialValue = _currentValue;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ValueChangedFromInitalValue"));
        }

        /// <summary>
        /// Sends the value only when it has changed, unless forced. Returns whether the instrument
        /// accepted it (true when nothing was sent).
        /// </summary>
        public bool UploadParameter(IInstrumentConnection connection, bool force = false)
        {
            if (!force && !ValueChangedFromInitalValue)
            {
                return true;
            }
            var accepted = _uploadFunction(connection, _currentValue);
            if (accepted)
            {
                ResetValueChangedFlag();
            }
            return accepted;
        }
    }
}
