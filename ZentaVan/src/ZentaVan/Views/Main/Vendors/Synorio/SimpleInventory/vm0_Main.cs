/*
 * Extends the main view model with connection text fields taken from the saved TCP config. It also
 * keeps a count of tags per TID, rebuilt after every inventory update. UpdateInventoryTags lets
 * the base class handle the newly read tags first. It then groups the base InventoryTags by
 * TidDisplay into a new collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ZentaVan.SimpleInventory
{
    /// <summary>
    /// View Model delle view SimpleInventory: quello standard più i dati usati solo da queste view
    /// </summary>
    public class vm0_Main : ZentaVan.vm0_Main
    {
        /// <summary>
        /// The base constructor runs before these assignments; a missing config or Tcp section
        /// leaves all three fields null.
        /// </summary>
        public vm0_Main()
        {
            // Valori dell'ultima connessione riuscita (cache)
            Connection_Ip = App.AppData.AppConfig?.Tcp?.Ip;
            Connection_Port = App.AppData.AppConfig?.Tcp?.Port.ToString();
            Connection_DeviceId = App.AppData.AppConfig?.Tcp?.DeviceId.ToString();
        }

        // CONNECTION _____________________________________________________________
        #region "CONNECTION"

        private string _Connection_Ip;
        public string Connection_Ip
        {
            get => _Connection_Ip;
            set
            {
                _Connection_Ip = value;
                OnPropertyChanged(nameof(Connection_Ip));
            }
        }

        private string _Connection_Port;
        public string Connection_Port
        {
            get => _Connection_Port;
            set
            {
                _Connection_Port = value;
                OnPropertyChanged(nameof(Connection_Port));
            }
        }

        private string _Connection_DeviceId;
        public string Connection_DeviceId
        {
            get => _Connection_DeviceId;
            set
            {
                _Connection_DeviceId = value;
                OnPropertyChanged(nameof(Connection_DeviceId));
            }
        }
        #endregion

        // INVENTORY RESULTS ______________________________________________________
        #region "INVENTORY RESULTS"

        private bool _IsResultVisible;
        /// <summary>
        /// Starts false; nothing in this class changes it.
        /// </summary>
        public bool IsResultVisible
        {
            get => _IsResultVisible;
            set
            {
                _IsResultVisible = value;
                OnPropertyChanged(nameof(IsResultVisible));
            }
        }

        // Tag dell'ultimo inventario contati per TID
        private ObservableCollection<KeyValuePair<string, int>> _TidCounts = new();
        public ObservableCollection<KeyValuePair<string, int>> TidCounts
        {
            get => _TidCounts;
            set
            {
                _TidCounts = value;
                OnPropertyChanged(nameof(TidCounts));
            }
        }

        /// <summary>
        /// The base call must come first, because the count is built from InventoryTags as the base
        /// leaves them.
        /// </summary>
        public override void UpdateInventoryTags(List<InventoryTagInfo> newlyRead)
        {
            base.UpdateInventoryTags(newlyRead);

            // Aggiorna il conteggio per TID (i tag senza TID non sono contati)
            TidCounts = new ObservableCollection<KeyValuePair<string, int>>(
                InventoryTags.Where(t => !string.IsNullOrEmpty(t.TidDisplay))
                    .GroupBy(t => t.TidDisplay)
                    .Select(g => new KeyValuePair<string, int>(g.Key, g.Count()))
            );
        }
        #endregion
    }
}
