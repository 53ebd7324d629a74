/*
 * Reads the tag records that the reader holds in its buffer and shows them in the shared main view
 * model. It can also report how many records the buffer holds and empty the buffer. Each device
 * call is a blocking call on the `IDefaultUhfReaderManager` cast of `App.AppData.DeviceManager`.
 * That call runs on a long-running task, and its result is awaited through `vm.RunBusyAsync`, so
 * the UI thread is not blocked. A read clears the displayed list, fetches the records, maps them
 * into `DatabaseTagInfo` rows and then refreshes `RecordCount`. A reset that succeeds triggers
 * that same read.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

namespace ZentaVan
{
    public partial class uc1_Database : UserControl
    {
        private bool _subscribed;

        vm0_Main vm;
        public uc1_Database()
        {
            // The view model is the shared `App.AppData.ViewModelMain` instance, which the info
            // and inventory views also bind to. A state change here, such as `IsInventoryReading`,
            // is therefore seen by those views.
            vm = (vm0_Main)App.AppData.ViewModelMain;

            this.InitializeComponent();
            this.DataContext = vm;

            // Each new instance of this view starts with an empty database list, whatever an
            // earlier instance loaded.
            vm.ClearDatabaseTags();
        }

        private async void btnRead_Click(object sender, RoutedEventArgs e)
        {
            await Buffer_Read();
        }

        private async void btnReadCount_Click(object sender, RoutedEventArgs e)
        {
            // The continuous loop in the inventory view checks this same flag between rounds, so
            // clearing it stops that loop before the buffer is queried.
            vm.IsInventoryReading = false;

            //Count
            var ret = await vm.RunBusyAsync(
                () => Task.Factory.StartNew(() =>
                {
                    var manager = (App.AppData.DeviceManager as IDefaultUhfReaderManager);
                    return manager.ReadBufferDataCount();
                },
                TaskCreationOptions.LongRunning)
            );

            // On success, `ret.Data` holds the number of records stored in the buffer.
            if (ret.Success)
            {
                vm.RecordCount = ret.Data;
            }
            else
            {
                App.ShowMessage(
                    "Connection error...",
                    MessageType.Error
                    );
            }
        }

        private async void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Reading stops for the same reason as in the count handler.
            vm.IsInventoryReading = false;

            //reset
            var ret = await vm.RunBusyAsync(
                () => Task.Factory.StartNew(() =>
                {
                    var manager = (App.AppData.DeviceManager as IDefaultUhfReaderManager);
                    return manager.ResetBuffer();
                },
                TaskCreationOptions.LongRunning)
            );

            if (ret.Success)
            {
                // After the buffer is emptied, it is read again so that the list and `RecordCount`
                // show its new state.
                await Buffer_Read();
            }
            else
            {
                App.ShowMessage(
                    "Connection error...",
                    MessageType.Error
                    );
            }
        }

        /// <summary>
        /// Shared by the Read button and by a successful reset.
        /// </summary>
        private async Task Buffer_Read()
        {
            // Connect
            if (App.AppData.DeviceManager.IsConnected == false)
                App.AppData.DeviceManager.Connect();

            // The list is cleared before the read, so after a failed read it stays empty rather
            // than showing stale rows.
            vm.ClearDatabaseTags();

            //read
            var ret = await vm.RunBusyAsync(
                () => Task.Factory.StartNew(() =>
                {
                    var manager = (App.AppData.DeviceManager as IDefaultUhfReaderManager);
                    // The record limit and the delete-after-reading option come from the view
                    // model's settings.
                    return manager.ReadBufferData(vm.MaxRecords, vm.DeleteAfterReading);
                    },
                TaskCreationOptions.LongRunning)
            );

            if (ret.Success)
            {
                // Only EPC, antenna and RSSI are carried into the database rows; the TID is not
                // used here.
                var list = ret.Data.Tags
                   .Select(x =>
                   new vm0_Main.DatabaseTagInfo(
                       x.Epc,
                       x.AntennaNumber,
                       x.Rssi)
                   ).ToList();

                vm.UpdateDatabaseTags(list);

                // This call is not awaited, so `Buffer_Read` completes before `RecordCount` is
                // refreshed.
                BufferRead_Count();
            }
            else
            {
                App.ShowMessage(
                   "Connection error...",
                   MessageType.Error
                   );
            }
        }

        private async void BufferRead_Count()
        {
            //Count
            var ret = await vm.RunBusyAsync(
                () => Task.Factory.StartNew(() =>
                {
                    var manager = (App.AppData.DeviceManager as IDefaultUhfReaderManager);
                    return manager.ReadBufferDataCount();
                },
                TaskCreationOptions.LongRunning)
            );

            if (ret.Success)
            {
                vm.RecordCount = ret.Data;
            }
            else
            {
                App.ShowMessage(
                    "Connection error...",
                    MessageType.Error
                    );
            }
        }
        private void btnClearInventory_Click(object sender, RoutedEventArgs e)
        {
            // Clears only the displayed list; the device buffer is left untouched.
            vm.ClearDatabaseTags();
        }


    }
}
