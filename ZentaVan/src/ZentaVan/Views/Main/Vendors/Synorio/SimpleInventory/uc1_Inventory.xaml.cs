/*
 * Code-behind for the inventory sub-view, sharing the main view model with the other sub-views. A
 * scan clears the previous tags, runs the reader's GetInventory on a long-running task inside the
 * model's busy wrapper, then maps each returned tag's EPC, TID, antenna and RSSI into the model's
 * tag list. IsInventoryReading is set for the span of the scan and cleared in finally. The file
 * also holds the template selector that maps the model's level-1 view value to one of four data
 * templates.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Configuration;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using System.Linq;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using ZentaVan.Library.Senders;
using ZentaVan.Library;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

namespace ZentaVan.SimpleInventory
{
    public partial class uc1_Inventory : UserControl 
    {
        private vm0_Main vm;

        public uc1_Inventory()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;
            this.DataContext = vm;
            InitializeComponent();
        }

        private async void btnInventory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                vm.IsInventoryReading = true;

                // The timeout treats the duration as units of 100 ms plus a 5 s margin; for
                // example, InventoryDuration 20 gives 20*100+5000 = 7000 ms.
                int inventoryDurationMs = vm.InventoryDuration * 100 + 5000;                

                // Old tags are cleared before the scan, so a failed scan leaves the list empty.
                this.vm.ClearInventoryTags();

                var inventoryRes = await this.vm.RunBusyAsync(async () =>
                {
                    return await Task.Factory.StartNew(() =>
                    {
                        // Called synchronously on a dedicated long-running thread so the UI stays
                        // responsive; the third argument is the millisecond timeout computed
                        // above.
                        return ((IDefaultUhfReaderManager)App.AppData.DeviceManager).GetInventory(false, true, inventoryDurationMs);
                    }, TaskCreationOptions.LongRunning);
                });

                if (inventoryRes.Success)
                {
                    // Each reader tag becomes an InventoryTagInfo built from EPC, TID, antenna
                    // number and RSSI in that order, and the whole list is handed to the model in
                    // one call.
                    var newInventoryTags = inventoryRes.Data.Tags.Select(x => new vm0_Main.InventoryTagInfo(x.Epc, x.Tid, x.AntennaNumber, x.Rssi)).ToList();
                    this.vm.UpdateInventoryTags(newInventoryTags);
                    return;
                }
                else
                {
                    if (this.vm.IsInventoryReading == false)
                    {
                        App.ShowMessage("Command error.", MessageType.Error);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
            finally
            {
                // Runs on every path, including the early returns, so the reading flag never stays
                // set after a scan.
                this.vm.IsInventoryReading = false;
            }
        }
        private void btnCloseResults_Click(object sender, RoutedEventArgs e)
        {
            vm.IsResultVisible = false;
        }

        private void TotalCount_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Null-safe: with no TidCounts, or an empty collection, the results panel stays
            // hidden.
            if(vm.TidCounts?.Count > 0)
            {
                vm.IsResultVisible = true;
            }
        }

        private void btnConfiguration_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                this.vm.SelectedViewLevel1 = ViewsMain.Configuration;
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Goes back to the connection sub-view without raising Exit, so the main screen
                // itself stays open.
                if (App.AppData.DeviceManager.IsConnected)
                {
                    App.AppData.DeviceManager.Disconnect();
                }

                var window = Window.GetWindow(this);
                if (window != null)
                {
                    window.WindowState = WindowState.Normal;
                }
                this.vm.SelectedViewLevel1 = ViewsMain.Connection;
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }
    }

    /// <summary>
    /// Maps a ViewsMain value to the template held in the matching property; a null item, a
    /// non-ViewsMain item or an unlisted value returns null.
    /// </summary>
    public class ViewsMainTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ConnectionTemplate { get; set; }
        public DataTemplate ConfigurationTemplate { get; set; }
        public DataTemplate InventoryTemplate { get; set; }
        public DataTemplate InventoryDetailsTemplate { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ViewsMain view)
            {
                switch (view)
                {
                    case ViewsMain.Connection:
                        return ConnectionTemplate;

                    case ViewsMain.Configuration:
                        return ConfigurationTemplate;

                    case ViewsMain.Inventory:
                        return InventoryTemplate;

                    case ViewsMain.InventoryDetails:
                        return InventoryDetailsTemplate;

                    default:
                        return null;
                }
            }
            else
            {
                return null;
            }
        }
    }
}
