using System.Windows;

namespace Framework.Views;

/// <summary>
/// The license window: one panel a licensing screen, and the telemetry and about screens.
/// </summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow() {
        InitializeComponent();
    }

    private void continueClicked( object sender, RoutedEventArgs e ) {
        var viewModel = (LicenseViewModel)DataContext;
        if ( viewModel.IsShownOnItsOwn )
            Close();
        else
            viewModel.IsTelemetryScreenVisible = false;
    }
}
