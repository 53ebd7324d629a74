/*
 * Hosts the main screen of the simple inventory flow. It shares the application-wide main view
 * model as its data context and switches between the connection, configuration, inventory and
 * inventory-details sub-views by setting that model's SelectedViewLevel1. Choosing configuration
 * or inventory maximizes the host window. Leaving through the back button, or through the
 * maintenance device-reset and firmware-upgrade events, restores the window to normal size, drops
 * the device connection and raises the bubbling Exit routed event so an enclosing element can
 * close this view.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Imaging;
using System.Configuration;
using System.ComponentModel;
using System.Windows.Media.Effects;
using System.Runtime.CompilerServices;
using System.ComponentModel.Design;
using ZentaVan.Library.Senders;
using ZentaVan.Library;
using ZentaVan.Library.DeviceProtocols.Vendors.MelreTix.MelreTixUhfReader;

namespace ZentaVan.SimpleInventory
{
    public partial class uc0_Main : UserControl, IViewControl 
    {
        /// <summary>
        /// Bubbling routed event raised whenever this screen is left; handlers higher in the
        /// element tree subscribe through the Exit wrapper below.
        /// </summary>
        public static readonly RoutedEvent ExitEvent = EventManager.RegisterRoutedEvent(
            "Exit", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(uc0_Main));
        public event RoutedEventHandler Exit
        {
            add { AddHandler(ExitEvent, value); }
            remove { RemoveHandler(ExitEvent, value); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }


        /// <summary>
        /// The sub-views cast the same shared instance from App.AppData.ViewModelMain, so a level-1
        /// view change made in any of them is seen here.
        /// </summary>
        private vm0_Main vm = null;
        public Views Id => Views.Main;

        public uc0_Main()
        {
            vm = (vm0_Main)App.AppData.ViewModelMain;
            // Set before the DataContext is assigned, so a newly built main screen always opens on
            // the connection sub-view whatever the shared model held before.
            vm.SelectedViewLevel1 = ViewsMain.Connection;
            InitializeComponent();
            // The logo file name comes from brand configuration and is resolved as a pack URI
            // under the application's Assets folder.
            LogoImage.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/" + App.AppData.BrandConfig.LogoFilename));
            this.DataContext = vm;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

        }


        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            OnExit();
        }

        /// <summary>
        /// The window is restored and the device disconnected before Exit is raised, so Exit
        /// handlers already see a disconnected device.
        /// </summary>
        private void OnExit()
        {
            var window = Window.GetWindow(this);
            if(window != null)
            {
                window.WindowState = WindowState.Normal;
            }

            App.AppData.DeviceManager.Disconnect();
            this.RaiseEvent(new RoutedEventArgs(ExitEvent, this));
        }


        private void SelectConfiguration_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.WindowState = WindowState.Maximized;
            }

            this.vm.SelectedViewLevel1 = ViewsMain.Configuration;
        }

        private void SelectInventory_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.WindowState = WindowState.Maximized;
            }

            this.vm.SelectedViewLevel1 = ViewsMain.Inventory;
        }

        /// <summary>
        /// Unlike the configuration and inventory selections, this one leaves the window size
        /// unchanged.
        /// </summary>
        private void SelectInventoryDetails_Click(object sender, RoutedEventArgs e)
        {
            this.vm.SelectedViewLevel1 = ViewsMain.InventoryDetails;
        }

        /// <summary>
        /// Device reset and firmware upgrade end the session the same way: restore the window,
        /// disconnect only if still connected, then bubble Exit.
        /// </summary>
        private void uc1_Maintenance_DeviceReset(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.WindowState = WindowState.Normal;
            }

            if (App.AppData.DeviceManager.IsConnected)
            {
                App.AppData.DeviceManager.Disconnect();
            }

            this.RaiseEvent(new RoutedEventArgs(ExitEvent, this));
        }

        private void uc1_Maintenance_FirmwareUpgrade(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.WindowState = WindowState.Normal;
            }

            if (App.AppData.DeviceManager.IsConnected)
            {
                App.AppData.DeviceManager.Disconnect();
            }

            this.RaiseEvent(new RoutedEventArgs(ExitEvent, this));
        }
    }
}
