/*
 * Reads the fixed branding settings from app.dat beside the executable: vendor code, theme and
 * colour dictionary names, icon and logo files, and an optional start view with size. The file
 * holds Base64 text that Crypter decrypts with a key written in the code. Load returns null when
 * the file is missing or cannot be decrypted or parsed, and App.OnStartup treats that as fatal.
 */
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;
using System;

namespace ZentaVan
{
    /// <summary>
    /// Contiene parametri di configurazione fissi che permettano la gestione del branding del prodotto.
    /// </summary>
    public class BrandConfiguration
    {
        public string VendorCode { get; set; }
        public string ThemeName { get; set; }
        public string ThemeColorsName { get; set; }
        public string IcoFilename { get; set; }
        public string LogoFilename { get; set; }
        /// <summary>
        /// Null unless app.dat supplies it; Width and Height are nullable, so either dimension can
        /// be left unset.
        /// </summary>
        public BrandConfiguration_CustomView? CustomStartView { get; set; } = null;
    }
    public class BrandConfiguration_CustomView
    {
        public string Name { get; set; }
        public int? Width { get; set; } = null;
        public int? Height { get; set; } = null;
    }
    public static class BrandConfigurationManager
    {
        private static readonly string FilePath = Path.Combine( AppDomain.CurrentDomain.BaseDirectory, "app.dat" );

        public static BrandConfiguration? Load()
        {
            if( !File.Exists( FilePath ) )
            {
                return null;
            }

            try
            {
                string encryptedText = File.ReadAllText( FilePath );
                Crypter crypter = new Crypter( "BRAND_CONFIG_KEY_PLACEHOLDER" );
                // Decrypt throws on invalid Base64 or bad padding; the catch below turns that into
                // a null result.
                string json = crypter.Decrypt( encryptedText );
                return JsonSerializer.Deserialize<BrandConfiguration>( json );
            }
            catch( Exception ex )
            {
                Console.WriteLine( "Errore durante la lettura di app.dat: " + ex.Message );
                return null;
            }
        }
    }
}
