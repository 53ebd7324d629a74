/*
 * Provides maintenance commands for the UHF reader held in App.AppData.DeviceManager: reading the
 * product code, reflected power and firmware version, resetting the device, switching RF on or
 * off, and uploading a firmware file. The three read handlers run a blocking manager call on a
 * long-running task through vm.RunBusyAsync, then either write the result into the shared view
 * model or show an error. Reset and both firmware upgrades end with an on-screen countdown and
 * then raise a bubbling routed event, so a parent element can react without holding a reference to
 * this control. Either upgrade button needs a file chosen first with the file selector, which
 * stores the path in FirmwareFilePath.
 */
using Microsoft.Win32;
using ZentaVan.Library.DeviceProtocols;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ZentaVan
{
    public partial class uc1_Maintenance : UserControl
    {
        /// <summary>
        /// Main view model taken from App.AppData; it is also the DataContext, so the values set
        /// here (ProductCode, FirmwareVersion, FirmwareFileName and so on) reach the bound
        /// controls.
        /// </summary>
        vm0_Main vm;

        /// <summary>
        /// Raised by OnDeviceReset only after a successful reset and its countdown have finished.
        /// </summary>
        public static readonly RoutedEvent DeviceResetEvent = EventManager.RegisterRoutedEvent("DeviceReset", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(uc1_Maintenance));
        public event RoutedEventHandler DeviceReset
        {
            add { AddHandler(DeviceResetEvent, value); }
            remove { RemoveHandler(DeviceResetEvent, value); }
        }

        /// <summary>
        /// Raised at the end of OnFirmwareUpgrade, after both the notice delay and the restart
        /// countdown.
        /// </summary>
        public static readonly RoutedEvent FirmwareUpgradeEvent = EventManager.RegisterRoutedEvent("FirmwareUpgrade", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(uc1_Maintenance));
        public event RoutedEventHandler FirmwareUpgrade
        {
            add { AddHandler(FirmwareUpgradeEvent, value); }
            remove { RemoveHandler(FirmwareUpgradeEvent, value); }
        }

        /// <summary>
        /// Stays empty until a file is picked; File.ReadAllBytes on an empty path throws, and the
        /// upgrade handler's catch turns that into the generic error message.
        /// </summary>
        private string FirmwareFilePath = "";

        public uc1_Maintenance()
        {
            // The cast throws if ViewModelMain is not a vm0_Main, before any element is created.
            vm = (vm0_Main)App.AppData.ViewModelMain;
            InitializeComponent();
            // The named progress elements exist only after InitializeComponent, so the reset to
            // hidden and 0% has to follow it.
            pnlFirmwareUpdateprogress.Visibility = Visibility.Hidden;
            pbFirmwareUpdateProgress.Value = 0;
            lblFirmwareUpdateProgress.Text = "0%";
            DataContext = this.vm;
        }

        #region - Behaviors -

        private async void btnProductCode_Read_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // LongRunning asks for a dedicated thread for the blocking device call; the await
                // resumes on the UI context, so the vm assignment below runs on the dispatcher.
                ManagerResult<string> resultValue = await vm.RunBusyAsync(() => Task.Factory.StartNew(
                    () => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).GetProductCode(),
                    TaskCreationOptions.LongRunning));

                // A device-side failure comes back as Success false, while exceptions go to the
                // catch; each case shows its own message.
                if (resultValue.Success)
                {
                    vm.ProductCode = resultValue.Data;
                }
                else
                {
                    App.ShowMessage("Command error.", MessageType.Error);
                }
            }
            catch (Exception exception)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        private async void btnReflectedPower_Read_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked first because the call below dereferences SelectedAntenna.Number.
                if (vm.SelectedAntenna == null)
                {
                    App.ShowMessage("You need to select an Antenna first.", MessageType.Error);
                    return;
                }

                ManagerResult<ReflectedPowerData> resultValue = await vm.RunBusyAsync(() => Task.Factory.StartNew(
                    () => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).ReadReflectedPower(vm.SelectedAntenna.Number),
                    TaskCreationOptions.LongRunning));

                if (resultValue.Success)
                {
                    // Only ReturnLoss is kept from the reflected power data.
                    vm.SelectedAntennaPowerLoss = resultValue.Data.ReturnLoss;
                }
                else
                {
                    App.ShowMessage("Command error.", MessageType.Error);
                }
            }
            catch (Exception exception)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
        }

        private async void btnFirmwareVersion_Read_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ManagerResult<FirmwareVersionData> resultValue = await vm.RunBusyAsync(() => Task.Factory.StartNew(
                    () => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).GetFirmwareVersion(),
                    TaskCreationOptions.LongRunning));

                if (resultValue.Success)
                {
                    vm.FirmwareVersion = resultValue.Data.Version;
                }
                else
                {
                    App.ShowMessage("Command error.", MessageType.Error);
                }
            }
            catch (Exception exception)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        private async void btnDeviceReset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // IsBusy is set directly instead of through RunBusyAsync so that it stays true
                // through the countdown below; the finally block clears it on every exit path.
                vm.IsBusy = true;

                ManagerResultBase resultValue = await Task.Factory.StartNew(
                    () => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).DeviceReset(),
                    TaskCreationOptions.LongRunning);

                if (resultValue.Success)
                {
                    // The connection is dropped only after the reset command succeeds.
                    App.AppData.DeviceManager.Disconnect();

                    // Counts 6.0 down by 0.1 every 100 ms, about 60 ticks or roughly six seconds
                    // plus timer overhead; Math.Max keeps floating-point drift from showing a
                    // value below zero.
                    double restartCountdownValue = 6;
                    txtRestartCountdown.Text = restartCountdownValue.ToString("0.0");
                    txtRestartCountdown.Visibility = Visibility.Visible;
                    while (restartCountdownValue > 0)
                    {
                        await Task.Delay(100);
                        restartCountdownValue -= 0.1;
                        restartCountdownValue = Math.Max(0, restartCountdownValue);
                        txtRestartCountdown.Text = $"{restartCountdownValue:0.0}";
                    }
                    txtRestartCountdown.Visibility = Visibility.Hidden;

                    // The event fires while IsBusy is still true; finally clears it right after.
                    OnDeviceReset();
                    return;
                }
                else
                {
                    App.ShowMessage("Command error.", MessageType.Error);
                    return;
                }
            }
            catch (Exception exception)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
                return;
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        private async void btnRFDeactivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // A non-null string is treated as failure; its text is not shown, only the generic
                // message.
                string? resultValue = await vm.RFChangeActivation(false);

                if(resultValue != null)
                {
                    App.ShowMessage("Command error.", MessageType.Error);
                    return;
                }
            }
            catch (Exception exception)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        private async void btnRFActivate_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string? resultValue = await vm.RFChangeActivation(true);

                if (resultValue != null)
                {
                    App.ShowMessage("Command error.", MessageType.Error);
                    return;
                }
            }
            catch (Exception exception)
            {
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        private void btnAutotuning_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only shows a message; nothing is sent to the device.
                App.ShowMessage("Not yet supported...", MessageType.Error);
            }
            catch (Exception exception)
            {
                App.ShowMessage("An error occurred...", MessageType.Error);
            }
        }

        private void btnOpenFileSelector_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Select a file";
            // Any file is accepted; nothing checks its content before upload.
            dialog.Filter = "All files (*.*)|*.*";

            bool? result = dialog.ShowDialog();
            // ShowDialog returns false or null on cancel, which leaves the earlier path and name
            // unchanged.
            if (result == true)
            {
                FirmwareFilePath = dialog.FileName;
                // Only the bare file name goes to the view model for display; the full path stays
                // in this control.
                vm.FirmwareFileName = Path.GetFileName(FirmwareFilePath);
            }
        }

        private async void btnFirmwareUpgrade_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The panel is shown before the file is read, so the catch hides it again if the
                // read fails.
                pnlFirmwareUpdateprogress.Visibility = Visibility.Visible;

                var bytes = File.ReadAllBytes(FirmwareFilePath);

                // This upgrade path disconnects first and polls IsConnected every 200 ms; the loop
                // has no limit and waits as long as IsConnected stays true.
                App.AppData.DeviceManager.Disconnect();

                while (App.AppData.DeviceManager.IsConnected)
                {
                    await Task.Delay(200);
                }

                // IsBusy is raised only after the disconnect completes; finally clears it on
                // success, failure and exception.
                vm.IsBusy = true;

                // The progress callback runs on a worker thread, so Dispatcher.Invoke marshals
                // each update to the UI thread; Invoke is synchronous, so the upgrade waits for
                // every update to be applied.
                ManagerResultBase resultValue = await Task.Run(() => ((IDefaultUhfReaderManager)App.AppData.DeviceManager).FirmwareUpdate(bytes, (progress) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pbFirmwareUpdateProgress.Value = progress;
                        lblFirmwareUpdateProgress.Text = $"{progress}%";
                    });
                }));

                // The bar is set to 100% explicitly, whatever value the last progress report
                // carried.
                if (resultValue.Success)
                {
                    pbFirmwareUpdateProgress.Value = 100;
                    lblFirmwareUpdateProgress.Text = "100%";

                    // OnFirmwareUpgrade is async void and not awaited, so finally clears IsBusy
                    // while its countdown is still running.
                    OnFirmwareUpgrade();
                    return;
                }
                else
                {
                    // On failure the connection is reopened and the panel stays visible, showing
                    // the last progress reached.
                    App.AppData.DeviceManager.Connect();
                    App.ShowMessage("Command error.", MessageType.Error);
                    return;
                }
            }
            catch (Exception exception)
            {
                pnlFirmwareUpdateprogress.Visibility = Visibility.Hidden;
                App.ShowMessage("An error has occurred...", MessageType.Error);
                return;
            }
            finally
            {
                vm.IsBusy = false;
            }
        }

        private async void btnFirmwareUpgradeTCP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                pnlFirmwareUpdateprogress.Visibility = Visibility.Visible;

                var bytes = File.ReadAllBytes(FirmwareFilePath);

                // This variant casts to the concrete DefaultUhfReaderManager, so any other manager
                // type throws InvalidCastException, which the catch reports; it neither
                // disconnects first nor sets IsBusy.
                ManagerResultBase resultValue = await Task.Run(() => ((DefaultUhfReaderManager)App.AppData.DeviceManager).FirmwareUpdateStandard(bytes, (progress) =>
                {
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        pbFirmwareUpdateProgress.Value = progress;
                        lblFirmwareUpdateProgress.Text = $"{progress}%";
                    });
                }));

                if (resultValue.Success)
                {
                    pbFirmwareUpdateProgress.Value = 100;
                    lblFirmwareUpdateProgress.Text = "100%";

                    OnFirmwareUpgrade();
                    return;
                }
                else
                {
                    // Connect is called on failure here too, although this handler never
                    // disconnected.
                    App.AppData.DeviceManager.Connect();
                    App.ShowMessage("Command error.", MessageType.Error);
                    return;
                }
            }
            catch (Exception exception)
            {
                pnlFirmwareUpdateprogress.Visibility = Visibility.Hidden;
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        #endregion

        #region - Events Methods -

        private void OnDeviceReset()
        {
            // The control itself is the source, and the event bubbles up from here.
            RaiseEvent(new RoutedEventArgs(DeviceResetEvent, this));
        }

        private async void OnFirmwareUpgrade()
        {
            // The timeline is 100 ms, then the restart notice for 1.8 s, then the same 6 s
            // countdown, so FirmwareUpgrade is raised about 7.9 s after the upgrade succeeded.
            await Task.Delay(100);
            txtRestartAfterUpgradeCountdown.Text = "The device will be restarted...";
            txtRestartAfterUpgradeCountdown.Visibility = Visibility.Visible;
            await Task.Delay(1800);
            double restartCountdownValue = 6;
            txtRestartAfterUpgradeCountdown.Text = "Restarting the device... " + restartCountdownValue.ToString("0.0");
            while (restartCountdownValue > 0)
            {
                await Task.Delay(100);
                restartCountdownValue -= 0.1;
                restartCountdownValue = Math.Max(0, restartCountdownValue);
                txtRestartAfterUpgradeCountdown.Text = $"Restarting the device... {restartCountdownValue:0.0}"; ;
            }
            txtRestartAfterUpgradeCountdown.Visibility = Visibility.Hidden;

            RaiseEvent(new RoutedEventArgs(FirmwareUpgradeEvent, this));
        }

        #endregion
    }
}
