/*
 * Application-wide state reached through the static App.AppData: animation flag, connection type,
 * per-user cache, brand configuration, the active device manager and the view models shared with
 * the main window.
 */
using ZentaVan.Library;
using ZentaVan.Library.DeviceProtocols;
using System.ComponentModel;

namespace ZentaVan
{
    public class AppData
    {
        public bool PerformAnimation { get; set; } = true;
        public ConnectionType CurrentConnectionType { get; set; }
        public AppCache AppConfig { get; set; } = new AppCache();
        public BrandConfiguration BrandConfig { get; set; } = new BrandConfiguration();
        public IDeviceManager? DeviceManager { get; set; }
        public INotifyPropertyChanged? ViewModelMain { get; set; }
        public vmMainWindow? SharedViewModel { get; set; }
    }
}
