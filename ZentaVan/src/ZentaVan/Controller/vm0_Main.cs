/*
 * Serves as the WPF view model for configuring and testing a UHF reader reached through
 * App.AppData.DeviceManager. The *_Read methods each run one blocking ReadROMParameters call on a
 * long-running task and copy the result into change-notifying properties. ReadAllConfigurations
 * chains those reads and merges their error strings. The captured device state in
 * OperationalModeEffettivo, UseAntennaPortAsIdentifierEffettivo and UseRssiMaxEffettivo decides
 * which sections are enabled and how incoming tag reads merge into InventoryTags. SetIsObsolete
 * then ages those tags by their last-read time. The rest is form state for the write, read, lock
 * and database test pages, backed by small nested item classes.
 */
using ZentaVan.Library.DeviceProtocols;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace ZentaVan
{
    /// <summary>
    /// Exposes one property per bound field and raises PropertyChanged by explicit name. Device I/O
    /// runs off the calling thread, while results are assigned after the await. When a method is
    /// awaited from the UI thread, those assignments happen back on that thread.
    /// </summary>
    public class vm0_Main : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, so it is shared by every instance. Only the first instance built while
        /// DeviceManager implements IDefaultUhfReaderManager attaches the handler. If the manager
        /// is of another type at that moment, the flag stays false and a later instance tries
        /// again.
        /// </summary>
        private static bool _subscribed;

        private byte _DeviceId;

        private byte _InventoryDuration;

        /// <summary>
        /// Holds one entry of AvailableOperationalModes. An unmatched FirstOrDefault yields
        /// default(KeyValuePair), which has Key 0 and a null Value.
        /// </summary>
        private KeyValuePair<byte, string> _OperationalMode;
        /// <summary>
        /// Keys 0x00, 0x01 and 0x02 are the mode codes compared against the device value in
        /// GeneralSection_Read and against OperationalModeEffettivo in the section-enabled flags.
        /// </summary>
        public ObservableCollection<KeyValuePair<byte, string>> AvailableOperationalModes { get; } = new ObservableCollection<KeyValuePair<byte, string>>
        {
            new KeyValuePair<byte, string>(0x00, "Inventory on demand"),
            new KeyValuePair<byte, string>(0x01, "Real-time reporting (spontaneous)"),
            new KeyValuePair<byte, string>(0x02, "Internal buffer with querying")
        };

        /// <summary>
        /// Order matters: AvailableMemoryBanks and AvailableLockActionsBanks must exist before the
        /// defaults are picked from them. AvailableQValues is already filled by its field
        /// initializer when SelectedQValue is chosen.
        /// </summary>
        public vm0_Main()
        {
            // These are fixed option lists. The values later read from the device are assigned to
            // the Serial_Selected* properties without checking that they appear in these lists.
            Serial_BaudRates = new ObservableCollection<int> { 9600, 19200, 38400, 57600, 115200 };
            Serial_DataBitsOptions = new ObservableCollection<int> { 7, 8 };
            Serial_StopBitsOptions = new ObservableCollection<int> { 1, 2 };
            Serial_ParityOptions = new ObservableCollection<string> { "None", "Even", "Odd" };

            // Antenne
            Antennas = new ObservableCollection<AntennaViewModel>
            {
                new AntennaViewModel { Number = 1, Name = "Antenna 1" },
                new AntennaViewModel { Number = 2, Name = "Antenna 2" },
                new AntennaViewModel { Number = 3, Name = "Antenna 3" },
                new AntennaViewModel { Number = 4, Name = "Antenna 4" }
            };

            // Frequenze
            var defaultFrequencies = new[] { 865.7m, 866.3m, 866.9m, 867.5m };
            // Every default frequency starts enabled. IsEnabled is kept false exactly while the
            // same value is present in Frequencies.
            AvailableFrequencies = new ObservableCollection<AvailableFrequencyItem>(
                defaultFrequencies.Select(f => new AvailableFrequencyItem { Value = f, IsEnabled = true })
            );
            // Starts empty. It is filled by FrequenciesSection_Read or by AddSelectedFrequency.
            Frequencies = new ObservableCollection<decimal>();

            // Memory Banks
            AvailableMemoryBanks = new ObservableCollection<MemoryBankInfo>
            {
                new MemoryBankInfo { Id = 0, Name = "Reserved" },
                new MemoryBankInfo { Id = 1, Name = "EPC" },
                new MemoryBankInfo { Id = 2, Name = "TID" },
                new MemoryBankInfo { Id = 3, Name = "User" }
            };
            // Both sections start on bank Id 1. Since Id values are unique, FirstOrDefault returns
            // that single entry.
            Write_SelectedMemoryBank = AvailableMemoryBanks.FirstOrDefault(b => b.Id == 1);
            Read_SelectedMemoryBank = AvailableMemoryBanks.FirstOrDefault(b => b.Id == 1);

            // The block-count fields start at 1 without going through their setters, so these
            // calls build the initial single block (Index 1, empty Value) in each list.
            Write_UpdateBlocksData();
            Read_UpdateBlocksData();

            // Lock Actions
            AvailableLockActionsBanks = new ObservableCollection<LockActionInfo>
            {
                new LockActionInfo { Id = LockActions.DontChange, Name = "Don't change" },
                new LockActionInfo { Id = LockActions.Lock, Name = "Lock" },
                new LockActionInfo { Id = LockActions.Unlock, Name = "Unlock" },
                new LockActionInfo { Id = LockActions.PermanentlyLock, Name = "Permanently Lock" },
                new LockActionInfo { Id = LockActions.PermanentlyUnlock, Name = "Permanently Unlock" }
            };
            // All five lock targets start on DontChange, so a lock issued without user changes
            // alters nothing.
            Lock_SelectedActionOnKillPassword = AvailableLockActionsBanks.FirstOrDefault(b => b.Id == LockActions.DontChange);
            Lock_SelectedActionOnAccessPassword = AvailableLockActionsBanks.FirstOrDefault(b => b.Id == LockActions.DontChange);
            Lock_SelectedActionOnEPCBank = AvailableLockActionsBanks.FirstOrDefault(b => b.Id == LockActions.DontChange);
            Lock_SelectedActionOnTIDBank = AvailableLockActionsBanks.FirstOrDefault(b => b.Id == LockActions.DontChange);
            Lock_SelectedActionOnUserBank = AvailableLockActionsBanks.FirstOrDefault(b => b.Id == LockActions.DontChange);

            // UHF
            SelectedQValue = AvailableQValues.FirstOrDefault(x => x.Value == 15); // Dynamic Q
            // The key 0x00 exists in the list, so this never falls back to the default pair.
            OperationalMode = AvailableOperationalModes.FirstOrDefault(x => x.Key == 0x00); // Inventory on Demand

            // Guards against attaching the same handler once per constructed view model.
            if (!_subscribed)
            {
                // The pattern match both tests the type and gives the cast reference. A manager of
                // another type is simply not subscribed.
                if (App.AppData.DeviceManager is IDefaultUhfReaderManager mgr)
                {
                    mgr.SpontaneousMessage += Manager_SpontaneousMessage;
                    _subscribed = true;
                }
            }
        }

        void Manager_SpontaneousMessage(object sender, Library.Senders.SenderMessageReceivedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() => { return; });
        }

        /// <summary>
        /// Forwards to the app-wide instance on every get instead of caching it.
        /// </summary>
        public vmMainWindow SharedViewModel => App.AppData.SharedViewModel;

        /// <summary>
        /// Wraps a device action so that IsBusy is true for its whole duration. Connect runs
        /// synchronously first when the manager reports it is not connected. The finally block
        /// clears IsBusy even if Connect or the action throws, and the exception still reaches the
        /// caller.
        /// </summary>
        public async Task RunBusyAsync(Func<Task> action)
        {
            IsBusy = true;
            try
            {
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }
                await action();
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Same busy/connect wrapper as above, but passes through the action's result.
        /// RFChangeActivation uses it to get the ManagerResult back.
        /// </summary>
        public async Task<T> RunBusyAsync<T>(Func<Task<T>> action)
        {
            IsBusy = true;
            try
            {
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }
                return await action();
            }
            finally
            {
                IsBusy = false;
            }
        }

        // CONTROLS _______________________________________________________________
        #region "CONTROLS"

        public byte DeviceId
        {
            get => _DeviceId;
            set
            {
                _DeviceId = value;
                OnPropertyChanged(nameof(DeviceId));
            }
        }

        /// <summary>
        /// Defaults to true, unlike the other flags, which start false.
        /// </summary>
        private bool _ContinuousMode = true;

        public bool ContinuousMode
        {
            get => _ContinuousMode;
            set
            {
                _ContinuousMode = value;
                OnPropertyChanged(nameof(ContinuousMode));
            }
        }

        public byte InventoryDuration
        {
            get => _InventoryDuration;
            set
            {
                _InventoryDuration = value;
                OnPropertyChanged(nameof(InventoryDuration));
            }
        }

        public KeyValuePair<byte, string> OperationalMode
        {
            get => _OperationalMode;
            set
            {
                _OperationalMode = value;
                OnPropertyChanged(nameof(OperationalMode));
            }
        }

        /// <summary>
        /// Reads the four configuration areas in sequence, pausing 50 ms after each, with one
        /// shared busy flag. A section that returns an error string does not stop the later ones.
        /// Any exception skips the remaining reads and lands in the catch.
        /// </summary>
        public async Task ReadAllConfigurations()
        {
            try
            {
                IsBusy = true;
                if (!App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Connect();
                }

                // This call also refreshes OperationalModeEffettivo, which gates the
                // section-enabled flags.
                string? ret1 = await GeneralSection_Read();
                await Task.Delay(50);
                string? ret2 = await AntennaSection_Read();
                await Task.Delay(50);
                string? ret3 = await FrequenciesSection_Read();
                await Task.Delay(50);
                // This call sets the *Effettivo identifier and RSSI flags used by the tag-merging
                // methods.
                string? ret4 = await TagAndReaderSections_Read();
                await Task.Delay(50);

                // Nulls mean success. Distinct keeps first-seen order. For example, "Parity
                // error.", "Command error." and "Command error." become "Parity error. Command
                // error." after the Join below.
                var errors = new[] { ret1, ret2, ret3, ret4 }.Where(x => x != null).Distinct().ToArray();
                if (errors != null && errors.Length > 0)
                {
                    App.ShowMessage(string.Join(" ", errors), MessageType.Error);
                }
            }
            catch (Exception)
            {
                // The specific exception is not shown. Sections after the one that threw keep
                // their previous values.
                App.ShowMessage("Ab error has occured.", MessageType.Error);
            }
            finally
            {
                // Runs on every path, so a failed read never leaves the UI marked busy.
                IsBusy = false;
            }
        }
        #endregion

        // GENERAL SECTION ________________________________________________________
        #region "GENERAL SECTION"

        // COM Settings
        public ObservableCollection<int> Serial_BaudRates { get; set; }

        /// <summary>
        /// Set from the device in GeneralSection_Read and otherwise only through this setter. The
        /// setter raises a notification even when the value is unchanged.
        /// </summary>
        private int _Serial_SelectedBaudRate;
        public int Serial_SelectedBaudRate
        {
            get => _Serial_SelectedBaudRate;
            set
            {
                _Serial_SelectedBaudRate = value;
                OnPropertyChanged(nameof(Serial_SelectedBaudRate));
            }
        }

        public ObservableCollection<int> Serial_DataBitsOptions { get; set; }

        /// <summary>
        /// Holds a raw data-bit count as returned by the device, for example 8.
        /// </summary>
        private int _Serial_SelectedDataBits;
        public int Serial_SelectedDataBits
        {
            get => _Serial_SelectedDataBits;
            set
            {
                _Serial_SelectedDataBits = value;
                OnPropertyChanged(nameof(Serial_SelectedDataBits));
            }
        }

        public ObservableCollection<int> Serial_StopBitsOptions { get; set; }

        /// <summary>
        /// Holds a stop-bit count as an int rather than the System.IO.Ports StopBits enum.
        /// </summary>
        private int _Serial_SelectedStopBits;
        public int Serial_SelectedStopBits
        {
            get => _Serial_SelectedStopBits;
            set
            {
                _Serial_SelectedStopBits = value;
                OnPropertyChanged(nameof(Serial_SelectedStopBits));
            }
        }

        public ObservableCollection<string> Serial_ParityOptions { get; set; }

        /// <summary>
        /// Holds one of the strings in Serial_ParityOptions. GeneralSection_Read maps the device's
        /// ParityType onto exactly these three strings.
        /// </summary>
        private string _Serial_SelectedParity;
        public string Serial_SelectedParity
        {
            get => _Serial_SelectedParity;
            set
            {
                _Serial_SelectedParity = value;
                OnPropertyChanged(nameof(Serial_SelectedParity));
            }
        }


        // TCP/IP Settings
        private string _Tcp_Ip;
        /// <summary>
        /// A text form of the address, filled from the device value's ToString, or an empty string
        /// when the device returns none.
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

        private string _Tcp_SubNetMask;
        public string Tcp_SubNetMask
        {
            get => _Tcp_SubNetMask;
            set
            {
                _Tcp_SubNetMask = value;
                OnPropertyChanged(nameof(Tcp_SubNetMask));
            }
        }

        private string _Tcp_Gateway;
        public string Tcp_Gateway
        {
            get => _Tcp_Gateway;
            set
            {
                _Tcp_Gateway = value;
                OnPropertyChanged(nameof(Tcp_Gateway));
            }
        }

        /// <summary>
        /// Copied as-is from the device. No range check is applied here.
        /// </summary>
        private int _Tcp_Port;
        public int Tcp_Port
        {
            get => _Tcp_Port;
            set
            {
                _Tcp_Port = value;
                OnPropertyChanged(nameof(Tcp_Port));
            }
        }


        /// <summary>
        /// Reads the Generic ROM section. It does not connect on its own, so the caller must
        /// already have connected, as ReadAllConfigurations does. It returns null on success or an
        /// error string, and exceptions are not caught here.
        /// </summary>
        public async Task<string?> GeneralSection_Read()
        {
            // LongRunning gives the blocking device call its own thread, so the awaiting thread
            // stays free while the reader answers.
            var task = Task.Factory.StartNew(() =>
            {
                // The explicit cast throws InvalidCastException if the manager does not implement
                // IDefaultUhfReaderManager.
                return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ReadROMParameters<ROMParameters_Generic>(ROMSections.Generic);
            }, TaskCreationOptions.LongRunning);
            ManagerResult<ROMParameters_Generic> resp = await task;

            if (resp.Success)
            {
                DeviceId = resp.Data.DeviceAddress;
                // A device mode code outside 0x00–0x02 yields the default pair with Key 0, which
                // is then copied into OperationalModeEffettivo below.
                OperationalMode = AvailableOperationalModes.FirstOrDefault(x => x.Key == resp.Data.OperationalMode);
                InventoryDuration = resp.Data.InventoryDuration;

                // Null address objects become empty strings, so the text properties are never null
                // after a successful read.
                Tcp_Ip = resp.Data.Tcp_IpAddress?.ToString() ?? string.Empty;
                Tcp_SubNetMask = resp.Data.Tcp_SubnetMask?.ToString() ?? string.Empty;
                Tcp_Gateway = resp.Data.Tcp_Gateway?.ToString() ?? string.Empty;
                Tcp_Port = resp.Data.Tcp_Port;

                Serial_SelectedBaudRate = resp.Data.Serial_BaudRate;
                Serial_SelectedDataBits = resp.Data.Serial_DataBits;
                Serial_SelectedStopBits = resp.Data.Serial_StopBits;
                // An unknown parity returns early. OperationalModeEffettivo then keeps its
                // previous value, while every property assigned above this switch is already
                // updated.
                switch (resp.Data.Serial_Parity)
                {
                    case ParityType.None: Serial_SelectedParity = "None"; break;
                    case ParityType.Even: Serial_SelectedParity = "Even"; break;
                    case ParityType.Odd: Serial_SelectedParity = "Odd"; break;
                    default: return "Parity error.";
                }

                // Captures the mode as read. Later edits to OperationalMode through its setter do
                // not change which sections are enabled.
                OperationalModeEffettivo = OperationalMode.Key;

                return null;
            }
            else
            {
                // 99 matches no mode key, so DatabaseSectionEnabled, OnDemandEnabled and
                // InventoryEnabled all turn false after a failed read.
                OperationalModeEffettivo = 99;
                return "Command error.";
            }
        }
        #endregion

        // RADIO - ANTENNA SECTION ________________________________________________
        #region "RADIO - ANTENNA SECTION"

        // Antenne
        private ObservableCollection<AntennaViewModel> _Antennas;
        /// <summary>
        /// AntennaSection_Read replaces the whole collection. Raising the notification here lets
        /// bindings switch to the new instance.
        /// </summary>
        public ObservableCollection<AntennaViewModel> Antennas
        {
            get => _Antennas;
            set
            {
                _Antennas = value;
                OnPropertyChanged(nameof(Antennas));
            }
        }

        /// <summary>
        /// Reads the Antennas ROM section and rebuilds Antennas from it. The result is null on
        /// success or "Command error." on failure, and exceptions propagate to the caller.
        /// </summary>
        public async Task<string?> AntennaSection_Read()
        {
            try
            {
                var task = Task.Factory.StartNew(() =>
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ReadROMParameters<ROMParameters_Antennas>(ROMSections.Antennas);
                }, TaskCreationOptions.LongRunning);
                ManagerResult<ROMParameters_Antennas> resp = await task;

                if (resp.Success)
                {
                    // The powers are cast to decimal before dividing, so fractions survive: a raw
                    // 2650 becomes 26.5, not 26. Inactive antennas get 0 for both powers. The list
                    // is ordered by Number whatever order the device uses.
                    Antennas = new ObservableCollection<AntennaViewModel>(
                        resp.Data.Antennas.Select(x => new AntennaViewModel
                        {
                            Number = x.Number,
                            Name = "Antenna " + x.Number.ToString(),
                            TxPower = (x.IsActive) ? ((decimal)x.TxPower) / 100 : 0,       // converto dBM*100 in dBM
                            RxPower = (x.IsActive) ? ((decimal)x.RxPower) / 100 : 0,       // converto dBM*100 in dBM
                            IsActive = x.IsActive
                        }).OrderBy(x => x.Number).ToList());
                    return null;
                }
                else
                {
                    return "Command error.";
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        // RADIO - FREQUENCIES SECTION ____________________________________________
        #region "RADIO - FREQUENCIES SECTION"

        // Frequenze

        // Frequenze disponibili
        public ObservableCollection<AvailableFrequencyItem> AvailableFrequencies
        {
            // A plain auto-property with no notification. Replacing the collection would not
            // update bindings, but changes to each item's IsEnabled do notify.
            get;
            set;
        }

        // Frequenze selezionate
        private ObservableCollection<decimal> _Frequencies;
        /// <summary>
        /// Kept sorted ascending by the methods in this section. Each rebuild replaces the
        /// instance, so code holding an old reference stops seeing changes.
        /// </summary>
        public ObservableCollection<decimal> Frequencies
        {
            get => _Frequencies;
            set
            {
                _Frequencies = value;
                OnPropertyChanged(nameof(Frequencies));
            }
        }

        private int _DwellPerAntennaMs;
        /// <summary>
        /// Copied from the device in FrequenciesSection_Read. No range check is applied here.
        /// </summary>
        public int DwellPerAntennaMs
        {
            get => _DwellPerAntennaMs;
            set
            {
                _DwellPerAntennaMs = value;
                OnPropertyChanged(nameof(DwellPerAntennaMs));
            }
        }

        private int _DwellPerFrequencyMs;
        public int DwellPerFrequencyMs
        {
            get => _DwellPerFrequencyMs;
            set
            {
                _DwellPerFrequencyMs = value;
                OnPropertyChanged(nameof(DwellPerFrequencyMs));
            }
        }
        /// <summary>
        /// Moves the chosen available items into Frequencies. Items already disabled, or whose
        /// value is already present, are skipped. Each added item is disabled, and the list is
        /// re-sorted once at the end. Example: Frequencies {866.9} plus 865.7 and 867.5 gives
        /// {865.7, 866.9, 867.5}.
        /// </summary>
        public void AddSelectedFrequency(List<AvailableFrequencyItem> selectedItems)
        {
            bool added = false;
            foreach (var freq in selectedItems)
            {
                if (freq.IsEnabled && !Frequencies.Contains(freq.Value))
                {
                    Frequencies.Add(freq.Value);
                    freq.IsEnabled = false;
                    added = true;
                }
            }
            if (added)
            {
                // ObservableCollection has no in-place sort, so a new ordered collection is built
                // and assigned.
                Frequencies = new ObservableCollection<decimal>(Frequencies.OrderBy(f => f));
                OnPropertyChanged(nameof(Frequencies));
            }
        }

        /// <summary>
        /// Removes each chosen value and re-enables the matching available item. A value read from
        /// the device that has no entry in AvailableFrequencies is removed without re-enabling
        /// anything.
        /// </summary>
        public void RemoveSelectedFrequency(List<decimal> selectedFrequencies)
        {
            bool removed = false;
            foreach (var freq in selectedFrequencies)
            {
                // Decimal equality compares numeric value, so 865.70m matches 865.7m here and in
                // the lookup below.
                if (Frequencies.Contains(freq))
                {
                    Frequencies.Remove(freq);
                    var avail = AvailableFrequencies.FirstOrDefault(f => f.Value == freq);
                    if (avail != null)
                        avail.IsEnabled = true;
                    removed = true;
                }
            }
            if (removed)
            {
                // Removal keeps the order, but the collection instance is still replaced, matching
                // the add path.
                Frequencies = new ObservableCollection<decimal>(Frequencies.OrderBy(f => f));
                OnPropertyChanged(nameof(Frequencies));
            }
        }

        /// <summary>
        /// Reads the ChannelsFrequencies ROM section into Frequencies and the two dwell times. It
        /// then resyncs IsEnabled on the available list. The result is null on success or "Command
        /// error." on failure.
        /// </summary>
        public async Task<string?> FrequenciesSection_Read()
        {
            try
            {
                var task = Task.Factory.StartNew(() =>
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ReadROMParameters<ROMParameters_FrequenciesChannels>(ROMSections.ChannelsFrequencies);
                }, TaskCreationOptions.LongRunning);
                ManagerResult<ROMParameters_FrequenciesChannels> resp = await task;

                if (resp.Success)
                {
                    // The raw values are divided by 1000 after a decimal cast: 865700 becomes
                    // 865.7. Only results numerically equal to an AvailableFrequencies value will
                    // disable that item below.
                    Frequencies = new ObservableCollection<decimal>(resp.Data.Frequencies.Select(x => ((decimal)x) / 1000).OrderBy(x => x).ToList());
                    DwellPerFrequencyMs = resp.Data.DwellPerFrequencyMs;
                    DwellPerAntennaMs = resp.Data.DwellPerAntennaMs;

                    // Recomputed for every item so that the enabled state mirrors what the device
                    // returned. Values added earlier by AddSelectedFrequency but missing from the
                    // device list become enabled again.
                    foreach (var item in AvailableFrequencies)
                    {
                        item.IsEnabled = !Frequencies.Contains(item.Value);
                    }
                    return null;
                }
                else
                {
                    return "Command error.";
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Sends the activation state through RunBusyAsync, which connects when needed and holds
        /// IsBusy. Both a failed result and any exception, including a failed Connect, come back as
        /// an error string instead of being thrown.
        /// </summary>
        public async Task<string?> RFChangeActivation(bool activate)
        {
            try
            {
                var ret = await RunBusyAsync(() =>
                {
                    return Task.Factory.StartNew(() =>
                    {
                        return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).SetDeviceActivationState(activate);
                    }, TaskCreationOptions.LongRunning);
                });

                if (!ret.Success)
                {
                    return "Command error.";
                }
                return null;
            }
            catch (Exception)
            {
                return "An error has occurred...";
            }
        }
        #endregion

        // RADIO - QVALUES SECTION ________________________________________________
        #region "RADIO - QVALUES SECTION"

        // Q Value
        public class QValueOption
        {
            /// <summary>
            /// Holds a Q value from 0 to 15, as built by AvailableQValues.
            /// </summary>
            public byte Value { get; set; }
            /// <summary>
            /// 15 is labelled "Dynamic"; every other value shows its number.
            /// </summary>
            public string Description => Value == 15 ? "Dynamic" : Value.ToString();
        }

        /// <summary>
        /// Sixteen options with Value 0 to 15. A device Q outside this range finds no match and
        /// leaves SelectedQValue null.
        /// </summary>
        public ObservableCollection<QValueOption> AvailableQValues { get; } = new ObservableCollection<QValueOption>(
            Enumerable.Range(0, 16).Select(i => new QValueOption { Value = (byte)i })
        );

        private QValueOption? _selectedQValue;

        public QValueOption? SelectedQValue
        {
            get => _selectedQValue;
            set
            {
                // Compares by Value, not by reference. Assigning a different object with the same
                // Value is ignored and raises nothing, while switching between null and an option
                // does take effect.
                if (_selectedQValue?.Value != value?.Value)
                {
                    _selectedQValue = value;
                    OnPropertyChanged(nameof(SelectedQValue));
                }
            }
        }
        #endregion

        // RADIO - READER SECTION _________________________________________________
        #region "RADIO - READER SECTION"

        public class RfModeOption
        {
            public RfMode Value { get; set; }
            public string Description { get; set; }
        }

        /// <summary>
        /// A fixed list that pairs each RfMode value with display text, in the order written here.
        /// </summary>
        public List<RfModeOption> RfModes { get; } = new List<RfModeOption>
        {
            new RfModeOption { Value = RfMode.ReadRate_MillerM2, Description = "Optimized Read Rate, Reverse Link Miller M=2" },
            new RfModeOption { Value = RfMode.Etsi_MillerM2, Description = "ETSI standard, Reverse Link Miller M=2" },
            new RfModeOption { Value = RfMode.EtsiDrm_MillerM4, Description = "ETSI DRM, Reverse Link Miller M=4" },
            new RfModeOption { Value = RfMode.ReadRate_FM0, Description = "Optimized Read Rate, Reverse Link FM0" },
            new RfModeOption { Value = RfMode.Etsi_MillerM2_2, Description = "ETSI standard, Reverse Link Miller M=2" },
            new RfModeOption { Value = RfMode.Sensitivity_MillerM8, Description = "Sensitivity mode, Reverse Link Miller M=8" },
            new RfModeOption { Value = RfMode.ReadRate_MillerM4, Description = "Optimized Read Rate, Reverse Link Miller M=4" },
        };

        // Enumerativi
        private RssiUsageMode _rssiUsageMode;
        /// <summary>
        /// Notifies only on a real change. TagAndReaderSections_Read can assign the same value
        /// repeatedly without triggering bindings.
        /// </summary>
        public RssiUsageMode RssiUsageMode
        {
            get => _rssiUsageMode;
            set
            {
                if (_rssiUsageMode != value)
                {
                    _rssiUsageMode = value;
                    OnPropertyChanged(nameof(RssiUsageMode));
                }
            }
        }

        private SessionType _session;
        public SessionType Session
        {
            get => _session;
            set
            {
                if (_session != value)
                {
                    _session = value;
                    OnPropertyChanged(nameof(Session));
                }
            }
        }

        private TargetType _target;
        public TargetType Target
        {
            get => _target;
            set
            {
                if (_target != value)
                {
                    _target = value;
                    OnPropertyChanged(nameof(Target));
                }
            }
        }

        private RfMode _rfMode;
        public RfMode RfMode
        {
            get => _rfMode;
            set
            {
                if (_rfMode != value)
                {
                    _rfMode = value;
                    OnPropertyChanged(nameof(RfMode));
                }
            }
        }

        // Booleani
        
        private bool _useAntennaPortAsIdentifier;
        /// <summary>
        /// Holds the editable setting. Tag merging follows UseAntennaPortAsIdentifierEffettivo,
        /// which only changes when the Reader section is read.
        /// </summary>
        public bool UseAntennaPortAsIdentifier
        {
            get => _useAntennaPortAsIdentifier;
            set
            {
                if (_useAntennaPortAsIdentifier != value)
                {
                    _useAntennaPortAsIdentifier = value;
                    OnPropertyChanged(nameof(UseAntennaPortAsIdentifier));
                }
            }
        }

        private bool _useTagMemoryAsIdentifier;
        public bool UseTagMemoryAsIdentifier
        {
            get => _useTagMemoryAsIdentifier;
            set
            {
                if (_useTagMemoryAsIdentifier != value)
                {
                    _useTagMemoryAsIdentifier = value;
                    OnPropertyChanged(nameof(UseTagMemoryAsIdentifier));
                }
            }
        }

        private bool _useFastIDMode;
        public bool UseFastIDMode
        {
            get => _useFastIDMode;
            set
            {
                if (_useFastIDMode != value)
                {
                    _useFastIDMode = value;
                    OnPropertyChanged(nameof(UseFastIDMode));
                }
            }
        }

        /// <summary>
        /// Reads the Tags section and then the Reader section. A failed Tags read returns before
        /// the Reader command is sent. A failed Reader read leaves the tag-section properties
        /// already updated and the *Effettivo flags unchanged.
        /// </summary>
        public async Task<string?> TagAndReaderSections_Read()
        {
            try
            {
                var task = Task.Factory.StartNew(() =>
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ReadROMParameters<ROMParameters_TAGSection>(ROMSections.Tags);
                }, TaskCreationOptions.LongRunning);
                ManagerResult<ROMParameters_TAGSection> resp1 = await task;

                if (resp1.Success)
                {
                    Session = resp1.Data.Session;
                    Target = resp1.Data.Target;
                    RfMode = resp1.Data.RfMode;
                    // A Q value outside 0–15 leaves SelectedQValue null.
                    SelectedQValue = AvailableQValues.FirstOrDefault(x => x.Value == resp1.Data.QValue);
                    RfMode = resp1.Data.RfMode;
                }
                else
                {
                    return "Command error...";
                }

                var task2 = Task.Factory.StartNew(() =>
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ReadROMParameters<ROMParameters_Reader>(ROMSections.Reader);
                }, TaskCreationOptions.LongRunning);
                ManagerResult<ROMParameters_Reader> resp = await task2;

                if (resp.Success)
                {
                    UseAntennaPortAsIdentifier = resp.Data.UseAntennaPortAsIdentifier;
                    RssiUsageMode = resp.Data.RssiUsageMode;
                    UseTagMemoryAsIdentifier = resp.Data.UseTagMemoryAsIdentifier;
                    UseFastIDMode = resp.Data.UseFastIDMode;

                    // Freezes the identifier rule that UpdateInventoryTags and InsertInventoryTag
                    // use for matching, until the next successful Reader read.
                    UseAntennaPortAsIdentifierEffettivo = UseAntennaPortAsIdentifier;
                    // True only for UseMaximumSeen. Any other RSSI mode makes InsertInventoryTag
                    // overwrite the stored RSSI on each read.
                    UseRssiMaxEffettivo = (resp.Data.RssiUsageMode == RssiUsageMode.UseMaximumSeen);

                    return null;
                }
                else
                {
                    return "Command error.";
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        #endregion

        // TEST - ANTENNA SECTION _________________________________________________
        #region "TEST - ANTENNA SECTION"

        // Antenna selezionata nella combo di test
        private AntennaViewModel _selectedAntenna;
        /// <summary>
        /// Notifies on a reference change. A new AntennaViewModel with identical values still
        /// counts as different.
        /// </summary>
        public AntennaViewModel SelectedAntenna
        {
            get => _selectedAntenna;
            set
            {
                if (_selectedAntenna != value)
                {
                    _selectedAntenna = value;
                    OnPropertyChanged(nameof(SelectedAntenna));
                }
            }
        }

        // Valore power loss digitato
        private decimal? _selectedAntennaPowerLoss;
        /// <summary>
        /// Nullable, so an empty input can be represented as no value instead of zero.
        /// </summary>
        public decimal? SelectedAntennaPowerLoss
        {
            get => _selectedAntennaPowerLoss;
            set
            {
                if (_selectedAntennaPowerLoss != value)
                {
                    _selectedAntennaPowerLoss = value;
                    OnPropertyChanged(nameof(SelectedAntennaPowerLoss));
                }
            }
        }
        #endregion

        // TEST - FIRMWARE LOAD/UPLOAD SECTION ____________________________________
        #region "TEST - FIRMWARE LOAD/UPLOAD SECTION"

        private string _ProductCode;
        /// <summary>
        /// Notifies only when the string actually changes.
        /// </summary>
        public string ProductCode
        {
            get => _ProductCode;
            set
            {
                if (_ProductCode != value)
                {
                    _ProductCode = value;
                    OnPropertyChanged(nameof(ProductCode));
                }
            }
        }

        private string _FirmwareVersion;
        public string FirmwareVersion
        {
            get => _FirmwareVersion;
            set
            {
                if (_FirmwareVersion != value)
                {
                    _FirmwareVersion = value;
                    OnPropertyChanged(nameof(FirmwareVersion));
                }
            }
        }

        private string _FirmwareFileName;
        /// <summary>
        /// Also raises IsFirmwareSelected, because that flag is computed from this value and has no
        /// setter of its own.
        /// </summary>
        public string FirmwareFileName
        {
            get => _FirmwareFileName;
            set
            {
                _FirmwareFileName = value;
                OnPropertyChanged(nameof(FirmwareFileName));
                OnPropertyChanged(nameof(IsFirmwareSelected)); // Per abilitare/disabilitare il bottone Apply
            }
        }

        /// <summary>
        /// A null, empty or whitespace-only file name counts as not selected.
        /// </summary>
        public bool IsFirmwareSelected => !string.IsNullOrWhiteSpace(FirmwareFileName);


        /// <summary>
        /// The private setter means only ClearInventoryTags replaces the instance. All other code
        /// mutates it in place.
        /// </summary>
        private ObservableCollection<InventoryTagInfo> _InventoryTags = new();
        public ObservableCollection<InventoryTagInfo> InventoryTags
        {
            get => _InventoryTags;
            private set
            {
                _InventoryTags = value;
                OnPropertyChanged(nameof(InventoryTags));
            }
        }

        private int _ActiveTagCount;

        /// <summary>
        /// Also raises TotalTagCount, since that total depends on this value.
        /// </summary>
        public int ActiveTagCount
        {
            get => _ActiveTagCount;
            private set
            {
                if (_ActiveTagCount != value)
                {
                    _ActiveTagCount = value;
                    OnPropertyChanged(nameof(ActiveTagCount));
                    OnPropertyChanged(nameof(TotalTagCount));
                }
            }
        }

        private int _ObsoleteTagCount;
        /// <summary>
        /// Like ActiveTagCount, this is only set from inside the class and also refreshes
        /// TotalTagCount.
        /// </summary>
        public int ObsoleteTagCount
        {
            get => _ObsoleteTagCount;
            private set
            {
                if (_ObsoleteTagCount != value)
                {
                    _ObsoleteTagCount = value;
                    OnPropertyChanged(nameof(ObsoleteTagCount));
                    OnPropertyChanged(nameof(TotalTagCount));
                }
            }
        }

        /// <summary>
        /// Reads the backing fields directly. It stays consistent because both count setters raise
        /// its notification.
        /// </summary>
        public int TotalTagCount => _ActiveTagCount + _ObsoleteTagCount;

        // Aggiorna (non sostituisce l'intera collection)
        public virtual void UpdateInventoryTags(List<InventoryTagInfo> newlyRead)
        {
            // Merges a batch of reads into InventoryTags in place, matching by a string key.
            // Matched tags are refreshed and unmatched batch entries are inserted at the top. The
            // active and obsolete counts are left for SetIsObsolete to recompute.
            Dictionary<string, InventoryTagInfo> newlyReadDetails = null;
            if (UseAntennaPortAsIdentifierEffettivo)
            {
                // Each key is the dash-separated EPC hex, then the TID hex if one is present, then
                // the antenna number or "0". For example, EPC 30 00, no TID and antenna 2 give
                // "30-002". Duplicate keys in one batch collapse to their first entry.
                newlyReadDetails = newlyRead
                    .GroupBy(t => BitConverter.ToString(t.Epc) + ((t.Tid != null && t.Tid.Length > 0) ? BitConverter.ToString(t.Tid) : "") + (t.AntennaNumber.HasValue ? t.AntennaNumber.Value.ToString() : "0"))
                    .ToDictionary(x => x.Key, y => y.FirstOrDefault());
            }
            else
            {
                // Without the antenna part, the same tag seen on different antennas counts as one
                // entry.
                newlyReadDetails = newlyRead
                    .GroupBy(t => BitConverter.ToString(t.Epc) + ((t.Tid != null && t.Tid.Length > 0) ? BitConverter.ToString(t.Tid) : ""))
                    .ToDictionary(x => x.Key, y => y.FirstOrDefault());
            }

            int seenCount = 0;
            int missingCount = 0;

            // Each existing tag's key is rebuilt with the same rule used for the batch, so both
            // sides match consistently.
            foreach (var tag in InventoryTags)
            {
                string current = null;
                if (UseAntennaPortAsIdentifierEffettivo)
                {
                    current = BitConverter.ToString(tag.Epc) + ((tag.Tid != null && tag.Tid.Length > 0) ? BitConverter.ToString(tag.Tid) : "") + ((tag.AntennaNumber.HasValue) ? tag.AntennaNumber.Value.ToString() : "0");
                }
                else
                {
                    current = BitConverter.ToString(tag.Epc) + ((tag.Tid != null && tag.Tid.Length > 0) ? BitConverter.ToString(tag.Tid) : "");
                }
                
                if (newlyReadDetails.ContainsKey(current))
                {
                    // The refreshed timestamp is what keeps the tag active when SetIsObsolete
                    // runs.
                    tag.EpcTimestamp = DateTime.Now;
                    // In this path the RSSI is always overwritten; the UseRssiMaxEffettivo rule
                    // applies only in InsertInventoryTag.
                    tag.Rssi = newlyReadDetails[current].Rssi;
                    if (UseAntennaPortAsIdentifierEffettivo)
                        tag.AntennaNumber = newlyReadDetails[current].AntennaNumber;
                    seenCount++;
                    // Removing the match leaves only unseen tags in the dictionary for the insert
                    // loop below. It also prevents a second existing tag with the same key from
                    // matching again.
                    newlyReadDetails.Remove(current);
                }
                else
                {
                    missingCount++;
                }
            }

            // Each insert goes to index 0 and pushes earlier inserts down. The batch objects
            // themselves become the list entries.
            foreach (var newTag in newlyReadDetails.Values)
            {
                newTag.EpcTimestamp = DateTime.Now;
                InventoryTags.Insert(0, newTag);
                seenCount++;
            }
        }

        /// <summary>
        /// Merges a single read. Its key is the EPC alone, or the EPC plus the antenna number (or
        /// "0"); TID is not part of this key, unlike in UpdateInventoryTags.
        /// </summary>
        public void InsertInventoryTag(InventoryTagInfo newTag)
        {
            string current = null;
            if (UseAntennaPortAsIdentifierEffettivo)
                current = BitConverter.ToString(newTag.Epc) + ((newTag.AntennaNumber.HasValue) ? newTag.AntennaNumber.Value.ToString() : "0");
            else
                current = BitConverter.ToString(newTag.Epc);

            bool found = false;
            // The loop has no break, so every existing tag with an equal key is updated.
            foreach (var tag in InventoryTags)
            {
                string saved = null;
                if (UseAntennaPortAsIdentifierEffettivo)
                    saved = BitConverter.ToString(tag.Epc) + ((tag.AntennaNumber.HasValue) ? tag.AntennaNumber.Value.ToString() : "0");
                else
                    saved = BitConverter.ToString(tag.Epc);

                if (current == saved)
                {
                    found = true;

                    // This is a lifted comparison on byte?. If either side is null the result is
                    // false, so in max mode a null on either side keeps the stored RSSI. Otherwise
                    // a larger raw byte wins: 200 (-56 dBm) replaces 190 (-66 dBm).
                    if (UseRssiMaxEffettivo)
                    {
                        if (newTag.Rssi > tag.Rssi)
                        {
                            tag.Rssi = newTag.Rssi;
                        }
                    }
                    else
                    {
                        tag.Rssi = newTag.Rssi;
                    }
                    // A missing antenna is stored as 0, so AntennaDisplay then shows "0" rather
                    // than "N/A".
                    tag.AntennaNumber = (newTag.AntennaNumber.HasValue) ? newTag.AntennaNumber : 0;
                    // A null count stays null. Tags added by UpdateInventoryTags have a null
                    // count, so they are never counted here.
                    tag.ReadCount = (tag.ReadCount == null) ? null : tag.ReadCount + 1;
                    tag.IsObsolete = false;
                    tag.EpcTimestamp = DateTime.Now;
                }
            }
            
            // A new tag starts with a count of 1, goes to the top, and increases ActiveTagCount
            // directly without waiting for SetIsObsolete.
            if (!found)
            {
                newTag.EpcTimestamp = DateTime.Now;
                newTag.IsObsolete = false;
                newTag.ReadCount = 1;
                InventoryTags.Insert(0, newTag);
                ActiveTagCount++;
            }
        }
        
        // Master
        public void SetIsObsolete()
        {
            // Reclassifies every tag by the time since its last read and sets both counters from
            // this single pass.
            int active = 0;
            int obsolete = 0;
            var now = DateTime.Now;
            // Worked examples: an InventoryDuration of 20 gives 1.5 × 20 × 100 = 3000 ms; 5 gives
            // 750, raised to the 1000 ms floor; 0 also gives 1000.
            var detachedTime = Math.Max(1000, 1.5 * InventoryDuration * 100);    // se il tag non viene letto da almeno 1.5x il tempo di inventariazione, si considera scomparso
            foreach (var tag in InventoryTags)
            {
                // The comparison is strict, so a tag read exactly detachedTime ms ago is still
                // active.
                if ((now - tag.EpcTimestamp).TotalMilliseconds > detachedTime)
                {
                    tag.IsObsolete = true;
                    obsolete++;
                }
                else
                {
                    tag.IsObsolete = false;
                    active++;
                }
            }
            // Assigning both counters raises TotalTagCount at most twice, and only when a value
            // changes.
            ActiveTagCount = active;
            ObsoleteTagCount = obsolete;
        }

        public void ClearInventoryTags()
        {
            // Replaces the instance rather than clearing it, and notifies bindings through the
            // private setter.
            InventoryTags = new ObservableCollection<InventoryTagInfo>();
            ActiveTagCount = 0;
            ObsoleteTagCount = 0;
        }

        private bool _GetRssiInfo;
        /// <summary>
        /// Notifies on every set, even when the value is unchanged.
        /// </summary>
        public bool GetRssiInfo
        {
            get => _GetRssiInfo;
            set
            {
                _GetRssiInfo = value;
                OnPropertyChanged(nameof(GetRssiInfo));
            }
        }

        private bool _GetAntennaInfo;
        public bool GetAntennaInfo
        {
            get => _GetAntennaInfo;
            set
            {
                _GetAntennaInfo = value;
                OnPropertyChanged(nameof(GetAntennaInfo));
            }
        }

        private bool _isInventoryReading;
        /// <summary>
        /// Backing state for InventoryRead_IsReading. Setting this property directly skips
        /// InventoryRead_StateEvent.
        /// </summary>
        public bool IsInventoryReading
        {
            get => _isInventoryReading;
            set
            {
                if (_isInventoryReading != value)
                {
                    _isInventoryReading = value;
                    OnPropertyChanged(nameof(IsInventoryReading));
                }
            }
        }

        // Stato della lettura inventario ripetuta (uc2_Inventory)
        public event Action? InventoryRead_StateEvent;

        /// <summary>
        /// Shares its state with IsInventoryReading. On a real change it raises both property names
        /// and then InventoryRead_StateEvent, so listeners see the new value.
        /// </summary>
        public bool InventoryRead_IsReading
        {
            get => IsInventoryReading;
            set
            {
                if (IsInventoryReading != value)
                {
                    IsInventoryReading = value;
                    OnPropertyChanged(nameof(InventoryRead_IsReading));
                    InventoryRead_StateEvent?.Invoke();
                }
            }
        }

        private bool _InventoryRead_SearchComplete;
        /// <summary>
        /// A real change raises the same InventoryRead_StateEvent used by the reading flag, so one
        /// listener can react to either.
        /// </summary>
        public bool InventoryRead_SearchComplete
        {
            get => _InventoryRead_SearchComplete;
            set
            {
                if (_InventoryRead_SearchComplete != value)
                {
                    _InventoryRead_SearchComplete = value;
                    OnPropertyChanged(nameof(InventoryRead_SearchComplete));
                    InventoryRead_StateEvent?.Invoke();
                }
            }
        }

        // Termina la lettura in corso
        public void InventoryRead_StopProcess()
        {
            // Only clears the flag and raises the event. Any reading loop must check the flag
            // itself to stop.
            InventoryRead_IsReading = false;
        }

        /// <summary>
        /// One row of the inventory grid. The EPC split and display strings are fixed at
        /// construction. AntennaNumber, Rssi and ReadCount notify both their own name and their
        /// display text.
        /// </summary>
        public class InventoryTagInfo : INotifyPropertyChanged
        {
            /// <summary>
            /// The backing fields are public, and writing them directly skips change notification.
            /// </summary>
            public byte[] _Epc;
            public byte? _AntennaNumber;
            public byte? _Rssi;
            /// <summary>
            /// Set only in the constructor. InsertInventoryTag's max logic works on Rssi instead.
            /// </summary>
            public byte? MaxRssi;
            public int? _ReadCount;

            public byte[] Epc
            {
                get => _Epc;
                set
                {
                    // This is a reference comparison, so assigning a new array with the same bytes
                    // still counts as a change.
                    if (_Epc != value)
                    {
                        _Epc = value;
                        OnPropertyChanged(nameof(EpcPCDisplay));
                        OnPropertyChanged(nameof(EpcValueDisplay));
                        OnPropertyChanged(nameof(EpcCRCDisplay));
                    }
                }
            }
            /// <summary>
            /// The three parts and their display strings are get-only, computed once from the Epc
            /// passed to the constructor.
            /// </summary>
            public byte[] EpcPC { get; }
            public byte[] EpcValue { get; }
            public byte[] EpcCRC { get; }

            public DateTime EpcTimestamp { get; set; }

            public byte? AntennaNumber
            {
                get => _AntennaNumber;
                set
                {
                    if (_AntennaNumber != value)
                    {
                        _AntennaNumber = value;
                        OnPropertyChanged(nameof(AntennaNumber));
                        OnPropertyChanged(nameof(AntennaDisplay));
                    }
                }
            }

            public byte? Rssi
            {
                get => _Rssi;
                set
                {
                    if (_Rssi != value)
                    {
                        _Rssi = value;
                        OnPropertyChanged(nameof(Rssi));
                        OnPropertyChanged(nameof(RssiDisplay));
                    }
                }
            }

            public int? ReadCount
            {
                get => _ReadCount;
                set
                {
                    if (_ReadCount != value)
                    {
                        _ReadCount = value;
                        OnPropertyChanged(nameof(ReadCount));
                        OnPropertyChanged(nameof(CountDisplay));
                    }
                }
            }

            public string EpcPCDisplay { get; }
            public string EpcValueDisplay { get; }
            public string EpcCRCDisplay { get; }
            /// <summary>
            /// Subtracts 256 from the raw byte: 200 shows as "-56 dBm". A null RSSI shows "N/A".
            /// </summary>
            public string RssiDisplay => Rssi is null ? "N/A" : Rssi - 256 + " dBm";
            public string AntennaDisplay => AntennaNumber?.ToString() ?? "N/A";
            /// <summary>
            /// Returns null rather than text when there is no count, so the cell shows nothing.
            /// </summary>
            public string CountDisplay => ReadCount is null ? null : ReadCount.Value.ToString();

            /// <summary>
            /// Splits the EPC into its first 2 bytes, the middle and its last 2 bytes. For example,
            /// 16 bytes give 2/12/2. With fewer than 4 bytes the parts overlap: {A,B,C} gives PC "A
            /// B", an empty middle and CRC "B C".
            /// </summary>
            public InventoryTagInfo(byte[] epc, byte[] tid, byte? antennaNumber, byte? rssi)
            {
                // A null EPC becomes an empty array, so the Take/Skip calls below and key building
                // never see null.
                Epc = epc ?? Array.Empty<byte>();
                AntennaNumber = antennaNumber;
                Rssi = rssi;
                MaxRssi = rssi;

                EpcPC = Epc.Take(2).ToArray();
                EpcValue = Epc.Skip(2).SkipLast(2).ToArray();
                EpcCRC = Epc.TakeLast(2).ToArray();

                EpcPCDisplay = string.Join(" ", EpcPC.Select(x => x.ToString("X2")));
                EpcValueDisplay = string.Join(" ", EpcValue.Select(x => x.ToString("X2")));
                EpcCRCDisplay = string.Join(" ", EpcCRC.Select(x => x.ToString("X2")));

                // Stamped at creation. UpdateInventoryTags and InsertInventoryTag set it again
                // when the tag is merged.
                EpcTimestamp = DateTime.Now;

                // A null TID becomes an empty array with a null TidDisplay. An empty non-null TID
                // gets an empty display string instead.
                Tid = tid ?? Array.Empty<byte>();
                TidDisplay = (tid is not null) ? string.Join(" ", Tid.Select(x => x.ToString("X2"))) : null;
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }



            public byte[] _Tid;
            public byte[] Tid
            {
                get => _Tid;
                set
                {
                    if (_Tid != value)
                    {
                        _Tid = value;
                        OnPropertyChanged(nameof(TidDisplay));
                    }
                }
            }
            /// <summary>
            /// Get-only and computed once in the constructor from the TID given there.
            /// </summary>
            public string? TidDisplay { get; }




            private bool _IsObsolete;

            /// <summary>
            /// Set by SetIsObsolete and cleared by InsertInventoryTag when the tag is read again.
            /// </summary>
            public bool IsObsolete
            {
                get => _IsObsolete;
                set
                {
                    if (_IsObsolete != value)
                    {
                        _IsObsolete = value;
                        OnPropertyChanged(nameof(IsObsolete));
                    }
                }
            }

        }
        #endregion

        // TEST - WRITE SECTION ___________________________________________________
        #region "TEST - WRITE SECTION"

        private string _TagId;
        /// <summary>
        /// Holds text exactly as entered; no format check is applied in this property.
        /// </summary>
        public string TagId
        {
            get => _TagId;
            set
            {
                _TagId = value;
                OnPropertyChanged(nameof(TagId));
            }
        }

        private string _AccessPassword;
        /// <summary>
        /// Kept as a string; any hex parsing happens outside this property.
        /// </summary>
        public string AccessPassword
        {
            get => _AccessPassword;
            set
            {
                _AccessPassword = value;
                OnPropertyChanged(nameof(AccessPassword));
            }
        }

        private string _KillPassword;
        public string KillPassword
        {
            get => _KillPassword;
            set
            {
                _KillPassword = value;
                OnPropertyChanged(nameof(KillPassword));
            }
        }

        private string _NewEpc;
        public string NewEpc
        {
            get => _NewEpc;
            set
            {
                _NewEpc = value;
                OnPropertyChanged(nameof(NewEpc));
            }
        }

        private MemoryBankInfo _Write_SelectedMemoryBank;
        public MemoryBankInfo Write_SelectedMemoryBank
        {
            get => _Write_SelectedMemoryBank;
            set
            {
                _Write_SelectedMemoryBank = value;
                OnPropertyChanged(nameof(Write_SelectedMemoryBank));
            }
        }

        private int _Write_StartAddress;
        public int Write_StartAddress
        {
            get => _Write_StartAddress;
            set
            {
                _Write_StartAddress = value;
                OnPropertyChanged(nameof(Write_StartAddress));
            }
        }

        /// <summary>
        /// Starts at 1, matching the single block the constructor creates. A real change resizes
        /// Write_BlocksData immediately.
        /// </summary>
        private int _Write_BlockCount = 1;
        public int Write_BlockCount
        {
            get => _Write_BlockCount;
            set
            {
                if (_Write_BlockCount != value)
                {
                    _Write_BlockCount = value;
                    OnPropertyChanged(nameof(Write_BlockCount));
                    Write_UpdateBlocksData();
                }
            }
        }

        /// <summary>
        /// Write_UpdateBlocksData edits whatever instance this field holds, so replacing it through
        /// the setter changes which list is resized.
        /// </summary>
        public ObservableCollection<DataBlockInfo> _Write_BlocksData = new();
        public ObservableCollection<DataBlockInfo> Write_BlocksData
        {
            get => _Write_BlocksData;
            set
            {
                _Write_BlocksData = value;
                OnPropertyChanged(nameof(Write_BlocksData));
            }
        }

        // Aggiorna la lista dei blocchi in base al numero di blocchi
        void Write_UpdateBlocksData()
        {
            // Negative counts clear the list. Going from 3 to 1 removes blocks 3 and 2. Going from
            // 1 to 3 appends Index 2 and 3 with empty values, and surviving blocks keep their
            // text.
            int count = Math.Max(0, Write_BlockCount);

            // Rimuove eccesso
            while (_Write_BlocksData.Count > count)
                _Write_BlocksData.RemoveAt(_Write_BlocksData.Count - 1);

            // Aggiunge blocchi se necessario
            while (_Write_BlocksData.Count < count)
                _Write_BlocksData.Add(new DataBlockInfo { Index = _Write_BlocksData.Count + 1, Value = string.Empty });
        }
        #endregion

        // TEST - READ SECTION ____________________________________________________
        #region "TEST - READ SECTION"

        private MemoryBankInfo _Read_SelectedMemoryBank;
        public MemoryBankInfo Read_SelectedMemoryBank
        {
            get => _Read_SelectedMemoryBank;
            set
            {
                _Read_SelectedMemoryBank = value;
                OnPropertyChanged(nameof(Read_SelectedMemoryBank));
            }
        }

        private int _Read_StartAddress;
        public int Read_StartAddress
        {
            get => _Read_StartAddress;
            set
            {
                _Read_StartAddress = value;
                OnPropertyChanged(nameof(Read_StartAddress));
            }
        }

        private int _Read_BlockCount = 1;
        /// <summary>
        /// Works like Write_BlockCount but resizes Read_BlocksData instead.
        /// </summary>
        public int Read_BlockCount
        {
            get => _Read_BlockCount;
            set
            {
                if (_Read_BlockCount != value)
                {
                    _Read_BlockCount = value;
                    OnPropertyChanged(nameof(Read_BlockCount));
                    Read_UpdateBlocksData();
                }
            }
        }

        /// <summary>
        /// Same ownership rule as _Write_BlocksData: resizing acts on the instance held in this
        /// field.
        /// </summary>
        public ObservableCollection<DataBlockInfo> _Read_BlocksData = new();
        public ObservableCollection<DataBlockInfo> Read_BlocksData
        {
            get => _Read_BlocksData;
            set
            {
                _Read_BlocksData = value;
                OnPropertyChanged(nameof(Read_BlocksData));
            }
        }

        // Aggiorna la lista dei blocchi in base al numero di blocchi
        void Read_UpdateBlocksData()
        {
            // Same resize rule as the write list: indexes are 1-based and count equals Index for
            // the last block.
            int count = Math.Max(0, Read_BlockCount);

            // Rimuove eccesso
            while (_Read_BlocksData.Count > count)
                _Read_BlocksData.RemoveAt(_Read_BlocksData.Count - 1);

            // Aggiunge blocchi se necessario
            while (_Read_BlocksData.Count < count)
                _Read_BlocksData.Add(new DataBlockInfo { Index = _Read_BlocksData.Count + 1, Value = string.Empty });
        }
        #endregion

        // TEST - WRITE / READ COMMON SECTION _____________________________________
        #region "TEST - WRITE COMMON SECTION"

        private ObservableCollection<MemoryBankInfo> _AvailableMemoryBanks;
        /// <summary>
        /// Shared by the write and read sections. Both selections point to items of this list.
        /// </summary>
        public ObservableCollection<MemoryBankInfo> AvailableMemoryBanks
        {
            get => _AvailableMemoryBanks;
            set
            {
                _AvailableMemoryBanks = value;
                OnPropertyChanged(nameof(AvailableMemoryBanks));
            }
        }
        #endregion

        // TEST - LOCK SECTION ____________________________________________________
        #region "TEST - LOCK SECTION"

        private LockActionInfo _Lock_SelectedActionOnKillPassword;
        /// <summary>
        /// Starts on DontChange like the other four lock targets.
        /// </summary>
        public LockActionInfo Lock_SelectedActionOnKillPassword
        {
            get => _Lock_SelectedActionOnKillPassword;
            set
            {
                _Lock_SelectedActionOnKillPassword = value;
                OnPropertyChanged(nameof(Lock_SelectedActionOnKillPassword));
            }
        }

        private LockActionInfo _Lock_SelectedActionOnAccessPassword;
        public LockActionInfo Lock_SelectedActionOnAccessPassword
        {
            get => _Lock_SelectedActionOnAccessPassword;
            set
            {
                _Lock_SelectedActionOnAccessPassword = value;
                OnPropertyChanged(nameof(Lock_SelectedActionOnAccessPassword));
            }
        }

        private LockActionInfo _Lock_SelectedActionOnEPCBank;
        public LockActionInfo Lock_SelectedActionOnEPCBank
        {
            get => _Lock_SelectedActionOnEPCBank;
            set
            {
                _Lock_SelectedActionOnEPCBank = value;
                OnPropertyChanged(nameof(Lock_SelectedActionOnEPCBank));
            }
        }

        private LockActionInfo _Lock_SelectedActionOnTIDBank;
        public LockActionInfo Lock_SelectedActionOnTIDBank
        {
            get => _Lock_SelectedActionOnTIDBank;
            set
            {
                _Lock_SelectedActionOnTIDBank = value;
                OnPropertyChanged(nameof(Lock_SelectedActionOnTIDBank));
            }
        }

        private LockActionInfo _Lock_SelectedActionOnUserBank;
        public LockActionInfo Lock_SelectedActionOnUserBank
        {
            get => _Lock_SelectedActionOnUserBank;
            set
            {
                _Lock_SelectedActionOnUserBank = value;
                OnPropertyChanged(nameof(Lock_SelectedActionOnUserBank));
            }
        }

        private ObservableCollection<LockActionInfo> _AvailableLockActionsBanks;
        /// <summary>
        /// The constructor's list holds each LockActions value once, so the FirstOrDefault lookups
        /// always hit.
        /// </summary>
        public ObservableCollection<LockActionInfo> AvailableLockActionsBanks
        {
            get => _AvailableLockActionsBanks;
            set
            {
                _AvailableLockActionsBanks = value;
                OnPropertyChanged(nameof(AvailableLockActionsBanks));
            }
        }
        #endregion

        // TEST - DB PAGE SECTION _________________________________________________
        #region "TEST - DB PAGE SECTION"

        private ObservableCollection<DatabaseTagInfo> _DatabaseTags = new();
        /// <summary>
        /// The private setter means only ClearDatabaseTags replaces the instance.
        /// </summary>
        public ObservableCollection<DatabaseTagInfo> DatabaseTags
        {
            get => _DatabaseTags;
            private set
            {
                _DatabaseTags = value;
                OnPropertyChanged(nameof(DatabaseTags));
            }
        }

        /// <summary>
        /// Appends with no de-duplication. Each insert at index 0 reverses the batch: [A, B, C]
        /// ends up as C, B, A above the older rows.
        /// </summary>
        public void UpdateDatabaseTags(List<DatabaseTagInfo> newlyRead)
        {
            foreach (var newTag in newlyRead)
            {
                DatabaseTags.Insert(0, newTag);     // Vecchi tag in fondo, nuovi tag in testa
            }
        }

        public void ClearDatabaseTags()
        {
            // Drops all rows by swapping in a new collection, which notifies bindings.
            DatabaseTags = new ObservableCollection<DatabaseTagInfo>();
        }

        /// <summary>
        /// A database row. Unlike InventoryTagInfo, its RssiDisplay and AntennaDisplay are fixed at
        /// construction, so later changes to Rssi or AntennaNumber do not refresh them.
        /// </summary>
        public class DatabaseTagInfo : INotifyPropertyChanged
        {
            public byte[] _Epc;
            public byte? _AntennaNumber;
            public byte? _Rssi;

            public byte[] Epc
            {
                get => _Epc;
                set
                {
                    if (_Epc != value)
                    {
                        _Epc = value;
                        OnPropertyChanged(nameof(EpcPCDisplay));
                        OnPropertyChanged(nameof(EpcValueDisplay));
                        OnPropertyChanged(nameof(EpcCRCDisplay));
                    }
                }
            }
            public byte[] EpcPC { get; }
            public byte[] EpcValue { get; }
            public byte[] EpcCRC { get; }

            public byte? AntennaNumber
            {
                get => _AntennaNumber;
                set
                {
                    if (_AntennaNumber != value)
                    {
                        _AntennaNumber = value;
                        OnPropertyChanged(nameof(AntennaNumber));
                    }
                }
            }

            public byte? Rssi
            {
                get => _Rssi;
                set
                {
                    if (_Rssi != value)
                    {
                        _Rssi = value;
                        OnPropertyChanged(nameof(Rssi));
                    }
                }
            }

            public string EpcPCDisplay { get; }
            public string EpcValueDisplay { get; }
            public string EpcCRCDisplay { get; }

            public string RssiDisplay { get; }
            public string AntennaDisplay { get; }

            public DatabaseTagInfo(byte[] epc, byte? antennaNumber, byte? rssi)
            {
                Epc = epc ?? Array.Empty<byte>();
                AntennaNumber = antennaNumber;
                Rssi = rssi;

                // Uses the same 2-byte PC, middle and 2-byte CRC split as InventoryTagInfo.
                EpcPC = Epc.Take(2).ToArray();
                EpcValue = Epc.Skip(2).SkipLast(2).ToArray();
                EpcCRC = Epc.TakeLast(2).ToArray();

                EpcPCDisplay = string.Join(" ", EpcPC.Select(x => x.ToString("X2")));
                EpcValueDisplay = string.Join(" ", EpcValue.Select(x => x.ToString("X2")));
                EpcCRCDisplay = string.Join(" ", EpcCRC.Select(x => x.ToString("X2")));

                // Uses the same -256 offset as InventoryTagInfo: a raw 180 shows as "-76 dBm".
                RssiDisplay = Rssi is null ? "N/A" : Rssi - 256 + " dBm";
                AntennaDisplay = AntennaNumber?.ToString() ?? "N/A";
            }

            public event PropertyChangedEventHandler? PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        private byte _MaxRecords = 1;
        /// <summary>
        /// A byte, so the limit ranges from 0 to 255 and starts at 1.
        /// </summary>
        public byte MaxRecords
        {
            get => _MaxRecords;
            set
            {
                _MaxRecords = value;
                OnPropertyChanged(nameof(MaxRecords));
            }
        }

        private bool _DeleteAfterReading;
        public bool DeleteAfterReading
        {
            get => _DeleteAfterReading;
            set
            {
                _DeleteAfterReading = value;
                OnPropertyChanged(nameof(DeleteAfterReading));
            }
        }

        private long _RecordCount;
        /// <summary>
        /// Stored as a long, so counts above int range are kept.
        /// </summary>
        public long RecordCount
        {
            get => _RecordCount;
            set
            {
                _RecordCount = value;
                OnPropertyChanged(nameof(RecordCount));
            }
        }
        #endregion

        // _______________________________________________________________________
        #region "Misc Properties"

        private ViewsMain _selectedViewLevel1;
        public ViewsMain SelectedViewLevel1
        {
            get => _selectedViewLevel1;
            set
            {
                _selectedViewLevel1 = value;
                OnPropertyChanged(nameof(SelectedViewLevel1));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Most callers pass nameof explicitly. CallerMemberName only fills the name when it is
        /// omitted.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Raises the busy flag and yields twice so that the UI can show it before the caller's
        /// work starts. It never clears IsBusy, so the caller must reset it.
        /// </summary>
        public async Task ImpostaIsBusyTrue()
        {
            IsBusy = true;
            await Task.Delay(1);            // lascia far partire il binding
            await Dispatcher.Yield(DispatcherPriority.Background); // lascia aggiornare la UI
        }


        #endregion

        // Nuovi
        private bool _IsBusy;
        /// <summary>
        /// A single flag, not a counter. When busy sections overlap, the first one to finish clears
        /// it while the others are still running.
        /// </summary>
        public bool IsBusy
        {
            get => _IsBusy;
            set
            {
                _IsBusy = value;
                OnPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Starts at 99, which matches no mode key, so every mode-gated section is disabled until
        /// GeneralSection_Read succeeds.
        /// </summary>
        private byte _OperationalModeEffettivo = 99;        // Compatibilità
        public byte OperationalModeEffettivo
        {
            get => _OperationalModeEffettivo;
            set
            {
                _OperationalModeEffettivo = value;
                // Raises the dependent flags rather than its own name, since those flags are what
                // the bindings read.
                OnPropertyChanged(nameof(AllCommandsEnabled));
                OnPropertyChanged(nameof(DatabaseSectionEnabled));
                OnPropertyChanged(nameof(OnDemandEnabled));
                OnPropertyChanged(nameof(InventoryEnabled));
            }
        }

        private bool _UseRssiMaxEffettivo;      // Compatibilità
        /// <summary>
        /// Raises no notification; only the tag-merging methods read it.
        /// </summary>
        public bool UseRssiMaxEffettivo
        {
            get => _UseRssiMaxEffettivo;
            set => _UseRssiMaxEffettivo = value;
        }

        private bool _UseAntennaPortAsIdentifierEffettivo;      // Compatibilità
        public bool UseAntennaPortAsIdentifierEffettivo
        {
            get => _UseAntennaPortAsIdentifierEffettivo;
            set => _UseAntennaPortAsIdentifierEffettivo = value;
        }

        /// <summary>
        /// A constant, so it never needs a change notification.
        /// </summary>
        public bool AllCommandsEnabled => true;
        /// <summary>
        /// Mode 0x02 enables only the database section.
        /// </summary>
        public bool DatabaseSectionEnabled => _OperationalModeEffettivo == 0x02;
        /// <summary>
        /// Only mode 0x00 enables on-demand commands.
        /// </summary>
        public bool OnDemandEnabled => _OperationalModeEffettivo == 0x00;
        /// <summary>
        /// Modes 0x00 and 0x01 enable inventory. For example, 0x00 enables both on-demand and
        /// inventory, while 0x02 enables neither.
        /// </summary>
        public bool InventoryEnabled => (_OperationalModeEffettivo == 0x00 || _OperationalModeEffettivo == 0x01);

        /// <summary>
        /// A plain data holder without notification. AntennaSection_Read updates the UI by
        /// replacing the whole Antennas collection.
        /// </summary>
        public class AntennaViewModel
        {
            public byte Number { get; set; }
            public string Name { get; set; }
            public bool IsActive { get; set; }
            public decimal TxPower { get; set; }
            public decimal RxPower { get; set; }
        }

        /// <summary>
        /// An entry in the frequency picker. IsEnabled raises PropertyChanged on every set, even
        /// when the value is unchanged.
        /// </summary>
        public class AvailableFrequencyItem : INotifyPropertyChanged
        {
            private bool _isEnabled;

            public decimal Value { get; set; }

            public bool IsEnabled
            {
                get => _isEnabled;
                set
                {
                    _isEnabled = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// One editable block row. Index is 1-based and assigned by the UpdateBlocksData methods.
        /// </summary>
        public class DataBlockInfo : INotifyPropertyChanged
        {
            private string _value;

            public int Index { get; set; }

            public string Value
            {
                get => _value;
                set
                {
                    if (_value != value)
                    {
                        _value = value;
                        OnPropertyChanged(nameof(Value));
                    }
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged(string propName)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
            }
        }

        /// <summary>
        /// A memory bank option. The constructor fills Id 0 to 3, and the Write and Read selections
        /// default to Id 1.
        /// </summary>
        public class MemoryBankInfo
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Pairs a LockActions value with its display name for the lock combos.
        /// </summary>
        public class LockActionInfo
        {
            public LockActions Id { get; set; }
            public string Name { get; set; }
        }
    }
}
