using System.Windows;

namespace Framework.Views;

/// <summary>
/// The result of a failed Flex license check.
/// </summary>
public partial class FlexVerificationResultWindow : Window
{
    public FlexVerificationResultWindow() {
        InitializeComponent();
    }
}
