/*
 * Hosts the application shell. It creates the shared vmMainWindow, sizes the window from it, and
 * rebuilds the content area as the intro view or one of two main views whenever SelectedView
 * changes. The intro view's Connected event moves to the main view and the main view's Exit event
 * returns to the intro, each after resetting the view model's current view. Messages raised
 * through App.ShowMessage appear in a popup that slides in, stays six seconds and slides out. A
 * cancellation source and a closing flag coordinate overlapping messages and manual closes.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace ZentaVan;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaced for each message; cancelling the previous source stops its pending auto-close so it
    /// cannot hide a newer message early.
    /// </summary>
    private CancellationTokenSource? popupCts;
    /// <summary>
    /// True while a slide-out is requested or running; a new message clears it so the finishing
    /// slide-out leaves the popup shown.
    /// </summary>
    private bool isPopupClosing = false;

    public MainWindow()
    {
        InitializeComponent();

        // Register notify message from app
        App.NotifyMessage += App_NotifyMessage;

        // Create and register shared viewmodel for main window
        App.AppData.SharedViewModel = new vmMainWindow();
        DataContext = App.AppData.SharedViewModel;
        Width = App.AppData.SharedViewModel.WindowStartWidth;
        Height = App.AppData.SharedViewModel.WindowStartHeight;

        // Mostra la view selezionata, ricreandola ad ogni cambio
        App.AppData.SharedViewModel.PropertyChanged += ( s, e ) => { if( e.PropertyName == nameof( vmMainWindow.SelectedView ) ) ShowSelectedView(); };
        // Called once here because the handler above only reacts to later changes.
        ShowSelectedView();

        // Mostra la versione nel titolo
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        Title += $" v{version?.Major}.{version?.Minor}.{version?.Build}";

        // Mostra l'icona definita per il vendor
        this.Icon = new System.Windows.Media.Imaging.BitmapImage( new Uri( $"pack://application:,,,/{App.AppData.BrandConfig.IcoFilename}" ) );
    }


    private void ShowSelectedView()
    {
        // A fresh control is built on every switch, so no view state carries over between visits.
        if( App.AppData.SharedViewModel.SelectedView == Views.Intro )
        {
            var intro = new uc0_Intro();
            intro.Connected += uc0_Intro_OnConnected;
            DynamicContent.Content = intro;
        }
        else if( App.AppData.ViewModelMain is SimpleInventory.vm0_Main )
        {
            // Chosen when AppData.ViewModelMain holds the SimpleInventory main view model; any
            // other value, including null, falls to the default main view.
            var main = new SimpleInventory.uc0_Main();
            main.Exit += uc0_Main_Exit;
            DynamicContent.Content = main;
        }
        else
        {
            var main = new uc0_Main();
            main.Exit += uc0_Main_Exit;
            DynamicContent.Content = main;
        }
    }


    // Eventi custom VIEW INTRO
    private void uc0_Intro_OnConnected( object sender, ConnectedEventArgs e )
    {
        if( DataContext is vmMainWindow vm )
        {
            // Per sicurezza, resetta la view corrente nel VM
            vm.ResetCurrentViewModel();

            // Both connection types lead to the same view; any other type leaves SelectedView
            // unchanged.
            if( e.ConnectionType == ConnectionType.CANJ1939 )
            {
                vm.SelectedView = Views.Main;
            }
            else if( e.ConnectionType == ConnectionType.TCP )
            {
                vm.SelectedView = Views.Main;
            }
        }
    }
    private void uc0_Main_Exit( object sender, RoutedEventArgs e )
    {
        // Per sicurezza, resetta la view corrente nel VM
        if( DataContext is vmMainWindow vm )
        {
            vm.ResetCurrentViewModel();
            vm.SelectedView = Views.Intro;
        }
    }



    // Eventi gestione popup messaggi

    private async void App_NotifyMessage( object sender, NotifyMessageEventArgs e )
    {
        popupCts?.Cancel(); // Cancella eventuale task precedente
        popupCts = new CancellationTokenSource();
        var token = popupCts.Token;

        // Any type other than Info is shown in red as an error.
        SolidColorBrush color = e.Type == MessageType.Info ? Brushes.ForestGreen : Brushes.IndianRed;
        MessagePopup.Background = color;
        MessageHeader.Text = e.Type == MessageType.Info ? "Info" : "Error!";
        MessageBody.Text = e.Message;

        // The slide-in runs only when the popup is hidden or sliding out; if it is already shown,
        // only its text and colour change and the timer restarts.
        if( MessagePopup.Visibility != Visibility.Visible || isPopupClosing ) // anche se sta scorrendo via
        {
            MessagePopup.Visibility = Visibility.Visible;

            var slideAnimation = new System.Windows.Media.Animation.DoubleAnimation
            {
                To = 0,
                Duration = TimeSpan.FromMilliseconds( 300 ),
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
            };
            ( (System.Windows.Media.TranslateTransform)MessagePopup.RenderTransform ).BeginAnimation( System.Windows.Media.TranslateTransform.YProperty, slideAnimation );
        }
        // Cleared after the slide-in decision, so a slide-out still finishing will not collapse
        // the popup.
        isPopupClosing = false;

        try
        {
            // A newer message cancels this delay with TaskCanceledException, caught below, so only
            // the latest message's timer closes the popup.
            await Task.Delay( 6000, token );
            if( !isPopupClosing )
                await CloseMessagePopupAsync();
        }
        catch( TaskCanceledException ) { }
    }


    private async void CloseMessagePopup_Click( object sender, RoutedEventArgs e )
    {
        isPopupClosing = true;
        await CloseMessagePopupAsync();
    }

    private async Task CloseMessagePopupAsync()
    {
        // Set here too because the auto-close path calls this method without going through the
        // click handler.
        isPopupClosing = true;
        var tcs = new TaskCompletionSource<bool>();

        var slideOut = new System.Windows.Media.Animation.DoubleAnimation
        {
            To = -120,
            Duration = TimeSpan.FromMilliseconds( 300 ),
            EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
        };

        slideOut.Completed += ( s, _ ) =>
        {
            // A message arriving during the slide-out clears the flag, so the popup stays visible
            // after the animation ends.
            if( isPopupClosing ) // un nuovo messaggio nel frattempo resta visibile
                MessagePopup.Visibility = Visibility.Collapsed;
            tcs.SetResult( true );
        };

        ( (System.Windows.Media.TranslateTransform)MessagePopup.RenderTransform ).BeginAnimation( System.Windows.Media.TranslateTransform.YProperty, slideOut );

        // Completes when the animation's Completed handler fires, so callers resume only after the
        // slide-out.
        await tcs.Task;
    }
}
