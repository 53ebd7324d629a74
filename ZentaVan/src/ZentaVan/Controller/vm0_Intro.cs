/*
 * Backs a WPF connection form with text fields and CAN option lists, and reports each change to
 * bindings through PropertyChanged. The constructor fills the TCP ip, port and device id and the
 * CAN device and master id from App.AppData.AppConfig. It builds the CAN channel and baud-rate
 * options from the sender's enums. It selects the configured entries, or falls back to USBBUS1 and
 * BAUD_250K. SetVisibility shows at most one of the TCP, RS232 and CAN panels.
 */
using ZentaVan.Library.Senders.CanJ1939;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ZentaVan
{
    public class vm0_Intro : INotifyPropertyChanged
    {
        public vm0_Intro()
        {
            // Valori dell'ultima connessione riuscita (cache)
            Tcp_Ip = App.AppData.AppConfig?.Tcp?.Ip;
            // If AppConfig or its Tcp section is null, the whole ?. chain yields null, so the
            // property stays null instead of becoming "0".
            Tcp_Port = App.AppData.AppConfig?.Tcp?.Port.ToString();
            Tcp_DeviceId = App.AppData.AppConfig?.Tcp?.DeviceId.ToString();
            Can_DeviceId = App.AppData.AppConfig?.CAN?.DeviceId.ToString();
            Can_MasterId = App.AppData.AppConfig?.CAN?.MasterId.ToString();

            // Canali e baud rate CAN
            CAN_Channels = new ObservableCollection<CanOption>(
                Enum.GetValues<SenderCanJ1939Channel>().Where(x => x != SenderCanJ1939Channel.NONE).Select(x => new CanOption { Value = (ushort)x, Name = x.ToString() })
            );
            // Unlike the channel list, which drops NONE, every baud rate value becomes an option;
            // Value is the enum value as ushort, the same type AppConfig stores.
            CAN_BaudRates = new ObservableCollection<CanOption>(
                Enum.GetValues<SenderCanJ1939Baudrate>().Select(x => new CanOption { Value = (ushort)x, Name = x.ToString() })
            );

            // These defaults apply when the config or its CAN section is missing.
            ushort channel = App.AppData.AppConfig?.CAN?.Channel ?? (ushort)SenderCanJ1939Channel.USBBUS1;
            ushort baudRate = App.AppData.AppConfig?.CAN?.BaudRate ?? (ushort)SenderCanJ1939Baudrate.BAUD_250K;
            // A saved channel that matches no option, such as NONE, which the list excludes, falls
            // back to USBBUS1; First throws if that value were not in the list.
            CAN_SelectedChannel = CAN_Channels.FirstOrDefault(x => x.Value == channel) ?? CAN_Channels.First(x => x.Value == (ushort)SenderCanJ1939Channel.USBBUS1);
            // The same fallback applies to baud rate: an unknown saved value selects BAUD_250K.
            CAN_SelectedBaudRate = CAN_BaudRates.FirstOrDefault(x => x.Value == baudRate) ?? CAN_BaudRates.First(x => x.Value == (ushort)SenderCanJ1939Baudrate.BAUD_250K);
        }

        // TCP _____________________________________________________________________
        #region "TCP"

        private string _Tcp_Ip;
        /// <summary>
        /// Like every property here, the setter raises PropertyChanged on each assignment, even
        /// when the value has not changed.
        /// </summary>
        public string Tcp_Ip
        {
            get => _Tcp_Ip;
            set
            {
                _Tcp_Ip = value;
                OnPropertyChanged(nameof(Tcp_Ip));
            }
        }

        private string _Tcp_Port;
        /// <summary>
        /// Kept as text and not parsed here, so any string is accepted, including an empty one.
        /// </summary>
        public string Tcp_Port
        {
            get => _Tcp_Port;
            set
            {
                _Tcp_Port = value;
                OnPropertyChanged(nameof(Tcp_Port));
            }
        }

        private string _Tcp_DeviceId;
        public string Tcp_DeviceId
        {
            get => _Tcp_DeviceId;
            set
            {
                _Tcp_DeviceId = value;
                OnPropertyChanged(nameof(Tcp_DeviceId));
            }
        }
        #endregion

        // CAN _____________________________________________________________________
        #region "CAN"

        public class CanOption
        {
            /// <summary>
            /// Enum value cast to ushort; the constructor compares it with AppConfig's Channel or
            /// BaudRate.
            /// </summary>
            public ushort Value { get; set; }
            /// <summary>
            /// The enum member's name from ToString.
            /// </summary>
            public string Name { get; set; }
        }

        private string _Can_DeviceId;
        public string Can_DeviceId
        {
            get => _Can_DeviceId;
            set
            {
                _Can_DeviceId = value;
                OnPropertyChanged(nameof(Can_DeviceId));
            }
        }

        private string _Can_MasterId;
        public string Can_MasterId
        {
            get => _Can_MasterId;
            set
            {
                _Can_MasterId = value;
                OnPropertyChanged(nameof(Can_MasterId));
            }
        }

        /// <summary>
        /// Get-only and filled once in the constructor, so the options never change after
        /// construction.
        /// </summary>
        public ObservableCollection<CanOption> CAN_Channels { get; }

        private CanOption _CAN_SelectedChannel;
        public CanOption CAN_SelectedChannel
        {
            get => _CAN_SelectedChannel;
            set
            {
                _CAN_SelectedChannel = value;
                OnPropertyChanged(nameof(CAN_SelectedChannel));
            }
        }

        public ObservableCollection<CanOption> CAN_BaudRates { get; }

        private CanOption _CAN_SelectedBaudRate;
        public CanOption CAN_SelectedBaudRate
        {
            get => _CAN_SelectedBaudRate;
            set
            {
                _CAN_SelectedBaudRate = value;
                OnPropertyChanged(nameof(CAN_SelectedBaudRate));
            }
        }
        #endregion

        // VISIBILITY ______________________________________________________________
        #region "VISIBILITY"

        private Visibility _TcpVisibility = Visibility.Collapsed;
        /// <summary>
        /// Starts collapsed, so no panel shows until SetVisibility is called.
        /// </summary>
        public Visibility TcpVisibility
        {
            get => _TcpVisibility;
            set
            {
                _TcpVisibility = value;
                OnPropertyChanged(nameof(TcpVisibility));
            }
        }

        private Visibility _Rs232Visibility = Visibility.Collapsed;
        public Visibility Rs232Visibility
        {
            get => _Rs232Visibility;
            set
            {
                _Rs232Visibility = value;
                OnPropertyChanged(nameof(Rs232Visibility));
            }
        }

        private Visibility _CanVisibility = Visibility.Collapsed;
        public Visibility CanVisibility
        {
            get => _CanVisibility;
            set
            {
                _CanVisibility = value;
                OnPropertyChanged(nameof(CanVisibility));
            }
        }

        // Mostra il pannello della connessione scelta ("TCP", "RS232", "CAN"), nessuno con ""
        public void SetVisibility(string connection)
        {
            // Matching is exact and case-sensitive: "tcp", or "CANJ1939" from ConnectionType,
            // collapses all three panels.
            TcpVisibility = (connection == "TCP") ? Visibility.Visible : Visibility.Collapsed;
            Rs232Visibility = (connection == "RS232") ? Visibility.Visible : Visibility.Collapsed;
            CanVisibility = (connection == "CAN") ? Visibility.Visible : Visibility.Collapsed;
        }
        #endregion

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// All setters pass nameof explicitly; CallerMemberName supplies the caller's name only
        /// when the argument is left out.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
