/*
 * Code-behind for the connection sub-view. It validates the device id, port and IP typed into the
 * shared model, builds a TCP reader manager and connects it on a background task while an overlay
 * is shown. The undo button cancels the token source that the await races against, and a
 * connection that completes later is closed once its task finishes. On success it reads the
 * general ROM section, saves the TCP settings to the application cache and switches to the
 * inventory sub-view with the window maximized.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Threading.Tasks;
using System.Windows.Media.Effects;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using System.Threading.Tasks;
using System.Threading;
using Microsoft.Extensions.Logging;
using ZentaVan.Library.Senders;
using ZentaVan.Library;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

namespace ZentaVan.SimpleInventory
{
    public partial class uc1_Connection : UserControl
    {
        /// <summary>
        /// Recreated for every connect attempt, so cancelling always targets the current attempt.
        /// </summary>
        private CancellationTokenSource _ctsConnect;

        private vm0_Main vm;

        public uc1_Connection()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;
            this.DataContext = vm;
            InitializeComponent();
        }

        private async void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This pattern variable shadows the vm field inside the block.
                if (this.DataContext is vm0_Main vm)
                {
                    byte _id;
                    // byte.TryParse already confines the id to 0..255, rejecting text such as 256
                    // or -1. Null is checked first because Trim would throw on it.
                    if (vm.Connection_DeviceId == null || byte.TryParse(vm.Connection_DeviceId.Trim(), out _id) == false || _id < 0 || _id > 255)
                    {
                        App.ShowMessage("Invalid Id. must be a 0...255 value.", MessageType.Error);
                        return;
                    }
        
                    int _port_num;
                    // The port is parsed as int and must lie in 0..65535; for example, 4001 passes
                    // and 70000 fails.
                    if (vm.Connection_Port == null || int.TryParse(vm.Connection_Port, out _port_num) == false || _port_num < 0 || _port_num > 65535)
                    {
                        App.ShowMessage("Invalid Port number. must be a 0...65535 value.", MessageType.Error);
                        return;
                    }
        
                    var _ipAddress = IPAddress.Any;
                    if (IPAddress.TryParse(vm.Connection_Ip, out _ipAddress) == false)
                    {
                        App.ShowMessage("IP address format error.", MessageType.Error);
                        return;
                    }
        
                    {
                        // The overlay stays up until success, failure or an exception, and each of
                        // those paths collapses it.
                        this.LoadingOverlay.Visibility = Visibility.Visible;

                        var config = new SenderConfigTcp(_id, _ipAddress.ToString(), _port_num);

                        var vendorReaderLogger = App.LoggerFactory.CreateLogger<DefaultUhfReaderManager>();
                        // The shared manager is replaced before connecting, so from here on every
                        // other view talks to this new instance.
                        App.AppData.DeviceManager = new DefaultUhfReaderManager(config, vendorReaderLogger);
                        App.AppData.SharedViewModel.CurrentDeviceId = _id;
                        App.AppData.SharedViewModel.CurrentMasterId = 0;
                        // Stored as the IP text, a colon, then the port number.
                        App.AppData.SharedViewModel.CurrentTCPIpPort = _ipAddress.ToString() + ":" + _port_num.ToString();

                        _ctsConnect = new CancellationTokenSource();

                        // Arrancamos la conexión en background
                        var connectTask = Task.Factory.StartNew(() =>
                        {
                            App.AppData.DeviceManager.Connect();

                            // Una pequeña espera para dejar acabar internamente
                            Thread.Sleep(200);

                        }, _ctsConnect.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                        // Esperamos a que termine la conexión o a que el usuario cancele
                        await Task.WhenAny(connectTask, Task.Delay(Timeout.Infinite, _ctsConnect.Token));

                        // WhenAny returns when either the connect finishes or cancellation ends
                        // the infinite delay; the token shows which one occurred.
                        if (_ctsConnect.IsCancellationRequested)
                        {
                            // Usuario pidió cancelar: la conexión, si llega, se cierra
                            var deviceManager = App.AppData.DeviceManager;
                            // The running Connect call is not stopped. Instead, Disconnect is
                            // chained to run after it, on a manager captured beforehand in case a
                            // later attempt replaces App.AppData.DeviceManager.
                            _ = connectTask.ContinueWith(_ => deviceManager.Disconnect());
                            // Thrown so the catch below hides the overlay without showing an error
                            // message.
                            throw new OperationCanceledException(_ctsConnect.Token);
                        }

                        // Si llegamos aquí, la conexión (posiblemente) ya terminó
                        await connectTask;

                        // Success is judged only by IsConnected, so a Connect that returns without
                        // connecting takes the failure branch.
                        if (App.AppData.DeviceManager.IsConnected)
                        {
                            // The general section is read before the view switches, so the model's
                            // configuration fields are filled first.
                            await this.vm.GeneralSection_Read();
                            App.AppData.CurrentConnectionType = ConnectionType.TCP;
                            this.LoadingOverlay.Visibility = Visibility.Collapsed;

                            App.AppData.AppConfig.ConnectionType = App.AppData.CurrentConnectionType;

                            // Creates the TCP block when the cache has none yet, so the
                            // assignments below always have a target.
                            if (App.AppData.AppConfig.Tcp == null)
                                App.AppData.AppConfig.Tcp = new AppCache_TCP();

                            App.AppData.AppConfig.Tcp.Ip = _ipAddress.ToString();
                            App.AppData.AppConfig.Tcp.Port = _port_num;
                            App.AppData.AppConfig.Tcp.DeviceId = _id;

                            // Persists the TCP settings only after a confirmed connection.
                            AppCacheManager.Save(App.AppData.AppConfig);

                            this.OnConnected(ConnectionType.TCP);
                        }
                        else
                        {
                            this.LoadingOverlay.Visibility = Visibility.Collapsed;
                            App.ShowMessage("Connection failed.", MessageType.Error);
                            return;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.LoadingOverlay.Visibility = Visibility.Collapsed;
                // Cancellation from the undo button closes quietly; any other exception shows the
                // generic error.
                if (ex is not OperationCanceledException)
                    App.ShowMessage("An error has occurred...", MessageType.Error);
            }

        }

        private void OnConnected(ConnectionType connectionType)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.WindowState = WindowState.Maximized;
            }

            this.vm.SelectedViewLevel1 = ViewsMain.Inventory;
        }

        private void btnUndoConnection_Click(object sender, RoutedEventArgs e)
        {
            // Null-conditional, so a click before any connect attempt does nothing.
            _ctsConnect?.Cancel();
        }
    }

}
