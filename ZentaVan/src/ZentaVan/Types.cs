namespace ZentaVan
{
    /// <summary>
    /// Tipo di messaggio mostrato nel popup
    /// </summary>
    public enum MessageType
    {
        Info,
        Error
    }

    /// <summary>
    /// Tipo di connessione verso il dispositivo
    /// </summary>
    public enum ConnectionType
    {
        /// <summary>
        /// These values are copied into AppConfig.ConnectionType on connect and saved with
        /// AppCacheManager.
        /// </summary>
        TCP,
        RS232,
        CANJ1939
    }

    /// <summary>
    /// View principali della finestra
    /// </summary>
    public enum Views
    {
        Intro,
        Main
    }

    /// <summary>
    /// View di secondo livello della view Main
    /// </summary>
    public enum ViewsMain
    {
        Connection,
        Configuration,
        Maintenance,
        Database,
        Inventory,
        InventoryDetails,
        Tag,
        Info,
        KInfo,
        KConfiguration
    }

    /// <summary>
    /// View identificata da un Id
    /// </summary>
    public interface IViewControl
    {
        /// <summary>
        /// Tells which top-level view a control represents; uc0_Intro returns Views.Intro.
        /// </summary>
        Views Id { get; }
    }
}
