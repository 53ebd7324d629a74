/*
 * Runs tag inventories on the reader and keeps the shared main view model's inventory list up to
 * date. Rows arrive in two ways. Pulled rounds call `GetInventory` once or in a loop, and their
 * results are merged with `UpdateInventoryTags`. Pushed `TagReceived` events insert single rows
 * through `InsertInventoryTag`. A 300 ms dispatcher timer and every pushed tag call
 * `SetIsObsolete`. On `Unloaded`, the view stops the loop and the timer, clears the list and
 * detaches from the event, which undoes what the constructor set up. The list can also be exported
 * as tab-separated text, as an .xlsx workbook, or copied to the clipboard.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MelreTixUhfReader = ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using ClosedXML.Excel;

namespace ZentaVan
{
    

    public partial class uc1_Inventory : UserControl
    {
        private vm0_Main vm;
        private int inventoryDurationMs = -1;
        /// <summary>
        /// This is a `DispatcherTimer`, so its ticks run on the UI thread and `SetIsObsolete` never
        /// runs concurrently with the event handler below.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _obsoleteCheckTimer;
        private bool _subscribed;

        public uc1_Inventory()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;

            this.InitializeComponent();
            this.DataContext = vm;

            // Any earlier reading state and list in the shared view model is reset when this view
            // is created.
            vm.IsInventoryReading = false;
            vm.ClearInventoryTags();

            _obsoleteCheckTimer = new System.Windows.Threading.DispatcherTimer();
            _obsoleteCheckTimer.Interval = TimeSpan.FromMilliseconds(300);
            _obsoleteCheckTimer.Tick += ObsoleteCheckTimer_Tick;
            _obsoleteCheckTimer.Start();

            // The timer and the event subscription are released in the `Unloaded` handler.
            this.Unloaded += uc1_Inventory_Unloaded;

            if (!_subscribed)
            {
                var mgr = App.AppData.DeviceManager as MelreTixUhfReader.IDefaultUhfReaderManager;
                if (mgr != null)
                {
                    // Removing the handler first means this instance's delegate is never attached
                    // twice, even if subscription runs again.
                    mgr.TagReceived -= Manager_TagReceived;
                    mgr.TagReceived += Manager_TagReceived;
                    _subscribed = true;
                }
            }
        }

        private void ObsoleteCheckTimer_Tick(object sender, EventArgs e)
        {
            vm.SetIsObsolete();
        }

        private void Manager_TagReceived(object sender, MelreTixUhfReader.TagReceivedEventArgs e)
        {
            // `Dispatcher.Invoke` runs the insertion on the UI thread and blocks the thread that
            // raised the event until the insertion finishes, so the bound collection is changed
            // only from the dispatcher.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var row = new vm0_Main.InventoryTagInfo(
                    e.Data.Epc, e.Data.Tid,
                    e.Data.AntennaNumber,
                    e.Data.Rssi
                );

                vm.InsertInventoryTag(row);
                vm.SetIsObsolete();
            });
        }

        /// <summary>
        /// Reverses the constructor's setup: it ends the loop, stops the timer, empties the list
        /// and detaches the event handler.
        /// </summary>
        private void uc1_Inventory_Unloaded(object sender, RoutedEventArgs e)
        {
            vm.IsInventoryReading = false;
            _obsoleteCheckTimer.Stop();

            vm.ClearInventoryTags();

            // Unsubscribe
            var mgr = App.AppData.DeviceManager as MelreTixUhfReader.IDefaultUhfReaderManager;
            if (mgr != null)
                mgr.TagReceived -= Manager_TagReceived;
        }


        async private void btnRead_Click(object sender, RoutedEventArgs e)
        {
            //inventory
            vm.IsInventoryReading = false;
            // Clearing the flag first ends any running continuous loop after its current round;
            // then one round runs through `RunBusyAsync`.
            await vm.RunBusyAsync(Inventory_Read);
        }

        /// <summary>
        /// Runs rounds back to back with a 300 ms pause. The flag is checked only after each pause,
        /// so a stop request takes effect once the current round and the pause have finished.
        /// </summary>
        private async void btnStartReading_Click(object sender, RoutedEventArgs e)
        {
            //start inventory
            vm.IsInventoryReading = true;
            while (vm.IsInventoryReading)
            {
                await Inventory_Read();
                await Task.Delay(300);
            }
        }

        private void btnStopReading_Click(object sender, RoutedEventArgs e)
        {
            //stop inventory
            vm.IsInventoryReading = false;
        }

        private void btnClearInventory_Click(object sender, RoutedEventArgs e)
        {
            vm.ClearInventoryTags();
        }

        private async Task Inventory_Read()
        {
            //read
            int inventoryDurationMs = (vm.InventoryDuration * 100) + 5000;
            // This call is not wrapped in `RunBusyAsync`. Only the single-read button adds that
            // wrapper, so continuous rounds go through it only when the Read button triggers them.
            var ret = await Task.Factory.StartNew(() => {
                var manager = (App.AppData.DeviceManager as MelreTixUhfReader.IDefaultUhfReaderManager);
                return manager.GetInventory(vm.GetAntennaInfo, vm.GetRssiInfo, inventoryDurationMs);
            },
                TaskCreationOptions.LongRunning
            );

            if (ret.Success)
            {
                var list = ret.Data.Tags
                    .Select(x =>
                    new vm0_Main.InventoryTagInfo(
                        x.Epc,
                        x.Tid,
                        x.AntennaNumber,
                        x.Rssi)
                    ).ToList();

                // The whole round result is handed to the view model, which merges it into
                // `InventoryTags`.
                vm.UpdateInventoryTags(list);
            }
            else if (!vm.IsInventoryReading)
            {
                App.ShowMessage(
                "Command error.",
                MessageType.Error
                );
            }
        }

        private async void btnExportText_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 1) Determine the source from ViewModel
                var sourceEnumerable = vm?.InventoryTags as System.Collections.IEnumerable
                    ?? this.DataContext?.GetType().GetProperty("InventoryTags")?.GetValue(this.DataContext) as System.Collections.IEnumerable;
                if (sourceEnumerable == null)
                    return;

                // 2) No file = no export
                var dlg = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Esporta inventario in TXT",
                    Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
                    FileName = $"Export_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.txt",
                    AddExtension = true,
                    DefaultExt = "txt",
                    OverwritePrompt = true
                };
                // `ShowDialog` returns `bool?`. Both cancel (`false`) and `null` leave the method
                // without writing anything.
                if (dlg.ShowDialog() != true)
                    return;

                // 3) Write TSV using STRING display properties
                var sb = new System.Text.StringBuilder();
                // Seven tab-separated columns, in the same order as the row fields appended below.
                sb.AppendLine("EpcPC\tEpcValue\tEpcCRC\tTID\tAntenna\tRSSI\tCount");
                foreach (var obj in sourceEnumerable)
                {
                    var row = obj as vm0_Main.InventoryTagInfo;
                    // Items that are not `InventoryTagInfo` are skipped, so the file holds only
                    // the header plus valid rows.
                    if (row == null) continue;

                    // Spaces are removed from the grouped hex displays, so a display such as "30
                    // 00" is written as "3000".
                    string epcPC = (row.EpcPCDisplay ?? string.Empty).Replace(" ", "");
                    string epcValue = (row.EpcValueDisplay ?? string.Empty).Replace(" ", "");
                    string epcCRC = (row.EpcCRCDisplay ?? string.Empty).Replace(" ", "");
                    string tid = (row.TidDisplay ?? string.Empty).Replace(" ", "");
                    // Antenna, RSSI and count are written exactly as displayed, with no space
                    // stripping.
                    string ant = row.AntennaDisplay ?? string.Empty;
                    string rssi = row.RssiDisplay ?? string.Empty;
                    string count = row.CountDisplay ?? string.Empty;

                    sb.Append(epcPC).Append('\t')
                      .Append(epcValue).Append('\t')
                      .Append(epcCRC).Append('\t')
                      .Append(tid).Append('\t')
                      .Append(ant).Append('\t')
                      .Append(rssi).Append('\t')
                      .Append(count).AppendLine();
                }

                // `Encoding.UTF8` makes `WriteAllText` write a byte-order mark before the text.
                System.IO.File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception)
            {
                // Any exception, from the reflection lookup through to the file write, ends in
                // this single generic message.
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }



        private void btnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            // 1) Determina la sorgente dal ViewModel
            var sourceEnumerable = vm?.InventoryTags as System.Collections.IEnumerable
                ?? this.DataContext?.GetType().GetProperty("InventoryTags")?.GetValue(this.DataContext) as System.Collections.IEnumerable;
            // The source lookup and dialog handling follow the text export; the workbook is built
            // only after a file name is confirmed.
            if (sourceEnumerable == null)
                return;

            // 2) SaveFileDialog per .xlsx
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Esporta inventario in Excel",
                Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                FileName = $"Export_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.xlsx",
                AddExtension = true,
                DefaultExt = "xlsx",
                OverwritePrompt = true
            };
            if (dlg.ShowDialog() != true)
                return; // L'utente ha annullato

            // 3) Crea workbook/worksheet e scrivi
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Inventory");

            // Intestazioni
            ws.Cell(1, 1).Value = "EpcPC";
            ws.Cell(1, 2).Value = "EpcValue";
            ws.Cell(1, 3).Value = "EpcCRC";
            ws.Cell(1, 4).Value = "TID";
            ws.Cell(1, 5).Value = "Antenna";
            ws.Cell(1, 6).Value = "RSSI";
            ws.Cell(1, 7).Value = "Count";

            // Stile header (facoltativo)
            ws.Row(1).Style.Font.Bold = true;

            // ClosedXML rows and columns start at 1 and row 1 holds the headers, so data rows
            // start at 2.
            int r = 2;
            foreach (var obj in sourceEnumerable)
            {
                var row = obj as vm0_Main.InventoryTagInfo;
                if (row == null) continue;

                // `PlainText` applies the same space stripping as the text export, so both exports
                // hold the same values.
                ws.Cell(r, 1).Value = PlainText(row.EpcPCDisplay ?? string.Empty);
                ws.Cell(r, 2).Value = PlainText(row.EpcValueDisplay ?? string.Empty);
                ws.Cell(r, 3).Value = PlainText(row.EpcCRCDisplay ?? string.Empty);
                ws.Cell(r, 4).Value = PlainText(row.TidDisplay ?? string.Empty);
                ws.Cell(r, 5).Value = row.AntennaDisplay ?? string.Empty;
                ws.Cell(r, 6).Value = row.RssiDisplay ?? string.Empty;
                ws.Cell(r, 7).Value = row.CountDisplay ?? string.Empty;

                r++;
            }

            // Formattazioni leggere
            ws.Columns().AdjustToContents(); // autofit colonne

            // 4) Salva su file
            wb.SaveAs(dlg.FileName);
        }


        /// <summary>
        /// Copies the list to the clipboard in the same tab-separated layout as the text export.
        /// </summary>
        private void btCopia_Click(object sender, RoutedEventArgs e)
        {
            if (vm.InventoryTags.Count > 0)
            {
                // 1) Determine the source from ViewModel
                var sourceEnumerable = vm?.InventoryTags as System.Collections.IEnumerable
                    ?? this.DataContext?.GetType().GetProperty("InventoryTags")?.GetValue(this.DataContext) as System.Collections.IEnumerable;
                if (sourceEnumerable == null)
                    return;

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("EpcPC\tEpcValue\tEpcCRC\tTID\tAntenna\tRSSI\tCount");
                foreach (var obj in sourceEnumerable)
                {
                    var row = obj as vm0_Main.InventoryTagInfo;
                    if (row == null) continue;

                    string epcPC = (row.EpcPCDisplay ?? string.Empty).Replace(" ", "");
                    string epcValue = (row.EpcValueDisplay ?? string.Empty).Replace(" ", "");
                    string epcCRC = (row.EpcCRCDisplay ?? string.Empty).Replace(" ", "");
                    string tid = (row.TidDisplay ?? string.Empty).Replace(" ", "");
                    string ant = row.AntennaDisplay ?? string.Empty;
                    string rssi = row.RssiDisplay ?? string.Empty;
                    string count = row.CountDisplay ?? string.Empty;

                    sb.Append(epcPC).Append('\t')
                      .Append(epcValue).Append('\t')
                      .Append(epcCRC).Append('\t')
                      .Append(tid).Append('\t')
                      .Append(ant).Append('\t')
                      .Append(rssi).Append('\t')
                      .Append(count).AppendLine();
                }

                Clipboard.SetText(sb.ToString());
            }
            else
            {
                // An empty list replaces any earlier clipboard content with an empty string.
                Clipboard.SetText("");
            }
        }

        /// <summary>
        /// A null input gives an empty string. Only space characters are removed; tabs and other
        /// whitespace are kept.
        /// </summary>
        internal static string PlainText(string s) => (s ?? string.Empty).Replace(" ", "");

    }




}
