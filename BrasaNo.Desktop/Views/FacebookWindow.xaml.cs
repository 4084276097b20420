/*
 * Code-behind for the browser window: once loaded it attaches its WebView2 to the publisher and
 * opens the login page; it shows the session state and can clear the session.
 */
using System.Windows;
using BrasaNo.Desktop.Services;

namespace BrasaNo.Desktop.Views;

public partial class FacebookWindow : Window
{
    private readonly WebViewPublisher _publisher;

    public FacebookWindow(WebViewPublisher publisher, AppState appState)
    {
        InitializeComponent();
        _publisher = publisher;
        DataContext = appState;
        Loaded += async (_, _) =>
        {
            await _publisher.AttachAsync(Browser);
            _publisher.NavigateToLogin();
        };
    }

    private async void ClearSession_Click(object sender, RoutedEventArgs e) => await _publisher.ClearSessionAsync();
}
