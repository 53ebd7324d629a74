/*
 * Reads, writes and resets sections of a UHF reader's ROM parameters from a configuration panel.
 * The panel groups them as general, antennas, frequencies, and tag plus reader, and each group has
 * a Write, a Read and a Reset handler. Write builds a settings object from the shared main view
 * model and sends it through the app-wide device manager. Reset asks the device to restore that
 * ROM section's defaults. After a successful write or reset, the group is read back into the view
 * model, and a non-null string from any read is shown as an error.
 */
using ZentaVan.Library.DeviceProtocols;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using static ZentaVan.vm0_Main;

namespace ZentaVan
{
    /// <summary>
    /// Interaction logic for uc1_Configuration.xaml
    /// </summary>
    public partial class uc1_Configuration : UserControl
    {
        /// <summary>
        /// Shared main view model, also used as DataContext, so the XAML bindings and these
        /// handlers read and change the same state.
        /// </summary>
        private vm0_Main vm;

        public uc1_Configuration()
        {
            // The cast throws InvalidCastException if the application's main view model is not a
            // vm0_Main.
            this.vm = (vm0_Main)App.AppData.ViewModelMain;

            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Each check stops at the first failure with a message, before anything is sent to the
        /// device, so a bad field never leaves a partly written section.
        /// </summary>
        private async void btnGeneralSection_Write_Click(object sender, RoutedEventArgs e)
        {
            var settings = new ROMParameters_Generic();

            if(!IPAddress.TryParse(vm.Tcp_Ip, out var ip))
            {
                App.ShowMessage("IP address format error.", MessageType.Error);
                return;
            }

            if(!IPAddress.TryParse(vm.Tcp_SubNetMask, out var subnet))
            {
                App.ShowMessage("Subnet mask format error.", MessageType.Error);
                return;
            }

            IPAddress gateway;
            if(string.IsNullOrWhiteSpace(vm.Tcp_Gateway))
            {
                gateway = new IPAddress(new byte[4]);
            }
            else if(!IPAddress.TryParse(vm.Tcp_Gateway, out gateway))
            {
                App.ShowMessage("Gateway format error.", MessageType.Error);
                return;
            }

            // Accepts the full range 0 to 65535 inclusive, so 0 passes and 70000 is rejected.
            if(vm.Tcp_Port < 0 || vm.Tcp_Port > 65535)
            {
                App.ShowMessage("Tcp port error.", MessageType.Error);
                return;
            }

            ParityType parity;
            // Parity arrives as display text; any value other than the three exact names,
            // including null, ends in the default branch and aborts the write.
            switch(vm.Serial_SelectedParity)
            {
                case "None":
                    parity = ParityType.None;
                    break;

                case "Even":
                    parity = ParityType.Even;
                    break;

                case "Odd":
                    parity = ParityType.Odd;
                    break;

                default:
                    App.ShowMessage("Parity error.", MessageType.Error);
                    return;
            }

            // Reached only when every check above has passed, so the parsed addresses and parity
            // are all assigned.
            settings.DeviceAddress = vm.DeviceId;

            settings.Tcp_IpAddress = ip;
            settings.Tcp_SubnetMask = subnet;
            settings.Tcp_Gateway = gateway;
            settings.Tcp_Port = vm.Tcp_Port;

            settings.Serial_BaudRate = vm.Serial_SelectedBaudRate;
            settings.Serial_DataBits = vm.Serial_SelectedDataBits;
            settings.Serial_StopBits = vm.Serial_SelectedStopBits;
            settings.Serial_Parity = parity;

            settings.InventoryDuration = vm.InventoryDuration;

            settings.OperationalMode = vm.OperationalMode.Key;

            // The device call blocks, so it runs in a task started with LongRunning, which hints
            // the scheduler to use a dedicated thread instead of a pool or UI thread. The cast
            // fails at run time if the current device manager does not implement
            // IDefaultUhfReaderManager.
            var result = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).WriteROMParameters(ROMSections.Generic, settings);
                }, TaskCreationOptions.LongRunning);
            });
            // Reading the section back makes the screen show what the device actually stored, not
            // what was typed.
            if(result.Success)
            {
                var tmp = await vm.RunBusyAsync(vm.GeneralSection_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                App.ShowMessage("Command error.", MessageType.Error);
            }
        }

        /// <summary>
        /// Refreshes the general fields from the device without writing anything.
        /// </summary>
        private async void btnGeneralSection_Read_Click(object sender, RoutedEventArgs e)
        {
            var tmp = await vm.RunBusyAsync(vm.GeneralSection_Read);
            if(tmp != null)
                App.ShowMessage(tmp, MessageType.Error);
        }

        /// <summary>
        /// Restores the device's default generic section and then rereads it, so the defaults
        /// appear on screen.
        /// </summary>
        private async void btnGeneralSection_Reset_Click(object sender, RoutedEventArgs e)
        {
            var resp = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ResetROMParametersToDefault(ROMSections.Generic);
                }, TaskCreationOptions.LongRunning);
            });
            if(resp.Success)
            {
                var tmp = await vm.RunBusyAsync(vm.GeneralSection_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                // This handler reports a failed reset as a connection error, while the other
                // handlers use "Command error."
                App.ShowMessage("Connection error...", MessageType.Error);
            }
        }

        private async void btnAntennasSection_Write_Click(object sender, RoutedEventArgs e)
        {
            var settings = new ROMParameters_Antennas();

            // Builds one AntennaParameters per antenna row, in the same order as vm.Antennas.
            settings.Antennas = vm.Antennas.Select(delegate (AntennaViewModel antenna, int i)
            {
                // Powers are multiplied by 100 and cast to ushort, so any fraction below two
                // decimals is dropped; for example, a TxPower of 27.5 is sent as 2750.
                return new AntennaParameters()
                {
                    Number = antenna.Number,
                    TxPower = (ushort)(antenna.TxPower * 100),
                    RxPower = (ushort)(antenna.RxPower * 100),
                    IsActive = antenna.IsActive
                };

            }).ToList();

            var result = await this.vm.RunBusyAsync(delegate 
            { 
                return Task.Factory.StartNew(delegate 
                { 
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).WriteROMParameters(ROMSections.Antennas, settings);
                }, TaskCreationOptions.LongRunning);
            });
            if(result.Success)
            {
                // On success, the antenna rows are reloaded from the device.
                var tmp = await this.vm.RunBusyAsync(this.vm.AntennaSection_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                App.ShowMessage("Command error.", MessageType.Error);
            }
        }

        private async void btnAntennasSection_Read_Click(object sender, RoutedEventArgs e)
        {
            var tmp = await vm.RunBusyAsync(vm.AntennaSection_Read);
            if(tmp != null)
                App.ShowMessage(tmp, MessageType.Error);
        }

        /// <summary>
        /// Restores the antenna section's defaults, then rereads it so the rows show the device
        /// values.
        /// </summary>
        private async void btnAntennasSection_Reset_Click(object sender, RoutedEventArgs e)
        {
            var resp = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ResetROMParametersToDefault(ROMSections.Antennas);
                }, TaskCreationOptions.LongRunning);
            });
            if(resp.Success)
            {
                var tmp = await vm.RunBusyAsync(vm.AntennaSection_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                App.ShowMessage("Command error.", MessageType.Error);
            }
        }

        /// <summary>
        /// The selection is copied into a list first, so the list passed to the view model does not
        /// change when the selection is cleared afterwards.
        /// </summary>
        private void btnFrequenciesAdd_Click(object sender, RoutedEventArgs e)
        {
            // Cast throws if any selected entry is not an AvailableFrequencyItem.
            var selected = lstAvailable.SelectedItems.Cast<AvailableFrequencyItem>().ToList();

            vm.AddSelectedFrequency(selected);

            lstAvailable.SelectedItems.Clear();
        }

        private void btnFrequenciesRemove_Click(object sender, RoutedEventArgs e)
        {
            // Selected entries of the chosen list are expected to be decimal frequencies; unlike
            // adding, removal leaves the list's selection alone.
            var selected = lstSelected.SelectedItems.Cast<decimal>().ToList();

            vm.RemoveSelectedFrequency(selected);
        }

        private async void btnFrequenciesSection_Write_Click(object sender, RoutedEventArgs e)
        {
            var settings = new ROMParameters_FrequenciesChannels();

            // Each frequency is multiplied by 1000 and truncated to UInt32; for example, 865.7
            // becomes 865700. The dwell times are cast straight to ushort.
            settings.Frequencies = vm.Frequencies.Select(x => (UInt32)(x * 1000)).ToList();
            settings.DwellPerFrequencyMs = (ushort)vm.DwellPerFrequencyMs;
            settings.DwellPerAntennaMs = (ushort)vm.DwellPerAntennaMs;

            var result = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).WriteROMParameters(ROMSections.ChannelsFrequencies, settings);
                }, TaskCreationOptions.LongRunning);
            });
            if(result.Success)
            {
                // Rereads the frequency section so the list and dwell values match the device.
                var tmp = await vm.RunBusyAsync(vm.FrequenciesSection_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                App.ShowMessage("Command error.", MessageType.Error);
            }
        }

        private async void btnFrequenciesSection_Read_Click(object sender, RoutedEventArgs e)
        {
            var tmp = await vm.RunBusyAsync(vm.FrequenciesSection_Read);
            if(tmp != null)
                App.ShowMessage(tmp, MessageType.Error);
        }

        /// <summary>
        /// Resets the channel and frequency section to defaults, then reloads it.
        /// </summary>
        private async void btnFrequenciesSection_Reset_Click(object sender, RoutedEventArgs e)
        {
            var resp = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ResetROMParametersToDefault(ROMSections.ChannelsFrequencies);
                }, TaskCreationOptions.LongRunning);
            });
            if(resp.Success)
            {
                var tmp = await vm.RunBusyAsync(vm.FrequenciesSection_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                App.ShowMessage("Command error.", MessageType.Error);
            }
        }

        /// <summary>
        /// Copies the checked radio button's Tag into vm.RfMode; a sender that is not a
        /// RadioButton, or a Tag that is not an RfMode, is ignored.
        /// </summary>
        private void RadioRfMode_Checked(object sender, RoutedEventArgs e)
        {
            if(sender is RadioButton rb && rb.Tag is RfMode mode)
            {
                vm.RfMode = mode;
            }
        }

        /// <summary>
        /// One button writes two ROM sections: tag settings first, then reader settings. A missing
        /// QValue blocks both writes before anything is sent.
        /// </summary>
        private async void btnTagAndReaderSections_Write_Click(object sender, RoutedEventArgs e)
        {
            if(vm.SelectedQValue == null)
            {
                App.ShowMessage("No QValue selected.", MessageType.Error);
                return;
            }

            var setTag = new ROMParameters_TAGSection();
            setTag.Session = vm.Session;
            setTag.Target = vm.Target;
            setTag.RfMode = vm.RfMode;
            // Safe to read .Value here because the null case returned above.
            setTag.QValue = vm.SelectedQValue.Value;

            var setReader = new ROMParameters_Reader();
            setReader.UseAntennaPortAsIdentifier = vm.UseAntennaPortAsIdentifier;
            setReader.RssiUsageMode = vm.RssiUsageMode;
            setReader.UseTagMemoryAsIdentifier = vm.UseTagMemoryAsIdentifier;
            setReader.UseFastIDMode = vm.UseFastIDMode;

            var respTag = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).WriteROMParameters(ROMSections.Tags, setTag);
                }, TaskCreationOptions.LongRunning);
            });
            // Starts after the tag write has finished, and runs even if that write failed.
            var respReader = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).WriteROMParameters(ROMSections.Reader, setReader);
                }, TaskCreationOptions.LongRunning);
            });
            // The combined read only happens when both writes succeeded; otherwise one message
            // covers either failure without saying which section failed.
            if(respTag.Success && respReader.Success)
            {
                var tmp = await vm.RunBusyAsync(vm.TagAndReaderSections_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                App.ShowMessage("Command error.", MessageType.Error);
            }
        }

        private async void btnTagAndReaderSections_Read_Click(object sender, RoutedEventArgs e)
        {
            var tmp = await vm.RunBusyAsync(vm.TagAndReaderSections_Read);
            if(tmp != null)
                App.ShowMessage(tmp, MessageType.Error);
        }

        private async void btnTagAndReaderSections_Reset_Click(object sender, RoutedEventArgs e)
        {
            // Resets the tag section, then the reader section, one after the other and each on its
            // own long-running task.
            var respTag = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ResetROMParametersToDefault(ROMSections.Tags);
                }, TaskCreationOptions.LongRunning);
            });
            var respReader = await vm.RunBusyAsync(delegate
            {
                return Task.Factory.StartNew(delegate
                {
                    return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ResetROMParametersToDefault(ROMSections.Reader);
                }, TaskCreationOptions.LongRunning);
            });
            // Both resets must succeed before the combined tag and reader read runs.
            if(respTag.Success && respReader.Success)
            {
                var tmp = await vm.RunBusyAsync(vm.TagAndReaderSections_Read);
                if(tmp != null)
                    App.ShowMessage(tmp, MessageType.Error);
            }
            else
            {
                App.ShowMessage("Command error.", MessageType.Error);
            }
        }
    }

    /// <summary>
    /// Lets several radio buttons share one RfMode property through a two-value binding. The first
    /// value is the selected mode and the second is the mode of the button being drawn.
    /// </summary>
    public class RfModeMultiConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Checked only when both values are RfMode and equal; fewer than two values, or either
            // value of another type, gives false.
            if(values.Length >= 2 && values[0] is RfMode selectedRfMode && values[1] is RfMode radioPosRfMode)
            {
                return selectedRfMode.Equals(radioPosRfMode);
            }

            return false;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            // Unchecking a button changes nothing, so deselecting one radio never clears the mode;
            // the newly checked button sets it.
            if(!(bool)value)
            {
                return [Binding.DoNothing, Binding.DoNothing];
            }

            // On check, the ConverterParameter is pushed to the first binding, the selected mode,
            // and the second stays unchanged; for example, a parameter of one RfMode value becomes
            // the new selection.
            return [parameter, Binding.DoNothing];
        }
    }
}
