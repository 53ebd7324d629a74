/*
 * Code-behind for the inventory view, which repeats reader inventory passes until they are
 * stopped, a pass fails or the configured duration runs out. Tags are collected in the shared main
 * view model. They are cleared at the start of each run and again when the view unloads. The stop
 * button's visibility follows vm.IsInventoryReading; it is refreshed at every state change made
 * here and through InventoryRead_StateEvent while the view is loaded.
 */
using ZentaVan.Library.DeviceProtocols;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static ZentaVan.vm0_Main;

namespace ZentaVan
{
    /// <summary>
    /// Lógica de interacción para Uc2_Inventory.xaml
    /// </summary>
    public partial class uc2_Inventory : UserControl
    {
        private vm0_Main vm;
        private int inventoryDurationMs = -1;               // Temporali. Cache della durata recuperata dal modulo

        #region === INIT ===

        public uc2_Inventory()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;
            InitializeComponent();
            DataContext = vm;
            Clear();

            // Subscribing in Loaded and unsubscribing in Unloaded keeps the long-lived view model
            // from holding on to this control through its event while the view is not shown.
            this.Loaded += Uc2_Inventory_Loaded;          // Importante, prevenire leak di memoria
            this.Unloaded += Uc2_Inventory_Unloaded;
        }

        public void Clear()
        {
            vm.ClearInventoryTags();
        }

        #endregion

        #region === HANDLERS ==

        private void Uc2_Inventory_Loaded(object sender, RoutedEventArgs e)
        {
            vm.InventoryRead_StateEvent += UpdateInventoryStopButton;
            UpdateInventoryStopButton();                            // Sync iniziale
        }

        private void Uc2_Inventory_Unloaded(object sender, RoutedEventArgs e)
        {
            vm.InventoryRead_StateEvent -= UpdateInventoryStopButton; // Stacco SOLO quando esco dal tab
            Clear();
        }
        
        private async void btnReload_Click(object sender, RoutedEventArgs e)
        {
            await Inventory_Read();
        }

        private void btnStopOperation_Click(object sender, RoutedEventArgs e)
        {
            vm.InventoryRead_StopProcess();
        }

        #endregion

        #region === SUPPORT ===

        /// <summary>
        /// Each loop pass is one GetInventory call. InventoryRead_IsReading is checked before every
        /// pass, so stopping takes effect only after the current pass returns.
        /// </summary>
        private async Task Inventory_Read()
        {
            DateTime t0;

            if (inventoryDurationMs == -1)                      // A runtime Cerco di recuperare la durata dal modulo. Così anche se cambiato è propagato
            {
                var r1 = await vm.RunBusyAsync(() => vm.GeneralSection_Read());

                if (r1 != null)
                    App.ShowMessage(r1, MessageType.Error);     // Non blocco, userò l'ultimo valore conosciuto ...

                // Same formula as the tag view: InventoryDuration × 100 + 5000 ms for each reader
                // call, cached after the first run.
                inventoryDurationMs = vm.InventoryDuration * 100 + 5000;
            }

            vm.InventoryRead_IsReading = true;
            UpdateInventoryStopButton();

            vm.InventoryRead_SearchComplete = false;
            // Cleared only here, so the tags of every pass in this run go to UpdateInventoryTags
            // on top of the earlier ones.
            vm.ClearInventoryTags();
            t0 = DateTime.Now;
            while (vm.InventoryRead_IsReading)
            {
                var r = await vm.RunBusyAsync(() => Task.Factory.StartNew(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).GetInventory(vm.GetAntennaInfo, vm.GetRssiInfo, inventoryDurationMs),
                                                            TaskCreationOptions.LongRunning));
                if (r.Success)                                       // Per esitti positivi scrivo i risultati
                {
                    var tags = r.Data.Tags.Select(x => new InventoryTagInfo(x.Epc, x.Tid, x.AntennaNumber, x.Rssi)).ToList();
                    vm.UpdateInventoryTags(tags);
                    vm.InventoryRead_SearchComplete = true;
                    UpdateInventoryStopButton();
                }
                else
                {
                    vm.InventoryRead_IsReading = false;
                    UpdateInventoryStopButton();
                    // The error message is suppressed while vm.IsInventoryReading is true.
                    if (!vm.IsInventoryReading)
                        App.ShowMessage("Command error...", MessageType.Error);
                    break;
                }

                // The run's limit is InventoryDuration × 1000 ms from t0, checked after each pass.
                // For example, with InventoryDuration 30 the loop stops after the first pass that
                // ends at or past 30,000 ms, so a run can overrun by up to one pass.
                if (DateTime.Now >= t0.AddMilliseconds(vm.InventoryDuration * 1000))
                {
                    vm.InventoryRead_IsReading = false;
                    UpdateInventoryStopButton();
                    break;
                }
            }
        }

        /// <summary>
        /// Shows the stop button only while vm.IsInventoryReading is true. It also serves as the
        /// InventoryRead_StateEvent handler.
        /// </summary>
        private void UpdateInventoryStopButton()
        {
            btnStopOperation.Visibility = vm.IsInventoryReading ? Visibility.Visible : Visibility.Collapsed;
        }

        #endregion
    }
}
