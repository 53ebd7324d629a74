/*
 * Starts and stops the WPF application. On startup it loads the brand configuration and shuts down
 * if that fails, then merges the brand's theme dictionaries, loads the per-user cache and builds
 * the Serilog logger from appsettings.json. The static AppData, LoggerFactory and NotifyMessage
 * members give the rest of the program shared state and a way to show info or error messages in
 * the main window through ShowMessage. On exit it flushes the log, then disconnects any device
 * manager still held in AppData.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using System;
using System.Windows;

namespace ZentaVan;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    public static AppData AppData { get; private set; } = new AppData();
    public static ILoggerFactory LoggerFactory { get; private set; } // Serilog

    /// <summary>
    /// Static, so a subscriber stays attached for the life of the process; ShowMessage raises it
    /// with a null sender.
    /// </summary>
    public static event EventHandler<NotifyMessageEventArgs>? NotifyMessage;
    public static void ShowMessage( string message, MessageType type = MessageType.Info )
    {
        NotifyMessage?.Invoke( null, new NotifyMessageEventArgs( type, message ) );
    }
    protected override void OnStartup( StartupEventArgs e )
    {
        base.OnStartup( e );

        // Carica la configurazione di branding prima di avviare l'app
        AppData.BrandConfig = BrandConfigurationManager.Load();
        // Load returns null when app.dat is missing or cannot be decrypted or parsed, and
        // LoadThemes reads BrandConfig, so startup must stop here in that case.
        if( AppData.BrandConfig == null )
        {
            // Gestisci l'errore di caricamento configurazione
            MessageBox.Show( "Configuration missing" );
            Current.Shutdown();
            // The return keeps the rest of startup from running while shutdown proceeds.
            return;
        }
        // Must follow the brand check because both theme file names come from BrandConfig.
        LoadThemes();

        // Carica la configurazione della cache app
        AppData.AppConfig = AppCacheManager.Load();

        // Inizializza la configurazione Serilog
        var configurationBuilder = new ConfigurationBuilder();
        configurationBuilder.SetBasePath( AppContext.BaseDirectory );
        // With optional set to true, a missing appsettings.json yields an empty configuration
        // instead of an exception.
        configurationBuilder.AddJsonFile( "appsettings.json", optional: true, reloadOnChange: true );
        IConfigurationRoot configuration = configurationBuilder.Build();
        Log.Logger = new LoggerConfiguration()
            .ReadFrom.Configuration( configuration )
            .CreateLogger();
        // LoggerFactory stays null until this line runs.
        LoggerFactory = new SerilogLoggerFactory( Log.Logger );
        Log.Information( "[Application] Started" );
    }
    protected override void OnExit( ExitEventArgs e )
    {
        Log.Information( "[Application] Ended" );
        Log.CloseAndFlush();

        base.OnExit( e );

        // Disconnette il dispositivo se ancora connesso
        AppData?.DeviceManager?.Disconnect();
    }
    public void LoadThemes()
    {
        // Clear existing dictionaries
        Resources.MergedDictionaries.Clear();

        // Add colors dictionary
        var colorsDict = new ResourceDictionary
        {
            Source = new Uri( $"/Styles/{AppData.BrandConfig.ThemeColorsName}.xaml", UriKind.Relative )
        };

        // Add theme dictionary
        var themeDict = new ResourceDictionary
        {
            Source = new Uri( $"/Styles/{AppData.BrandConfig.ThemeName}.xaml", UriKind.Relative )
        };
        // Order matters: when both dictionaries define the same key, the later one (the theme)
        // wins the lookup.
        Resources.MergedDictionaries.Add( colorsDict );
        Resources.MergedDictionaries.Add( themeDict );
    }
}
/// <summary>
/// Carries the severity and text of a message raised through App.ShowMessage.
/// </summary>
public class NotifyMessageEventArgs : EventArgs
{
    public MessageType Type { get; }
    public string Message { get; }

    public NotifyMessageEventArgs( MessageType type, string message )
    {
        Type = type;
        Message = message;
    }
}
