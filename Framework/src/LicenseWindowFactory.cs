using System.Windows;

namespace Framework.Views;

/// <summary>
/// Opens the license and Flex result windows, each modal and owned by the owner when that is a
/// Window, and closes the one it has open.
/// </summary>
public class LicenseWindowFactory
{
    private Window? window;

    public void ShowLicenseDialog( LicenseViewModel viewModel, object? owner ) {
        show( new LicenseWindow { DataContext = viewModel }, owner );
    }

    internal void ShowFlexInfoDialog( FlexVerificationResultViewModel viewModel, object? owner ) {
        show( new FlexVerificationResultWindow { DataContext = viewModel }, owner );
    }

    public void Close() {
        window?.Close();
    }

    private void show( Window dialog, object? owner ) {
        if ( owner is Window ownerWindow )
            dialog.Owner = ownerWindow;
        else
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        window = dialog;
        try {
            dialog.ShowDialog();
        } finally {
            window = null;
        }
    }
}
