/*
 * View model of the main window, holding its start size, the selected view and the current device,
 * master and port identifiers; each raises PropertyChanged on every assignment. The constructor
 * reads the brand configuration once to pick the first view and places a matching main view model
 * into App.AppData.ViewModelMain. ResetCurrentViewModel later replaces that object with a fresh
 * instance of the same runtime type.
 */
using ZentaVan.SimpleInventory;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZentaVan
{
    /// <summary>
    /// View Model relativo al MainWindow view  
    /// </summary>
    public class vmMainWindow : INotifyPropertyChanged
    {
        /// <summary>
        /// Larghezza della finestra
        /// </summary>
        private int _WindowStartWidth = 1370;

        public int WindowStartWidth
        {
            get { return _WindowStartWidth; }
            set { 
                // The event is raised even when the value is unchanged; the other setters behave
                // the same way.
                _WindowStartWidth = value; 
                OnPropertyChanged(nameof(WindowStartWidth));
            }
        }

        /// <summary>
        /// Altezza della finestra
        /// </summary>
        private int _WindowStartHeight = 730;
        public int WindowStartHeight
        {
            get { return _WindowStartHeight; }
            set { _WindowStartHeight = value; OnPropertyChanged(nameof(WindowStartHeight)); }
        }

        /// <summary>
        /// Id del dispositivo corrente
        /// </summary>
        private byte _CurrentDeviceId;

        public byte CurrentDeviceId
        {
            get { return _CurrentDeviceId; }
            set { _CurrentDeviceId = value; OnPropertyChanged(nameof(CurrentDeviceId)); }
        }
        
        /// <summary>
        /// Id del master corrente
        /// </summary>
        private byte _CurrentMasterId;
        public byte CurrentMasterId
        {
            get { return _CurrentMasterId; }
            set { _CurrentMasterId = value; OnPropertyChanged(nameof(CurrentMasterId)); }
        }


        /// <summary>
        /// Porta del tcpip seriale corrente
        /// </summary>
        private string _CurrentTCPIpPort;
        public string CurrentTCPIpPort
        {
            get { return _CurrentTCPIpPort; }
            set { _CurrentTCPIpPort = value; OnPropertyChanged(nameof(CurrentTCPIpPort)); }
        }

        /// <summary>
        /// View che va visualizzata
        /// </summary>
        private Views _selectedView;
        public Views SelectedView
        {
            get { return _selectedView; }
            set { 
                _selectedView = value; 
                OnPropertyChanged(nameof(SelectedView)); 
            }
        }

        /// <summary>
        /// Replaces App.AppData.ViewModelMain, so creating this object discards whatever main view
        /// model was there before.
        /// </summary>
        public vmMainWindow()
        {
            // se è prevista una view di stribuzione particolare
            if(App.AppData.BrandConfig.CustomStartView != null)
            {
                // Assigned before the view name is checked, so an unusable name leads the else
                // branch to replace it at once with the standard main view model.
                App.AppData.ViewModelMain = new SimpleInventory.vm0_Main();

                // The name comparison is case-sensitive, and a numeric string is also accepted by
                // Enum.TryParse.
                if (Enum.TryParse<Views>(App.AppData.BrandConfig.CustomStartView.Name, out Views startView))
                {
                    SelectedView = startView;

                    // Width and height are optional; when absent, the defaults of 1370 by 730
                    // remain.
                    if (App.AppData.BrandConfig.CustomStartView.Width.HasValue)
                        WindowStartWidth = App.AppData.BrandConfig.CustomStartView.Width.Value;

                    if (App.AppData.BrandConfig.CustomStartView.Height.HasValue)
                        WindowStartHeight = App.AppData.BrandConfig.CustomStartView.Height.Value;
                }
                else
                {
                    // carico la prima view standard
                    SelectedView = Views.Intro;
                    App.AppData.ViewModelMain = new ZentaVan.vm0_Main();
                }
            }
            else
            {
                // carico la prima view standard
                SelectedView = Views.Intro;
                App.AppData.ViewModelMain = new ZentaVan.vm0_Main();
            }
        }


        /// <summary>
        /// Effettua il reset della pagina corrente
        /// </summary>
        public void ResetCurrentViewModel()
        {
            if (App.AppData.ViewModelMain != null)
            {
                // Uses the runtime type, so whichever of the two main view model classes is active
                // is recreated as that same class, with all its state discarded.
                Type t = App.AppData.ViewModelMain.GetType();
                // Only a public parameterless constructor qualifies. Without one, or if the new
                // instance does not implement INotifyPropertyChanged, the error message is shown
                // and the old model stays.
                if (t.GetConstructor(Type.EmptyTypes) != null)
                {
                    if (Activator.CreateInstance(t) is INotifyPropertyChanged newVM)
                    {
                        App.AppData.ViewModelMain = newVM;
                        return;
                    }
                }
            }
            
            App.ShowMessage("Impossibile reinizializzare i dati. Riavviare l'applicazione.", MessageType.Error);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The setters pass the name explicitly; the caller-name default covers calls made from
        /// inside a property without an argument.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
