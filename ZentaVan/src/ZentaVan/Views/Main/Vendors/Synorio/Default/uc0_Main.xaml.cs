/*
 * Code-behind for a WPF user control that uses the shared main view model from App.AppData and
 * sets its sub-view to Configuration. When the control loads, it reads all configurations from the
 * device. Leaving through the back button, or through a reset or firmware-upgrade event from the
 * maintenance view, sets the window back to Normal and disconnects the device. It then raises the
 * bubbling Exit routed event for a parent to handle.
 */
using System.Windows;
using System.Windows.Controls;

namespace ZentaVan
{
    public partial class uc0_Main : UserControl, IViewControl
    {
        public static readonly RoutedEvent ExitEvent = EventManager.RegisterRoutedEvent(
            "Exit", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(uc0_Main));
        public event RoutedEventHandler Exit
        {
            add { AddHandler(ExitEvent, value); }
            remove { RemoveHandler(ExitEvent, value); }
        }

        private vm0_Main vm = null;
        public Views Id => Views.Main;

        public uc0_Main()
        {
            // Throws InvalidCastException unless ViewModelMain is a vm0_Main or a subclass of it.
            vm = (vm0_Main)App.AppData.ViewModelMain;
            vm.SelectedViewLevel1 = ViewsMain.Configuration;
            InitializeComponent();
            this.DataContext = vm;

            // Eventi della view di manutenzione (creata dal template)
            AddHandler(uc1_Maintenance.DeviceResetEvent, new RoutedEventHandler(uc1_Maintenance_DeviceResetOrFirmwareUpgrade));
            AddHandler(uc1_Maintenance.FirmwareUpgradeEvent, new RoutedEventHandler(uc1_Maintenance_DeviceResetOrFirmwareUpgrade));
        }

        /// <summary>
        /// As an async void handler, an exception from ReadAllConfigurations reaches no caller that
        /// could await it.
        /// </summary>
        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Legge dal dispositivo tutta la configurazione
            await vm.ReadAllConfigurations();
        }


        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            OnExit();
        }

        private void OnExit()
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.WindowState = WindowState.Normal;
            }

            // Disconnects without checking IsConnected first, before Exit is raised, so handlers
            // of Exit find the device already disconnected.
            App.AppData.DeviceManager.Disconnect();
            this.RaiseEvent(new RoutedEventArgs(ExitEvent, this));
        }


        private void SelectView_Click(object sender, RoutedEventArgs e)
        {
            // Each button's Tag must hold a ViewsMain value, or the cast throws.
            this.vm.SelectedViewLevel1 = (ViewsMain)((Button)sender).Tag;
        }

        // Dopo reset o aggiornamento firmware il dispositivo va riconnesso: torna alla view di connessione
        private void uc1_Maintenance_DeviceResetOrFirmwareUpgrade(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.WindowState = WindowState.Normal;
            }

            // Unlike OnExit, this path disconnects only when the device still reports being
            // connected.
            if (App.AppData.DeviceManager.IsConnected)
            {
                App.AppData.DeviceManager.Disconnect();
            }

            this.RaiseEvent(new RoutedEventArgs(ExitEvent, this));
        }
    }
}
