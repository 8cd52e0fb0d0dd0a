/*
 * View model for the window that reports a failed flex subscription check. It takes the
 * validator's result, copies its instruction texts into bindable properties, and exposes the
 * commands the window binds to for closing, copying text and opening links. LicenseDialogs builds
 * one for each failed check and calls Show, which hands it to a LicenseWindowFactory. The OK
 * command closes through that same factory, so Show has to come before OK. Clipboard and browser
 * failures are logged to the global Serilog logger and never thrown back to the window.
 */
using System;
using System.Windows;
using Framework.Core;
using KeyLibrary;
using KeyLibrary.New;
using Log = Serilog.Log;
using Process = System.Diagnostics.Process;
using Framework.Views;
using DelegateCommand = KeyLibrary.New.LicensingVM.DelegateCommand;

namespace Framework;

class FlexVerificationResultViewModel : ViewModel
{
    private string? title;
    private string? appVersion;

    public readonly LicenseWindowFactory windowFactory;


    private KeyLibrary.FlexValidator.FlexSubResult flexSubResult;

    private string? pleaseContactBelrovelInstructions;
    private string? flexInstructions;

    private readonly string appName;
    private readonly LicensingVM licensingVM;
    private readonly string supportUrl;

    private string? key;
    private LicenseKey? activeKey;




    public FlexVerificationResultViewModel( string appName, string supportUrl, string? key, FlexValidator.FlexSubResult result ) {
        this.appName = appName;
        this.supportUrl = supportUrl;

        // Each instance gets its own factory, so ok() closes the window that this factory opened
        // in Show.
        windowFactory = new LicenseWindowFactory();

        flexSubResult = result;
        this.key = key;

        setPleaseContactBelrovelInstructions( result.responseStrings.instructions );
        // The secondary instructions are used only for return code 410; for any other failing code
        // FlexInstructions stays null.
        if ( result.returnCode == 410 )
            setFlexInstructions( result.responseStrings.secondaryInstructions );

        // The OK command ignores its parameter, while the copy and open commands take theirs as
        // the text or URL to act on.
        OkCommand = Command( ( _ ) => ok() );
        CopyTextCommand = Command( copyText );
        OpenUrlCommand = Command( openUrl );



        Title = appName;
    }

    public string? Title {
        get => title;
        set => SetField( ref title, value );
    }

    public string? AppVersion {
        get => appVersion;
        set => SetField( ref appVersion, value );
    }

    /// <summary>
    /// Writes the field directly instead of through SetField, so no change notification is raised.
    /// </summary>
    public void setPleaseContactBelrovelInstructions( string instructions ) { pleaseContactBelrovelInstructions = instructions; }
    public string? PleaseContactBelrovelInstructions {
        get => pleaseContactBelrovelInstructions;
        set => SetField( ref pleaseContactBelrovelInstructions, value );
    }

    private void setFlexInstructions( string instructions ) { flexInstructions = instructions; }
    public string? FlexInstructions {
        get => flexInstructions;
        set => SetField( ref flexInstructions, value );
    }

    public string AppName => appName;
    public string SupportUrl => supportUrl;

    /// <summary>
    /// The key is added as an id query value only when one was given; a null key gives the bare
    /// page.
    /// </summary>
    public string RenewLicenseUrl => "https://belrovel.com/my_belrovel.php" + (key == null ? "" : "?id=" + key);

    public DelegateCommand OkCommand { get; }
    public DelegateCommand CopyTextCommand { get; }
    public DelegateCommand OpenUrlCommand { get; }

    /// <summary>
    /// The factory shows the flex info dialog with this instance as its data.
    /// </summary>
    public void Show( object? ownerWindow ) {
        windowFactory.ShowFlexInfoDialog( this, ownerWindow );
    }

    public LicenseKey? ActiveKey => activeKey;

    private void ok() {
        windowFactory.Close();
    }


    /// <summary>
    /// The command parameter must be a string. It is started through the shell so the system's
    /// default handler opens it, and a failure is only logged.
    /// </summary>
    private void openUrl( object? url ) {
        if ( url is string urlString ) {
            try {
                Process.Start( new System.Diagnostics.ProcessStartInfo { FileName = urlString, UseShellExecute = true } );
            } catch ( Exception ex ) {
                Log.Error( ex, "couldn't open browser to url '{url}'", url );
            }
        } else {
            Log.Error( "asked to open a non-string url" );
        }
    }

    /// <summary>
    /// Clipboard.SetText can throw when another process holds the clipboard; that failure and a
    /// non-string parameter are both logged, not thrown.
    /// </summary>
    private void copyText( object? text ) {
        if ( text is string textString ) {
            try {
                Clipboard.SetText( textString );
            } catch ( Exception ex ) {
                Log.Error( ex, "couldn't write to the clipboard" );
            }
        } else {
            Log.Error( "asked to copy a non-string to the clipboard" );
        }
    }


}
