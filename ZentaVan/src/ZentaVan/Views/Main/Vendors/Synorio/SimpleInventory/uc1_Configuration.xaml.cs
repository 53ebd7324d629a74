/*
 * Code-behind for the reader configuration sub-view, bound to the shared main view model. Reading
 * asks the model to reload the general ROM section inside its busy wrapper. Writing validates the
 * TCP address, mask and port typed into the model, then packs them with the device address,
 * inventory duration and operational mode into a generic ROM parameter block. It writes that block
 * on a long-running task and, on success, reads the section back so the screen reflects the
 * device. Failures are shown as error messages instead of propagating.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using ZentaVan.Library.Senders;
using ZentaVan.Library;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

namespace ZentaVan.SimpleInventory
{
    public partial class uc1_Configuration : UserControl
    {
        private vm0_Main vm;
        private int inventoryDurationMs = -1; 

        public uc1_Configuration()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;
            this.DataContext = vm;

            InitializeComponent();
        }

        private async void btnRead_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                await this.vm.RunBusyAsync(async () =>
                {
                    // The read result is ignored here; in the write path below, a non-null result
                    // is treated as error text.
                    return await this.vm.GeneralSection_Read();
                });
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        private async void btnWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var args = new ROMParameters_Generic();

                // TryParse overwrites these initial values; on a failed parse the handler returns
                // before they are used.
                var tcpIp = IPAddress.Any; 
                var tcpMask = IPAddress.Any;
                if (IPAddress.TryParse(vm.Tcp_Ip, out tcpIp) == false)
                {
                    App.ShowMessage("IP address format error.", MessageType.Error);
                    return;
                }
                if (IPAddress.TryParse(vm.Tcp_SubNetMask, out tcpMask) == false)
                {
                    App.ShowMessage("Subnet mask format error.", MessageType.Error);
                    return;
                }
                // Accepted range is 0..65535 inclusive; for example, 6000 passes and 70000 is
                // rejected before anything is sent to the device.
                if (vm.Tcp_Port < 0 || vm.Tcp_Port > 65535)
                {
                    App.ShowMessage("Tcp port error.", MessageType.Error);
                    return;
                }

                args.DeviceAddress = vm.DeviceId;
                args.Tcp_IpAddress = tcpIp;
                args.Tcp_SubnetMask = tcpMask;
                args.Tcp_Port = vm.Tcp_Port;
                // Serial settings are sent as zero with no parity, since this screen collects only
                // TCP values.
                args.Serial_BaudRate = 0;
                args.Serial_DataBits = 0;
                args.Serial_StopBits = 0;
                args.Serial_Parity = ParityType.None;
                args.InventoryDuration = vm.InventoryDuration;
                // OperationalMode is a key/value item in the model, and only its key is written.
                args.OperationalMode = vm.OperationalMode.Key;

                var configResult = await this.vm.RunBusyAsync(async () =>
                {
                    // WriteROMParameters is called synchronously, so it runs on its own
                    // long-running task while RunBusyAsync keeps the busy state shown.
                    return await Task.Factory.StartNew(() =>
                    {
                        return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).WriteROMParameters<ROMParameters_Generic>(ROMSections.Generic, args);
                    }, TaskCreationOptions.LongRunning);
                });

                if (configResult.Success)
                {
                    // A read-back after a successful write refreshes the bound fields from the
                    // device; a non-null return is shown as an error.
                    var readingRes = await this.vm.RunBusyAsync(async () =>
                    {
                        return await this.vm.GeneralSection_Read();
                    });

                    if (readingRes != null)
                    {
                        App.ShowMessage(readingRes, MessageType.Error);
                        return;
                    }
                }
                else
                {
                    App.ShowMessage("Command error.", MessageType.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        private void btnInventory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Changing the shared model's level-1 view makes the template selector swap in the
                // inventory sub-view.
                this.vm.SelectedViewLevel1 = ViewsMain.Inventory;
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }
    }
}
