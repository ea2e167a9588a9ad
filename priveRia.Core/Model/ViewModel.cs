/*
 * Holds the main window state: which CAN interface is selected, the admin mode flag, the baudrate
 * and termination indexes kept as strings, and the list of mux devices. Unlike MuxDevice, these
 * setters raise PropertyChanged on every assignment, even when the value is the same. The
 * constructor fills MuxDevices with sixteen devices whose ids follow a fixed pattern.
 * GetReadyDevices then picks out the devices that are ticked and not offline.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace priveRia.Model
{
    public class ViewModel : INotifyPropertyChanged
    {
        private bool _isPcanSelected;
        private bool _isVectorSelected;
        private bool _isTalretorConverterV2Selected;
        private bool _isTalretorConverterV1Selected;
        private bool _isAdminModeEnabled;
        private string _baudrateIndex;
        private string _canTerminationStatusIndex;
        private ObservableCollection<MuxDevice> _muxDevices;
        public event PropertyChangedEventHandler PropertyChanged;
        public ObservableCollection<MuxDevice> MuxDevices {
            get
            {
                return _muxDevices;
            }

            // Only replacing the whole collection goes through this setter; adding or removing
            // items is reported by the ObservableCollection itself.
            set
            {
                _muxDevices= value;
                NotifyPropertyChanged();
            }
        }

        public bool IsPcanSelected
        {
            get
            {
                return _isPcanSelected;
            }

            set
            {
                _isPcanSelected = value;
                NotifyPropertyChanged();
            }
        }   
        
        public bool IsVectorSelected
        {
            get
            {
                return _isVectorSelected;
            }

            set
            {
                _isVectorSelected = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsTalretorConverterV2Selected
        {
            get
            {
                return _isTalretorConverterV2Selected;
            }

            set
            {
                _isTalretorConverterV2Selected = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsTalretorConverterV1Selected
        {
            get
            {
                return _isTalretorConverterV1Selected;
            }

            set
            {
                _isTalretorConverterV1Selected = value;
                NotifyPropertyChanged();
            }
        }

        public bool IsAdminModeEnabled
        {
            get
            {
                return _isAdminModeEnabled;
            }

            set
            {
                _isAdminModeEnabled = value;
                NotifyPropertyChanged();
            }
        }
        public string BaudrateIndex
        {
            get
            {
                return _baudrateIndex;
            }
            set
            {
                _baudrateIndex = value;
                NotifyPropertyChanged();
            }
        }
        public string CanTerminationStatusIndex
        {
            get
            {
                return _canTerminationStatusIndex;
            }

            set
            {
                _canTerminationStatusIndex = value;
                NotifyPropertyChanged();
            }
        }
        //==========================================================================================================================



        public List<MuxDevice> ReadyDevices = new List<MuxDevice>();

        public ViewModel()
        {

            MuxDevices = new ObservableCollection<MuxDevice>();

            MuxDevice currentMuxDevice = new MuxDevice {  ResponseId = 0xCFFFCE1, RequestId = 0xCFFE1FC,Address= 1 };
            MuxDevices.Add(currentMuxDevice);

            // Devices 2 to 15 step from device 1, with the request id growing by 0x100 and the
            // response id by 1 per step. For i = 1 that gives request 0xCFFE2FC, response
            // 0xCFFFCE2 and address 2; for i = 14 it gives request 0xCFFEFFC, response 0xCFFFCEF
            // and address 15.
            for (int i = 1; i < 15; i++)
            {
                MuxDevice newMuxDevice = new MuxDevice()
                {
                    RequestId = currentMuxDevice.RequestId + (0x100 * (uint)i),// add 0x100 to id
                    ResponseId = currentMuxDevice.ResponseId + (uint)i,
                    Address = i + 1
                };
                MuxDevices.Add(newMuxDevice);

            }

            //MUX 16
            var lastMuxDevice = new MuxDevice {RequestId= 0xCFFE0FC, ResponseId= 0xCFFFCE0  ,Address= 16 };
            // Device 16 does not continue the loop. Its ids are one step below device 1 (request
            // 0xCFFE1FC - 0x100 and response 0xCFFFCE1 - 1), and it is added last, so it sits at
            // index 15.
            MuxDevices.Add(lastMuxDevice);

        }


        //NOTE: ,[CallerMemberName] is an caller info attribute which will not require -
        // to pass the property name in this method.
        private void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)); //C# 6 oncards
        }

        /// <summary>
        /// Clears and refills the single ReadyDevices list and returns that same instance, so a
        /// list obtained from an earlier call changes as well. A device is kept when it is ticked
        /// and its status is anything but "Offline", the default "Unknown" included; the order
        /// follows MuxDevices.
        /// </summary>
        public List<MuxDevice> GetReadyDevices()
        {
            ReadyDevices.Clear();

            foreach (var device in MuxDevices)
                if ((device.IsCheckedForFlash == true) && (device.ConnectionStatus != "Offline"))
                    ReadyDevices.Add(device);

            return ReadyDevices;

        }
    }
}
