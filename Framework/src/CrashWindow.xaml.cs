using System.Windows;

namespace Framework.Views;

/// <summary>
/// The error window of an unexpected exception: what happened, whether the app can go on, the
/// details to send, and where to send them.
/// </summary>
public partial class CrashWindow : Window
{
    public CrashWindow( string appName, bool canContinue, string details, string supportEmail ) {
        InitializeComponent();
        Title = appName;
        message.Text = appName + " ran into an unexpected error" +
                       ( canContinue ? ". You can continue working." : " and will close." ) +
                       " Please send the details below to " + supportEmail + ".";
        this.details.Text = details;
        closeButton.Content = canContinue ? "Continue" : "Close";
    }

    private void copyClicked( object sender, RoutedEventArgs e ) {
        try {
            Clipboard.SetText( details.Text );
        } catch ( Exception ) {
            // another process may hold the clipboard
        }
    }
}
