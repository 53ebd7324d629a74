/*
 * Runs the start screen where the user picks a link type (TCP, RS232 or CAN), enters its settings
 * and opens a connection to the UHF reader. The connect handlers check the entered values and
 * build a sender configuration. They then create a DefaultUhfReaderManager, store it in the shared
 * App.AppData.DeviceManager and connect it. On success they save the settings to the app cache and
 * raise the bubbling Connected routed event, and a Disconnected subscription brings the app back
 * to this view if the link later fails. A TCP connect runs on a background task that the undo
 * button can cancel through the shared _ctsConnect source. A separate routine fills a view model
 * with five random tags and exports them to an .xlsx file with ClosedXML.
 */
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Extensions.Logging;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;
using ZentaVan.Library.Senders;
using ZentaVan.Library.Senders.CanJ1939;

namespace ZentaVan
{
    public partial class uc0_Intro : UserControl, IViewControl
    {
        /// <summary>
        /// Identifies this control as the Intro view within the Views set.
        /// </summary>
        public Views Id { get { return Views.Intro; } }
        /// <summary>
        /// Registered with Bubble routing, so the event travels up the element tree from this
        /// control and any parent container can handle it.
        /// </summary>
        public static readonly RoutedEvent ConnectedEvent = EventManager.RegisterRoutedEvent(
            name: "Connected", routingStrategy: RoutingStrategy.Bubble, handlerType: typeof(EventHandler<ConnectedEventArgs>), ownerType: typeof(uc0_Intro)
        );
        /// <summary>
        /// Wraps the routed event in a CLR event, so callers can attach handlers with += and -=.
        /// </summary>
        public event EventHandler<ConnectedEventArgs> Connected
        {
            add { AddHandler(ConnectedEvent, value); }
            remove { RemoveHandler(ConnectedEvent, value); }
        }
        /// <summary>
        /// Created anew for each TCP connect attempt and read by btnUndoConnection_Click; it stays
        /// null until the first TCP attempt, hence the null-conditional Cancel.
        /// </summary>
        private CancellationTokenSource? _ctsConnect = null; 

        /// <summary>
        /// Loads the logo as a pack resource from the Assets folder using the file name in the
        /// brand config. Every button handler below checks that this vm0_Intro is the DataContext
        /// before reading it.
        /// </summary>
        public uc0_Intro()
        {
            InitializeComponent();
            LogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Assets/" + App.AppData.BrandConfig.LogoFilename));
            this.DataContext = new vm0_Intro();
        }

        /// <summary>
        /// Plays the long intro sequence only while PerformAnimation is true. Later loads take the
        /// short fade-in path.
        /// </summary>
        private void RootGrid_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.AppData.PerformAnimation == true)
            {
                // Playing Logo Animation ...
                // Fade In of Logo Image.
                var fadeIn = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(500), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                // The logo fades in over the first 500 ms.
                LogoImage.BeginAnimation(OpacityProperty, fadeIn);

                // Slide from Left-Bottom to Center combined with Scale bigger to normal Size.
                TimeSpan timeSpan_FadeIn_Slide_Scale = TimeSpan.FromMilliseconds(1500);
                // Both the slide and the scale wait 1500 ms, so they start after the 500 ms fade
                // has finished. The logo then moves 240 units up to its resting place while
                // shrinking from 1.5x to 1x over 800 ms.
                var slideToCenter = new DoubleAnimation { BeginTime = timeSpan_FadeIn_Slide_Scale, From = 240, To = 0, Duration = TimeSpan.FromMilliseconds(800), EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
                var scaleDown = new DoubleAnimation { BeginTime = timeSpan_FadeIn_Slide_Scale, From = 1.5, To = 1, Duration = TimeSpan.FromMilliseconds(800), EasingFunction = new SineEase { EasingMode = EasingMode.EaseOut } };
                // The same scaleDown animation drives both ScaleX and ScaleY, which keeps the
                // aspect ratio during the shrink.
                LogoTransform.BeginAnimation(TranslateTransform.YProperty, slideToCenter);
                LogoScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
                LogoScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);

                // Fade In of Content Panel.
                var contentFadeIn = new DoubleAnimation { BeginTime = TimeSpan.FromMilliseconds(timeSpan_FadeIn_Slide_Scale.TotalMilliseconds + slideToCenter.Duration.TimeSpan.Milliseconds + 1200), From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(300), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                // Start time is 1500 + 800 + 1200 = 3500 ms, so the content panel appears from
                // 3500 to 3800 ms, well after the logo settles at 2300 ms.
                ContentPanel.BeginAnimation(OpacityProperty, contentFadeIn);

                // Cleared so that later loads of this view skip the long sequence.
                App.AppData.PerformAnimation = false;
            }
            else
            {
                // Do not Perform Logo Animation.
                LogoTransform.Y = 0;
                // Puts the logo straight at the offset and scale the long animation ends on (no
                // offset, 1x), so both paths leave the same layout.
                LogoScale.ScaleX = 1;
                LogoScale.ScaleY = 1;

                // Fade In of Logo Image and Content Panel.
                var logoFadeIn = new DoubleAnimation { BeginTime = TimeSpan.FromMilliseconds(100), From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(500), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
                // The logo and the content fade together, each starting at 100 ms and lasting 500
                // ms.
                LogoImage.BeginAnimation(OpacityProperty, logoFadeIn);
                var contentFadeIn = new DoubleAnimation { BeginTime = TimeSpan.FromMilliseconds(100), From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(500), EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
                ContentPanel.BeginAnimation(OpacityProperty, contentFadeIn);
            }
        }
        /// <summary>
        /// The link-type buttons below only pass a panel key to the view model's SetVisibility.
        /// </summary>
        private void btnTcp_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is vm0_Intro vm)
            {
                vm.SetVisibility("TCP");
            }
        }
        private void btnRs232_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is vm0_Intro vm)
            {
                vm.SetVisibility("RS232");
            }
        }
        private void btnCan_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is vm0_Intro vm)
            {
                vm.SetVisibility("CAN");
            }
        }
        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is vm0_Intro vm)
            {
                // Back passes an empty key instead of a link name.
                vm.SetVisibility("");
            }
        }
        /// <summary>
        /// Order of work: check input, show the overlay, replace the shared device manager, connect
        /// on a background task, then either save settings and raise Connected or hide the overlay
        /// and report. Every early return comes before the overlay is shown, so a failed check
        /// never leaves it visible.
        /// </summary>
        private async void btnConnectTCP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is vm0_Intro vm)
                {
                    // (1) Check Pre-conditions.
                    // -> DeviceId.
                    if ((vm.Tcp_DeviceId == null) || (!byte.TryParse(vm.Tcp_DeviceId.Trim(), out byte deviceId)) || (deviceId < 0) || (deviceId > 255))
                    {
                        // byte.TryParse already rejects anything outside 0..255, so "256" or "abc"
                        // ends here; Trim lets " 12 " pass as 12.
                        App.ShowMessage("Invalid Id. must be a 0...255 value.", MessageType.Error);
                        return;
                    }
                    // -> Port number.
                    if ((vm.Tcp_Port == null) || (!int.TryParse(vm.Tcp_Port, out int portNumber)) || (portNumber < 0) || (portNumber > 65535))
                    {
                        // int.TryParse accepts any Int32, so the range test is what turns away
                        // values such as 70000 or -1.
                        App.ShowMessage("Invalid Port number. must be a 0...65535 value.", MessageType.Error);
                        return;
                    }
                    // -> IP address (Accept both IPv4 and IPv6).
                    if (!IPAddress.TryParse(vm.Tcp_Ip, out IPAddress? ipAddress))
                    {
                        // IPAddress.TryParse takes both IPv4 and IPv6 text, and on success
                        // ipAddress is not null.
                        App.ShowMessage("IP address format error.", MessageType.Error);
                        return;
                    }

                    // (2) Build Sender configuration.
                    LoadingOverlay.Visibility = Visibility.Visible;
                    // The address is passed in its normalized ToString form, not as the raw text
                    // the user typed.
                    var senderConfig = new SenderConfigTcp(deviceId: deviceId, ipAddress: ipAddress.ToString(), port: portNumber);

                    // (3) Start a connection.
                    var logger = App.LoggerFactory!.CreateLogger<DefaultUhfReaderManager>();
                    // Replaces whatever manager was stored before; the handlers that follow all
                    // read it back from App.AppData.
                    App.AppData.DeviceManager = new DefaultUhfReaderManager(config: senderConfig, logger: logger);

                    App.AppData.SharedViewModel.CurrentDeviceId = deviceId; // Overwrite the current value!
                    // A TCP link has no master address, so zero is written here.
                    App.AppData.SharedViewModel.CurrentMasterId = 0; // Overwrite the current value!
                    // Stored as "address:port" text.
                    App.AppData.SharedViewModel.CurrentTCPIpPort = ipAddress.ToString() + ":" + portNumber.ToString();

                    // Kept in a field so the undo button can reach it while this handler is
                    // suspended at the await.
                    _ctsConnect = new CancellationTokenSource();

                    // LongRunning gives Connect its own thread, so the UI stays responsive during
                    // a blocking connect. The token only stops the task if it has not started yet;
                    // Connect itself cannot see it. The 200 ms sleep runs after Connect and delays
                    // completion of the task.
                    var connectTask = Task.Factory.StartNew(() =>
                    {
                        App.AppData.DeviceManager.Connect();
                        Thread.Sleep(200);
                    }, _ctsConnect.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);

                    // The infinite delay completes only when the token is cancelled, so this await
                    // ends on whichever comes first: the connect finishing or the undo button.
                    await Task.WhenAny(connectTask, Task.Delay(Timeout.Infinite, _ctsConnect.Token));
                    if (_ctsConnect.IsCancellationRequested)
                    {
                        // The manager is captured now, because App.AppData.DeviceManager may be
                        // replaced by a later attempt before the continuation runs.
                        var deviceManager = App.AppData.DeviceManager;
                        _ = connectTask.ContinueWith(_ => deviceManager.Disconnect()); // il connect annullato non lascia aperta la connessione
                        // Jumps to the catch, which hides the overlay and shows no message for a
                        // cancellation.
                        throw new OperationCanceledException(_ctsConnect.Token);
                    }
                    // When the connect task faulted, WhenAny returned normally; awaiting the task
                    // itself surfaces its exception to the catch.
                    await connectTask; // rilancerà qualunque eccezione sollevata dal connect

                    // The background connect can finish without throwing and still leave the
                    // manager disconnected, so the state is checked here.
                    if (App.AppData.DeviceManager.IsConnected == true)
                    {
                        App.AppData.CurrentConnectionType = ConnectionType.TCP;
                        LoadingOverlay.Visibility = Visibility.Hidden;

                        App.AppData.AppConfig.ConnectionType = App.AppData.CurrentConnectionType;
                        // The TCP section of the cache is created on first use, so the assignments
                        // below never run on null.
                        if (App.AppData.AppConfig.Tcp == null)
                            App.AppData.AppConfig.Tcp = new AppCache_TCP();

                        App.AppData.AppConfig.Tcp.Ip = ipAddress.ToString();
                        App.AppData.AppConfig.Tcp.Port = portNumber;
                        App.AppData.AppConfig.Tcp.DeviceId = deviceId;
                        // Settings are saved before Connected is raised, so handlers of that event
                        // already find them stored.
                        AppCacheManager.Save(App.AppData.AppConfig);

                        OnConnected(ConnectionType.TCP);
                    }
                    else
                    {
                        LoadingOverlay.Visibility = Visibility.Hidden;
                        App.ShowMessage("Connection failed.", MessageType.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception hides the overlay; only cancellations end silently.
                LoadingOverlay.Visibility = Visibility.Hidden;
                if (ex is not OperationCanceledException)
                    App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }
        /// <summary>
        /// The overlay shows for 500 ms and then an error message appears, so an RS232 choice never
        /// connects.
        /// </summary>
        private async void btnConnectRS232_Click(object sender, RoutedEventArgs e)
        {
            LoadingOverlay.Visibility = Visibility.Visible;
            await Task.Delay(500);
            LoadingOverlay.Visibility = Visibility.Hidden;
            App.ShowMessage("Not yet supported...", MessageType.Error);
        }
        /// <summary>
        /// Follows the same steps as the TCP path, but Connect runs directly on the UI thread
        /// without a cancellation token. Any exception, including one from reading the selections,
        /// ends in the generic error message.
        /// </summary>
        private async void btnConnectCAN_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DataContext is vm0_Intro vm)
                {
                    // (1) Check Pre-conditions.
                    // -> DeviceId.
                    if ((vm.Can_DeviceId == null) || (!byte.TryParse(vm.Can_DeviceId.Trim(), out byte deviceId)) || (deviceId < 0) || (deviceId > 255))
                    {
                        App.ShowMessage("Invalid Id. must be a 0...255 value.", MessageType.Error);
                        return;
                    }
                    // -> MasterId.
                    if ((vm.Can_MasterId == null) || (!byte.TryParse(vm.Can_MasterId.Trim(), out byte masterId)) || (masterId < 0) || (masterId > 255))
                    {
                        // Same 0..255 rule as the device id, checked the same way with
                        // byte.TryParse.
                        App.ShowMessage("Invalid Id. must be a 0...255 value.", MessageType.Error);
                        return;
                    }

                    // (2) Build Sender configuration.
                    LoadingOverlay.Visibility = Visibility.Visible;
                    // Awaiting gives the dispatcher a chance to draw the overlay before the
                    // blocking Connect call below.
                    await Task.Delay(200);
                    // The selected channel and baud-rate items hold numeric values that are cast
                    // straight into the sender enums. A value with no matching enum member still
                    // casts without error.
                    var senderConfig = new SenderConfigCanJ1939(masterAddress: masterId, deviceAddress: deviceId, channel: (SenderCanJ1939Channel)vm.CAN_SelectedChannel.Value, baudRate: (SenderCanJ1939Baudrate)vm.CAN_SelectedBaudRate.Value);

                    App.AppData.SharedViewModel.CurrentDeviceId = deviceId; // Overwrite the current value!
                    App.AppData.SharedViewModel.CurrentMasterId = masterId; // Overwrite the current value!

                    // (3) Start a connection.
                    var logger = App.LoggerFactory!.CreateLogger<DefaultUhfReaderManager>();
                    App.AppData.DeviceManager = new DefaultUhfReaderManager(config: senderConfig, logger: logger);

                    // This call blocks the UI thread until it returns; the undo button does not
                    // affect it.
                    App.AppData.DeviceManager.Connect();

                    if (App.AppData.DeviceManager.IsConnected == true)
                    {
                        App.AppData.CurrentConnectionType = ConnectionType.CANJ1939;
                        LoadingOverlay.Visibility = Visibility.Hidden;

                        App.AppData.AppConfig.ConnectionType = App.AppData.CurrentConnectionType;
                        if (App.AppData.AppConfig.CAN == null)
                        {
                            App.AppData.AppConfig.CAN = new AppCache_CAN();
                        }
                        App.AppData.AppConfig.CAN.DeviceId = deviceId;
                        App.AppData.AppConfig.CAN.MasterId = masterId;
                        // The raw numeric selections are cached, not the enum values.
                        App.AppData.AppConfig.CAN.BaudRate = vm.CAN_SelectedBaudRate.Value;
                        App.AppData.AppConfig.CAN.Channel = vm.CAN_SelectedChannel.Value;
                        AppCacheManager.Save(App.AppData.AppConfig);

                        OnConnected(ConnectionType.CANJ1939);
                    }
                    else
                    {
                        LoadingOverlay.Visibility = Visibility.Hidden;
                        App.ShowMessage("Connection failed.", MessageType.Error);
                    }
                }
            }
            catch (Exception)
            {
                // No filtering by exception type here, since this path has no cancellation.
                LoadingOverlay.Visibility = Visibility.Hidden;
                App.ShowMessage("An error has occurred...", MessageType.Error);
            }
        }

        /// <summary>
        /// Subscribes to disconnects before raising Connected, so a link lost while parents handle
        /// the event is still caught.
        /// </summary>
        private void OnConnected(ConnectionType connectionType)
        {
            // Uses the manager just stored by the caller, which must be non-null here.
            App.AppData.DeviceManager!.Disconnected += DeviceManager_Disconnected;
            this.RaiseEvent(new ConnectedEventArgs(ConnectedEvent, this, connectionType));
        }
        private void DeviceManager_Disconnected(object? sender, DisconnectedEventArgs e)
        {
            // The handler removes itself, so each connection triggers at most one run of it;
            // OnConnected subscribes again on the next successful connect.
            App.AppData.DeviceManager!.Disconnected -= DeviceManager_Disconnected;

            // A disconnect without an error leaves the current view as it is.
            if (e.ErrorDetected == true)
            {
                // Invoke moves the message and view change onto the application's dispatcher
                // thread, whichever thread raised the event.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    App.ShowMessage("Connection to the Device Manager was lost due to an error.", MessageType.Error);
                    App.AppData.SharedViewModel.ResetCurrentViewModel();
                    // Resets the current view model first, then switches back to this Intro view.
                    App.AppData.SharedViewModel.SelectedView = Views.Intro;
                });
            }
        }
        /// <summary>
        /// Only affects a TCP connect in progress; it requests cancellation of the most recent
        /// attempt's source.
        /// </summary>
        private void btnUndoConnection_Click(object sender, RoutedEventArgs e)
        {
            _ctsConnect?.Cancel();
        }
        /// <summary>
        /// Builds a vm0_Main holding five random inventory tags, then asks for a file name and
        /// writes the tags to an .xlsx sheet with one header row.
        /// </summary>
        private void Test()
        {
            try
            {
                // ---------------- TEST -------------------
                // INIZIO DEL TEST CON N.5 TAG INVENTORIATI DALLE BIBLIOTECHE
                    var model = new vm0_Main();

                    var rnd = new Random();
                    for (int i = 0; i < 5; i++)
                    {
                        // Genera 12 byte EPC casuali
                        byte[] epc = new byte[12];
                        // Each tag gets fresh random bytes, so the five EPCs are independent of
                        // one another; rnd.Next(1, 5) gives antennas 1 to 4 because the upper
                        // bound is exclusive.
                        rnd.NextBytes(epc);

                        // Genera 4 byte TID casuali
                        byte[] tid = new byte[4];
                        rnd.NextBytes(tid);

                        // Antenna tra 1 e 4
                        byte antenna = (byte)rnd.Next(1, 5);

                        // RSSI casuale tra 180 e 254
                        byte rssiByte = (byte)rnd.Next(180, 255);

                        // ReadCount is drawn from 1 to 19, again because the upper bound of
                        // rnd.Next is exclusive.
                        var tag = new vm0_Main.InventoryTagInfo(epc: epc, tid: tid, antennaNumber: antenna, rssi: rssiByte)
                        {
                            ReadCount = rnd.Next(1, 20),
                            IsObsolete = false
                        };

                        model.InventoryTags.Add(tag);
                    }

                // FINE DEL TEST CON N.5 TAG INVENTORIATI DALLE BIBLIOTECHE
                // ---------------- TEST -------------------

                // prendo la collezione dal view-model (nuovo) o da DataContext (uguale a quello della griglia)
                System.Collections.IEnumerable? itens = (model?.InventoryTags) ?? (DataContext?.GetType().GetProperty("InventoryTags")?.GetValue(DataContext) as System.Collections.IEnumerable);
                // The items come from the model's InventoryTags; reflection on the DataContext's
                // InventoryTags property is used only when the model's collection is null.
                if (itens == null) return;

                // Salva come...
                var sfd = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Esporta inventario in Excel",
                    Filter = "Excel Workbook (*.xlsx)|*.xlsx",
                    FileName = $"Export_{DateTime.Now:yyyy-MM-dd-HH-mm-ss}.xlsx",
                    AddExtension = true,
                    DefaultExt = "xlsx",
                    OverwritePrompt = true //sobreescreve se ja existe ficheiro 
                };
                // Closing or cancelling the dialog ends the export without writing anything.
                if (sfd.ShowDialog() != true) return;

                // Local helper to force plain string export (avoid Excel converting TID to numeric/exponent)
                static string PlainText(string? s)
                {
                    // remove apenas espaços
                    return (s ?? string.Empty).Replace(" ", "");
                } 

                // Crea work book e worksheet
                using var wb = new ClosedXML.Excel.XLWorkbook();
                var ws = wb.AddWorksheet("Inventory");

                // Cabeçalho
                ws.Cell(1, 1).Value = "EpcPC";       // Cabeçalho da Coluna 1 Worksheet EPC PC
                // The sheet has a fixed seven-column layout; row 1 holds the headers and is set
                // bold below.
                ws.Cell(1, 2).Value = "EpcValue";    // Cabeçalho da Coluna 2 Worksheet EPC Value
                ws.Cell(1, 3).Value = "EpcCRC";      // Cabeçalho da Coluna 3 Worksheet EPC Crc
                ws.Cell(1, 4).Value = "TID";         // Cabeçalho da Coluna 4 Worksheet TID
                ws.Cell(1, 5).Value = "Antenna";     // Cabeçalho da Coluna 5 Worksheet Antenna
                ws.Cell(1, 6).Value = "RSSI";        // Cabeçalho da Coluna 6 Worksheet RSSI
                ws.Cell(1, 7).Value = "Count";       // Cabeçalho da Coluna 7 Worksheet Conteggio
                ws.Row(1).Style.Font.Bold = true;

                // Linhas
                int row = 2;
                // Data starts at row 2; items that are not InventoryTagInfo are skipped without
                // using up a row.
                foreach (var obj in itens)
                {
                    if (obj is not vm0_Main.InventoryTagInfo it) continue;

                    // PlainText removes spaces and turns null into an empty string, so a display
                    // value of "E2 00 1A" is written as the text "E2001A".
                    ws.Cell(row, 1).Value = PlainText(it.EpcPCDisplay);  // forzar texto plano
                    ws.Cell(row, 2).Value = PlainText(it.EpcValueDisplay);  // forzar texto plano
                    ws.Cell(row, 3).Value = PlainText(it.EpcCRCDisplay);  // forzar texto plano
                    ws.Cell(row, 4).Value = PlainText(it.TidDisplay);  // forzar texto plano
                    // The last three columns are written as given, with null replaced by an empty
                    // string.
                    ws.Cell(row, 5).Value = it.AntennaDisplay ?? string.Empty;
                    ws.Cell(row, 6).Value = it.RssiDisplay ?? string.Empty;
                    ws.Cell(row, 7).Value = it.CountDisplay ?? string.Empty;
                    row++;
                }

                // coloca automaticamente a largura das colunas se adaptem ao conteúdo
                ws.Columns().AdjustToContents();

                // Guarden o ficheiro
                wb.SaveAs(sfd.FileName);
            }
            catch (Exception )
            {

            }
        }
    }
}
