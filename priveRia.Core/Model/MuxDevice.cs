/*
 * Holds the bindable state of one device on the bus: its request and response ids, its address, a
 * flashing status, a connection status and whether it is ticked for flashing. Each setter returns
 * early when the value is unchanged, and otherwise raises PropertyChanged with its own name.
 * Setting ConnectionStatus to "Offline" also clears the flash tick and raises the extra
 * notifications a view needs for the tick and for IsCheckboxEnabled, which is computed from the
 * status rather than stored.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace priveRia.Model
{
    public class MuxDevice : INotifyPropertyChanged
    {
        private uint _responseId;
        private uint _requestId;
        private bool _isCheckedForFlash;
        private int _address;
        /// <summary>
        /// Only the value "Offline" changes behaviour elsewhere, so the default "Unknown" counts as
        /// online.
        /// </summary>
        private string _flashingStatus = "Black";
        private string _connectionStatus = "Unknown";


        //NOTE: ,[CallerMemberName] is an caller info attribute which will not require -
        // to pass the property name in this method.

        public event PropertyChangedEventHandler PropertyChanged;

        public uint ResponseId
        {
            get { return _responseId; }
            set
            {
                if (_responseId == value)
                    return;

                _responseId = value;
                NotifyPropertyChanged();
            }
        }
        public uint RequestId
        {
            get { return _requestId; }
            set
            {
                if (_requestId == value)
                    return;
                _requestId = value;
                NotifyPropertyChanged();
            }
        }
        public string FlashingStatus
        {
            get { return _flashingStatus; }

            set
            {
                if (_flashingStatus == value) return;
                _flashingStatus = value;
                NotifyPropertyChanged();
            }
        }
        public string ConnectionStatus
        {
            get { return _connectionStatus; }

            set
            {
                if (_connectionStatus == value) return;
                _connectionStatus = value;

                // uncheck flash box when device goes offline.
                if ((_connectionStatus == "Offline") && (_isCheckedForFlash == true))
                {
                    // Writes the field directly instead of going through the IsCheckedForFlash
                    // setter, so the notification for it is raised by hand just below.
                    _isCheckedForFlash = false;
                    NotifyPropertyChanged("IsCheckedForFlash");
                }

                NotifyPropertyChanged();
                NotifyPropertyChanged("IsCheckboxEnabled"); // notify when ConnectionStatus is Changed.
            }

        }

        /// <summary>
        /// Has no backing field: the value follows ConnectionStatus, which is why that setter
        /// raises a notification under this name.
        /// </summary>
        public bool IsCheckboxEnabled
        {
            get { return _connectionStatus != "Offline"; }
        }

        public bool IsCheckedForFlash
        {
            get { return _isCheckedForFlash; }

            // This setter does not look at ConnectionStatus, so the tick can be set while offline;
            // ViewModel.GetReadyDevices checks both the tick and the status.
            set
            {
                if (_isCheckedForFlash == value) return;
                _isCheckedForFlash = value;

                NotifyPropertyChanged();
            }
        }
        public int Address
        {
            get
            {
                return _address;
            }

            set
            {
                if (_address == value) return;
                _address = value;
                NotifyPropertyChanged();
            }
        }


        //[CallerMemberName] is optional, so we can call this method by passing
        //the caller as a parameter     e.g NotifyPropertyChanged("IsTalretorConverterV2Selected");

        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); //C# 6 oncards
        }


    }
}
