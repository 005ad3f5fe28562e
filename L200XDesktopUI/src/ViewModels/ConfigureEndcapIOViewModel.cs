/*
 * Lets the user choose one of three software-configurable endcap setups, preview its pinout and
 * program it into the instrument. Choosing a value refreshes the pinout table through the
 * SelectedEndcapConfig setter. LoadNewSelectionButton asks for confirmation and sends the choice.
 * On success it records the choice, raises EndcapConfigChanged, publishes a configuration-changed
 * event and closes. Upload stays disabled until AttachConnection supplies a connection.
 */
using Caliburn.Micro;
using L200XDesktopUI.EventModels;
using L200XLibrary;
using L200XLibrary.Interfaces;
using L200XLibrary.Models;
using System.Collections.Generic;

namespace L200XDesktopUI.ViewModels
{
    class ConfigureEndcapIOViewModel : Screen
    {
        private IInstrumentProgrammer _instrumentProgrammer;
        private IInstrumentConnection _instrumentConnection;
        private IEventAggregator _events;
        private List<L200XFirmwareConstants.PinoutTableRow> _pinoutTable;
        private EndcapConfigurationType _selectedEndcapConfig;
        private string _currentEndcapConfig;
        private bool _allowConfigUpload;
        private string _helpText;

        /// <summary>
        /// Public flag read by whoever opened this dialog; it turns true only after a successful
        /// upload.
        /// </summary>
        public bool EndcapConfigChanged;

        /// <summary>
        /// The three configurations offered for selection, keyed by type, with their localized
        /// labels; these labels also name the result in the success message.
        /// </summary>
        public Dictionary<EndcapConfigurationType, string> EndcapIOComboBoxOptions { get; } = new Dictionary<EndcapConfigurationType, string>
        {
            { EndcapConfigurationType.TripleAnalogInput_SoftwareConfigurable, Global.GetString("EndcapConfig_5") },
            { EndcapConfigurationType.DualAnalogOutput_SoftwareConfigurable, Global.GetString("EndcapConfig_6") },
            { EndcapConfigurationType.DualAnalogInputWithTrigger_SoftwareConfigurable, Global.GetString("EndcapConfig_9") },
        };

        public List<L200XFirmwareConstants.PinoutTableRow> PinoutTable
        {
            get { return _pinoutTable; }
            set
            {
                _pinoutTable = value;
                NotifyOfPropertyChange(() => PinoutTable);
            }
        }

        /// <summary>
        /// Each selection also replaces PinoutTable with the entry for that configuration from the
        /// firmware constants, so the preview follows the combo box.
        /// </summary>
        public EndcapConfigurationType SelectedEndcapConfig
        {
            get { return _selectedEndcapConfig; }
            set 
            { 
                _selectedEndcapConfig = value;
                NotifyOfPropertyChange(() => SelectedEndcapConfig);
                PinoutTable = L200XFirmwareConstants.EndcapConfigPinouts[_selectedEndcapConfig];
            }
        }

        public string CurrentEndcapConfig
        {
            get { return _currentEndcapConfig; }
            set 
            { 
                _currentEndcapConfig = value;
                NotifyOfPropertyChange(() => CurrentEndcapConfig);
            }
        }

        public bool AllowConfigUpload
        {
            get { return _allowConfigUpload; }
            set
            {
                _allowConfigUpload = value;
                NotifyOfPropertyChange(() => AllowConfigUpload);
            }
        }

        public string HelpText
        {
            get { return _helpText; }
            set
            {
                _helpText = value;
                NotifyOfPropertyChange(() => HelpText);
            }
        }

        public ConfigureEndcapIOViewModel(IInstrumentProgrammer instrumentProgrammer, IEventAggregator events)
        {
            _instrumentProgrammer = instrumentProgrammer;
            _events = events;
        }

        public void AttachConnection(IInstrumentConnection connection)
        {
            _instrumentConnection = connection;
            // Only place AllowConfigUpload turns true, so uploading stays disabled until a
            // connection is attached.
            AllowConfigUpload = true;          
        }

        public void LoadNewSelectionButton()
        {
            // Answering No leaves everything unchanged; the instrument is contacted only after
            // Yes.
            if (System.Windows.MessageBox.Show("Changing the endcap configuration will change the pinout of the 6-pin connector. Damage may occur if the pins are improperly connected to an external voltage source. It is recommended that nothing be connected to the 6-pin connector when changing the configuration. Would you like to continue?", "Confirm Endcap Selection", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Exclamation) == System.Windows.MessageBoxResult.No)
                return;

            // On failure the dialog stays open with the previous current configuration, so the
            // user can retry or cancel.
            if (_instrumentProgrammer.SetEndcapConfiguration(_instrumentConnection, SelectedEndcapConfig))
            {
                SetCurrentEndcapConfig(SelectedEndcapConfig);
                System.Windows.MessageBox.Show("The endcap configuration has been set to: " + EndcapIOComboBoxOptions[SelectedEndcapConfig], "Endcap Configuration Changed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                EndcapConfigChanged = true;
                _events.PublishOnUIThread(new InstrumentConfigurationChangedEvent());
                TryClose();
            }
            else
            {
                System.Windows.MessageBox.Show("The endcap configuration could not be set", "Endcap Configuration Failed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Exclamation);
            }
        }

        public void CancelButton()
        {
            TryClose();
        }

        /// <summary>
        /// The label is looked up by the resource key "EndcapConfig_" plus the enum's numeric
        /// value, for any configuration, including one not among the three options; setting
        /// SelectedEndcapConfig afterwards also refreshes the pinout table.
        /// </summary>
        public void SetCurrentEndcapConfig(EndcapConfigurationType endcapConfig)
        {
            CurrentEndcapConfig = Global.GetString("EndcapConfig_" + ((int)endcapConfig).ToString());
            SelectedEndcapConfig = endcapConfig;
        }

        /// <summary>
        /// ToString returns Text, so controls that show items through ToString display the label
        /// while Value holds the number.
        /// </summary>
        public class ComboboxItem
        {
            public string Text { get; set; }
            public int Value { get; set; }

            public override string ToString()
            {
                return Text;
            }
        }
    }
}
