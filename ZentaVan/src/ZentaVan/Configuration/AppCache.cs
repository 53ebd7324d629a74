/*
 * Stores per-user connection settings (connection type plus TCP and CAN parameters) in cache.dat
 * beside the executable, encrypted with Windows DPAPI under the current user's scope. Load, Save
 * and Delete each catch their exceptions and write the message to the console, so callers never
 * see a failure. On failure Load returns a fresh AppCache, while Save and Delete do nothing.
 * Because the scope is CurrentUser, a file written under one Windows account cannot be read under
 * another, and Load then returns defaults.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System;
using ZentaVan.Library;

namespace ZentaVan
{
    /// <summary>
    /// Contiene parametri di configurazione variabili legati a utilizzo singolo utente.
    /// </summary>
    public class AppCache
    {
        /// <summary>
        /// A default instance has ConnectionType at the enum's zero value and Tcp and CAN null;
        /// this is what Load returns on any failure.
        /// </summary>
        public ConnectionType ConnectionType { get; set; }
        public AppCache_TCP Tcp { get; set; }
        public AppCache_CAN CAN { get; set; }
    }
    public class AppCache_CAN
    {
        public byte DeviceId { get; set; }
        public byte MasterId { get; set; }
        public ushort BaudRate { get; set; }
        public ushort Channel { get; set; }
    }
    public class AppCache_TCP
    {
        public byte DeviceId { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
    }
    public static class AppCacheManager
    {
        /// <summary>
        /// Resolved once from the application base directory, so the cache lives beside the
        /// executable and not in a profile folder.
        /// </summary>
        private static readonly string FilePath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "cache.dat" );

        public static AppCache Load()
        {
            if( !File.Exists( FilePath ) )
            {
                return new AppCache(); // Caso qualcosa andasse storto, restituiamo una configurazione di default
            }

            try
            {
                // Leggi i dati protetti
                byte[] encryptedData = File.ReadAllBytes( FilePath );
                // No extra entropy is passed, so only the user scope protects the data; Unprotect
                // throws on data from another account or altered bytes, which lands in the catch.
                byte[] decryptedData = ProtectedData.Unprotect( encryptedData, null, DataProtectionScope.CurrentUser );

                string json = Encoding.UTF8.GetString( decryptedData );
                // Returns null if the decrypted text is the JSON literal null; property names must
                // match those Save writes.
                return JsonSerializer.Deserialize<AppCache>( json );
            }
            catch( Exception ex )
            {
                Console.WriteLine( "Errore durante la lettura di cache.dat: " + ex.Message );
                return new AppCache(); // Caso qualcosa andasse storto, restituiamo una configurazione di default
            }
        }

        public static void Save( AppCache config )
        {
            try
            {
                // Indentation only shapes the plaintext before encryption and is not visible on
                // disk.
                string json = JsonSerializer.Serialize( config, new JsonSerializerOptions { WriteIndented = true } );
                byte[] plainText = Encoding.UTF8.GetBytes( json );

                // Cifra i dati
                byte[] encryptedData = ProtectedData.Protect( plainText, null, DataProtectionScope.CurrentUser );
                File.WriteAllBytes( FilePath, encryptedData );
            }
            catch( Exception ex )
            {
                Console.WriteLine( "Errore durante il salvataggio di cache.dat: " + ex.Message );
            }
        }
        public static void Delete()
        {
            try
            {
                if( File.Exists( FilePath ) )
                {                    
                    File.Delete( FilePath );
                }
            }
            catch( Exception ex )
            {
                Console.WriteLine( "Errore durante la cancellazione di cache.dat: " + ex.Message );
            }
        }
    }
}
