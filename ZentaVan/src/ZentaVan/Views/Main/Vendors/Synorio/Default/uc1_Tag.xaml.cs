/*
 * Code-behind for a tag-operations panel. It takes form values from the shared main view model,
 * validates them, and runs one UHF reader command per button: EPC programming, kill, lock
 * settings, memory read and memory write. Each command converts the hex text fields to bytes and
 * checks their lengths. It then runs the blocking reader call on a long-running task wrapped in
 * vm.RunBusyAsync, and shows a message on failure. A popup lists the tags from a single inventory
 * pass, and picking one copies its EPC into the Tag Id field that all commands use. Clear resets
 * the form when the control is built and again when it unloads, because the view model outlives
 * this control.
 */
using ZentaVan.Library.DeviceProtocols;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using static ZentaVan.vm0_Main;

namespace ZentaVan
{
    /// <summary>
    /// Lógica de interacción para Uc1_Tag.xaml
    /// </summary>
    public partial class uc1_Tag : UserControl
    {
        /// <summary>
        /// Shared application-wide view model, also used by the inventory view, so every field
        /// written here is visible there as well.
        /// </summary>
        private vm0_Main vm;
        /// <summary>
        /// -1 means not yet computed. Inventory_Read fills it on its first call and reuses it on
        /// every later call on this control instance.
        /// </summary>
        private int inventoryDurationMs = -1;               // Temporali. Cache della durata recuperata dal modulo

        public uc1_Tag()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;
            InitializeComponent();
            DataContext = vm;
            // Starts from default form values even if an earlier use left data in the shared view
            // model.
            Clear();

            // Resetting on unload leaves no tag id, passwords, block data or inventory list in the
            // shared view model after leaving this view.
            Unloaded += Uc1_Tag_Unloaded;
        }

        private void Uc1_Tag_Unloaded(object sender, RoutedEventArgs e)
        {
            Clear();
        }

        /// <summary>
        /// Restores the defaults: empty tag id, new EPC and kill password, an access password of
        /// four zero bytes, address and block count 0, the EPC bank selected for both read and
        /// write, empty block grids and an empty inventory list.
        /// </summary>
        public void Clear()
        {
            vm.TagId = "";
            // Four zero bytes written as spaced hex pairs, the same length the commands require
            // for an access password.
            vm.AccessPassword = "00 00 00 00";

            vm.NewEpc = "";

            vm.KillPassword = "";

            vm.Write_StartAddress = 0;
            vm.Read_StartAddress = 0;

            // FirstOrDefault yields null if no available bank has the EPC id, and the read and
            // write handlers then refuse to run because they reject a null bank.
            vm.Read_SelectedMemoryBank = vm.AvailableMemoryBanks.FirstOrDefault(b => b.Id == (byte)TagMemoryBank.EPC);
            vm.Write_SelectedMemoryBank = vm.AvailableMemoryBanks.FirstOrDefault(b => b.Id == (byte)TagMemoryBank.EPC);

            vm.Read_BlockCount = 0;
            vm.Write_BlockCount = 0;

            vm.Read_BlocksData.Clear();
            vm.Write_BlocksData.Clear();

            vm.ClearInventoryTags();
        }

        private void btnClosePopup_Click(object sender, RoutedEventArgs e)
        {
            popupOverlay.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Writes a new EPC to the tag identified by Tag Id, authorised by the access password.
        /// </summary>
        private async void btnEPCProgram_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] tagId = Utils.HexToBytes(vm.TagId);
                byte[] accessPassword = Utils.HexToBytes(vm.AccessPassword);
                byte[] newEPCValue = Utils.HexToBytes(vm.NewEpc);

                // Requires a Tag Id of at least 6 bytes, an access password of exactly 4 bytes and
                // a non-empty new EPC. For example, a 5-byte id fails even with a valid password.
                if ((tagId.Length < 6) || (accessPassword.Length != 4) || (newEPCValue == null) || (newEPCValue.Length == 0))                  // Validazioni
                {
                    App.ShowMessage("Tag Id, Access Password and new EPC Value are mandatory.", MessageType.Error);
                    return;
                }

                // StartNew with LongRunning runs the blocking reader call on a dedicated thread,
                // so the UI thread stays responsive while the await waits. The device manager is
                // cast to IDefaultUhfReaderManager for each command.
                var r = await vm.RunBusyAsync(() => Task.Factory.StartNew(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ProgramTagEpc(tagId, accessPassword, newEPCValue),
                                                                 TaskCreationOptions.LongRunning));
                // Only failure is reported; a successful command gives no confirmation and leaves
                // the form unchanged.
                if (!r.Success)
                {
                    App.ShowMessage("Command error...", MessageType.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from parsing, the cast or the command all end in this same generic
                // message, without the exception details.
                App.ShowMessage("An error has occurred...", MessageType.Error);
                return;
            }
        }

        /// <summary>
        /// Sends the kill command for the selected tag, authorised by the kill password rather than
        /// the access password.
        /// </summary>
        private async void btnKill_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] tagId = Utils.HexToBytes(vm.TagId);
                byte[] killPassword = Utils.HexToBytes(vm.KillPassword);

                // Same 6-byte minimum for the tag id. The kill password must be exactly 4 bytes,
                // and because Clear leaves its field empty it always has to be typed in.
                if ((tagId.Length < 6) || (killPassword.Length != 4))                           // Validazioni
                {
                    App.ShowMessage("TagId and Kill Password are mandatory.", MessageType.Error);
                    return;
                }

                var r = await vm.RunBusyAsync(() => Task.Factory.StartNew(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).KillTag(tagId, killPassword),
                                                                 TaskCreationOptions.LongRunning));
                if (!r.Success)
                {
                    App.ShowMessage("Command error...", MessageType.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
                return;
            }
        }

        /// <summary>
        /// Applies lock actions to five areas in one command: kill password, access password, EPC
        /// bank, TID bank and user bank.
        /// </summary>
        private async void btnSetLocks_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] tagId = Utils.HexToBytes(vm.TagId);
                byte[] accessPassword = Utils.HexToBytes(vm.AccessPassword);

                if ((tagId.Length < 6) || (accessPassword.Length != 4))                         // Validazioni
                {
                    App.ShowMessage("TagId and Access Password are mandatory.", MessageType.Error);
                    return;
                }

                // Each lock argument is the Id of the item selected for that area, read from the
                // view model inside the background task.
                var r = await vm.RunBusyAsync(() => Task.Factory.StartNew(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).SetLocks(tagId, accessPassword,
                                                                            vm.Lock_SelectedActionOnKillPassword.Id,
                                                                            vm.Lock_SelectedActionOnAccessPassword.Id,
                                                                            vm.Lock_SelectedActionOnEPCBank.Id,
                                                                            vm.Lock_SelectedActionOnTIDBank.Id,
                                                                            vm.Lock_SelectedActionOnUserBank.Id),
                                                                 TaskCreationOptions.LongRunning));
                if (!r.Success)
                {
                    App.ShowMessage("Command error...", MessageType.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
                return;
            }
        }

        /// <summary>
        /// Reads blockCount blocks starting at startAddress from the chosen bank and shows each
        /// returned block as a hex row.
        /// </summary>
        private async void btnReadTagData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] tagId = Utils.HexToBytes(vm.TagId);
                byte[] accessPassword = Utils.HexToBytes(vm.AccessPassword);
                int startAddress = vm.Read_StartAddress;
                MemoryBankInfo memoryBank = vm.Read_SelectedMemoryBank;
                int blockCount = vm.Read_BlockCount;

                // A null bank is rejected here together with the id and password checks, all under
                // one message.
                if ((tagId.Length < 6) || (accessPassword.Length != 4) || (memoryBank == null))                         // Validazioni
                {
                    App.ShowMessage("Tag Id and Access Password are mandatory.", MessageType.Error);
                    return;
                }

                // The bank Id is cast to TagMemoryBank, the address to uint and the count to byte,
                // so the count has to stay within 0 to 255.
                var r = await vm.RunBusyAsync(() => Task.Factory.StartNew(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ReadTagData(tagId, accessPassword, (TagMemoryBank)memoryBank.Id,
                                                                             (uint)startAddress, (byte)blockCount),
                                                                TaskCreationOptions.LongRunning));
                if (r.Success)                              // Per esitti positivi scrivo i risultati
                {
                    // Old rows are removed only after a successful read, so on failure the
                    // previous results stay visible.
                    vm.Read_BlocksData.Clear();

                    // Row Index is the position in the returned list, so it counts from 0 relative
                    // to startAddress rather than giving the absolute address.
                    for (int i = 0; i < r.Data.BlockData.Count; i++)
                    {
                        var data = r.Data.BlockData[i];
                        string dataBlock;

                        // A null block becomes an empty row, so the blocks after it keep their
                        // positions.
                        if (data != null)
                            dataBlock = Utils.BytesToHex(data);
                        else
                            dataBlock = string.Empty;

                        vm.Read_BlocksData.Add(new DataBlockInfo() { Index = i, Value = dataBlock });
                    }
                }
                else
                {
                    App.ShowMessage("Command error...", MessageType.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
                return;
            }
        }

        /// <summary>
        /// Writes the Write_BlocksData rows to the chosen bank, starting at startAddress.
        /// </summary>
        private async void btnWriteTagData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                byte[] tagId = Utils.HexToBytes(vm.TagId);
                byte[] accessPassword = Utils.HexToBytes(vm.AccessPassword);
                int startAddress = vm.Write_StartAddress;
                MemoryBankInfo memoryBank = vm.Write_SelectedMemoryBank;

                if ((tagId.Length < 6) || (accessPassword.Length != 4) || (memoryBank == null))                         // Validazioni
                {
                    App.ShowMessage("Tag Id and Access Password are mandatory.", MessageType.Error);
                    return;
                }

                var listBlocks = new List<byte[]>();
                // The reader receives the blocks in Index order, not in the grid's display order.
                foreach (var b in vm.Write_BlocksData.OrderBy(x => x.Index).ToList())
                    listBlocks.Add(Utils.HexToBytes(b.Value));

                // Each block must parse to exactly 2 bytes, such as "12 34". A row that parses to
                // one or three bytes, or to null, stops the write. An empty grid gives an empty
                // list, which passes this check.
                if (listBlocks.Where(x => ((x == null) || (x.Length != 2))).Count() > 0)        // Controllo la mandatory
                {
                    App.ShowMessage("Data missing (with respect to block count).", MessageType.Error);
                    return;
                }

                // startAddress is cast to uint. No separate count is passed, so the number of
                // blocks written is listBlocks.Count.
                var r = await vm.RunBusyAsync(() => Task.Factory.StartNew(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).WriteTagData(tagId, accessPassword, (TagMemoryBank)memoryBank.Id,
                                                                (uint)startAddress, listBlocks),
                                                                TaskCreationOptions.LongRunning));
                if (!r.Success)
                {
                    App.ShowMessage("Command error...", MessageType.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
                return;
            }
        }

        /// <summary>
        /// Runs one inventory pass before the popup opens so it shows current tags. If the pass
        /// fails, the list keeps its previous contents.
        /// </summary>
        private async void btnOpenSelectTag_Click(object sender, RoutedEventArgs e)
        {
            await Inventory_Read();

            popupOverlay.Visibility = Visibility.Visible;
        }

        private async void btnReloadInventory_Click(object sender, RoutedEventArgs e)
        {
            await Inventory_Read();
        }

        /// <summary>
        /// Only the first newly selected item is used: its EPC, as hex, becomes Tag Id and the
        /// popup closes. A change with no added items does nothing.
        /// </summary>
        private void lstTags_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                var selectedTag = e.AddedItems[0] as InventoryTagInfo;

                if (selectedTag != null)
                {
                    vm.TagId = Utils.BytesToHex(selectedTag.Epc);

                    popupOverlay.Visibility = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Performs one inventory pass and replaces the view model's tag list with its result.
        /// </summary>
        private async Task Inventory_Read()
        {
            // Runs only on this instance's first call. Later calls reuse the cached value even if
            // the reader setting changes afterwards.
            if (inventoryDurationMs == -1)                      // A runtime Cerco di recuperare la durata dal modulo. Così anche se cambiato è propagato
            {
                var r1 = await vm.RunBusyAsync(() => vm.GeneralSection_Read());

                if (r1 != null)
                    App.ShowMessage(r1, MessageType.Error);     // Non blocco, userò l'ultimo valore conosciuto ...

                // Cached even when the read above failed. For example, InventoryDuration 30 gives
                // 30 × 100 + 5000 = 8000 ms for GetInventory.
                inventoryDurationMs = vm.InventoryDuration * 100 + 5000;
            }

            var r = await vm.RunBusyAsync(() => Task.Factory.StartNew(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).GetInventory(vm.GetAntennaInfo, vm.GetRssiInfo, inventoryDurationMs),
                                                            TaskCreationOptions.LongRunning));
            if (r.Success)                                       // Per esitti positivi scrivo i risultati
            {
                // Copies each reader tag's EPC, TID, antenna number and RSSI into an
                // InventoryTagInfo.
                var tags = r.Data.Tags.Select(x => new InventoryTagInfo(x.Epc, x.Tid, x.AntennaNumber, x.Rssi)).ToList();
                
                // Clearing before the update makes the list show only this pass's tags.
                vm.ClearInventoryTags();
                vm.UpdateInventoryTags(tags);
            }
            else
            {
                // The error message is suppressed while vm.IsInventoryReading is true.
                if (!vm.IsInventoryReading)
                    App.ShowMessage("Command error...", MessageType.Error);
            }
        }
    }
}
