/*
 * Wraps one LicenseViewModel, built over a file license store in the user's folders and a
 * BelrovelLicenseService, and runs the license, telemetry-prompt and about dialogs through it for
 * AppManager. Licensing logs to the logger it is given at construction. The LogSession, passed in
 * or attached later with AttachLog, is told when the active key changes or telemetry is switched
 * off, and those paths throw if no session is attached yet. Flex subscription keys get an extra
 * FlexValidator check before and after the dialog, and a failed check shows the flex result window
 * and makes CheckLicense return false.
 */
using System;
using System.Net.Http;
using KeyLibrary;
using Framework.Core;
using Framework.Views;
using Serilog;

namespace Framework;

/// <summary>
/// The license, telemetry and about dialog flow, and the store/service/ViewModel/LicenseWindow
/// stack behind it.
/// </summary>
public sealed class LicenseDialogs
{
    private readonly string appName;
    private readonly string appVersion;
    private readonly KeyLibrary.Products product;
    private readonly Guid machineId;

    private readonly LicenseViewModel licenseVm;
    private LogSession? session;

    /// <summary>
    /// A null log throws while the constructor arguments are evaluated, before the private
    /// constructor runs; otherwise its logger feeds licensing and the session itself is kept.
    /// </summary>
    public LicenseDialogs(
        string appName,
        string appVersion,
        KeyLibrary.Products product,
        string supportUrl,
        BelrovelFolders folders,
        Guid machineId,
        LogSession log )
        : this( appName, appVersion, product, supportUrl, folders, machineId, (log ?? throw new ArgumentNullException( nameof( log ) )).Logger ) {
        session = log;
    }


    /// <summary>
    /// Builds the store, the service and the view model but leaves the session unset, so it must be
    /// set before any path that reads Session.
    /// </summary>
    private LicenseDialogs(
        string appName,
        string appVersion,
        KeyLibrary.Products product,
        string supportUrl,
        BelrovelFolders folders,
        Guid machineId,
        ILogger licensingLogger ) {
        if ( folders == null )
            throw new ArgumentNullException( nameof( folders ) );

        this.appName = appName;
        this.appVersion = appVersion;
        this.product = product;
        this.machineId = machineId;

        var licenseStore = new FileLicenseStore( folders.LicenseFilePath );
        var licenseService = new BelrovelLicenseService();

        licenseVm = new LicenseViewModel(
            appName,
            product,
            licenseStore,
            licenseService,
            folders.TelemetrySwitchPath,
            new LicenseWindowFactory(),
            supportUrl: supportUrl, 
            machineId.ToString(),
            licensingLogger );
    }

    /// <summary>
    /// AppManager's path: licensing logs to the global logger before its own session exists,
    /// and AttachLog follows once it does
    /// </summary>
    internal static LicenseDialogs CreateBeforeLogging(
        string appName, string appVersion, KeyLibrary.Products product, string supportUrl,
        BelrovelFolders folders, Guid machineId
    ) {
        return new LicenseDialogs( appName, appVersion, product, supportUrl, folders, machineId, Log.Logger );
    }

    /// <summary>
    /// Attaches the log session that is told when the license changes or telemetry is turned off
    /// </summary>
    internal void AttachLog( LogSession log ) {
        session = log ?? throw new ArgumentNullException( nameof( log ) );
    }

    /// <summary>
    /// Every use of the session goes through here, so a missing AttachLog surfaces as
    /// InvalidOperationException rather than a null dereference.
    /// </summary>
    private LogSession Session =>
        session ?? throw new InvalidOperationException( "no log session is attached to the license dialogs" );

    /// <summary>
    /// The key currently active in licensing, which may have been activated partway through the session
    /// </summary>
    public KeyLibrary.LicenseKey? ActiveKey => licenseVm.ActiveKey;

    public bool CheckFlexLicense( object dialogOwnerWindow, string? key, string? name, string? email, string? machineId, string? product ) {
        // Run on a thread-pool thread, so blocking on the result here cannot deadlock against
        // the UI thread's synchronization context
        var flex = Task.Run( () => new KeyLibrary.FlexValidator().VerifyFlexLicense( key, name, email, machineId, product ) ).GetAwaiter().GetResult();

        // Only return code 200 passes; any other code logs the validator's message as the
        // exception text with its warning as the template, shows the result window and returns
        // false.
        if ( flex.returnCode != 200 ) {
            Serilog.Log.Error( new Exception( flex.exceptionStrings.message ), flex.exceptionStrings.warning );

            var resultViewModel = new FlexVerificationResultViewModel( appName, licenseVm.supportUrl, key, flex );
            resultViewModel.Show( dialogOwnerWindow );
            return false;
        }
        return true;
    }

    public bool CheckLicense( object dialogOwnerWindow, bool alwaysShowDialog = false, bool showTelemetryPromptOnFirstKeyInstallation = true ) {
        // A flex subscription key is checked again on every call, even when no dialog follows, and
        // a failed check ends the call with false.
        if ( licenseVm.ActiveKey != null && licenseVm.ActiveKey.LicenseType == KeyLibrary.LicenseTypes.FlexSubscription ) {
            if ( !CheckFlexLicense( dialogOwnerWindow, licenseVm.ActiveKey.RawKey, licenseVm.Licensing.NameEntry, licenseVm.Licensing.EmailEntry, machineId.ToString(), product.ToString() ) )
                return false;
        }

        // With an active key and no forced dialog the dialog is skipped; with no active key the
        // user always sees it.
        if ( licenseVm.ActiveKey != null && !alwaysShowDialog )
            return true;

        // Key and telemetry state are captured before the dialog so that changes made inside it
        // can be detected afterwards.
        var oldLicenseKey = licenseVm.ActiveKey?.RawKey;
        var wasTelemetryEnabled = licenseVm.IsTelemetryEnabled;
        // OnlyIfNoActiveKey is always set, and the first-installation flag is OR-ed in only on
        // request: with the default true both flags are set, with false only OnlyIfNoActiveKey.
        var modes = LicenseViewModel.TelemetryPromptModes.OnlyIfNoActiveKey;
        modes |= showTelemetryPromptOnFirstKeyInstallation ? LicenseViewModel.TelemetryPromptModes.OnceOnFirstKeyInstallationPerAppInstallation : 0;
        licenseVm.ShowDialog( modes, dialogOwnerWindow );

        // the user just turned telemetry off, so the session stops sending now
        if ( wasTelemetryEnabled && !licenseVm.IsTelemetryEnabled )
            Session.EndTransmission();

        // The update is skipped only when the key is unchanged and not a flex subscription; an
        // unchanged flex key still takes the else branch, so it is checked again and the session
        // identity is set again.
        if ( oldLicenseKey == licenseVm.ActiveKey?.RawKey && licenseVm.ActiveKey?.LicenseType != KeyLibrary.LicenseTypes.FlexSubscription ) {
            // nothing to do 
        } else {
            if ( licenseVm.ActiveKey.LicenseType == KeyLibrary.LicenseTypes.FlexSubscription ) {
                if ( !CheckFlexLicense( dialogOwnerWindow, licenseVm.ActiveKey.RawKey, licenseVm.Licensing.NameEntry, licenseVm.Licensing.EmailEntry, machineId.ToString(), product.ToString() ) )
                    return false;
            }
            // The session is handed the current key and activation id, either of which may be
            // null.
            Session.ChangeIdentity( licenseVm.ActiveKey?.RawKey, licenseVm.Licensing.CurrentLicenseActivationId );
            Serilog.Log.Information( "user changed license from {oldLicenseKey} to {licenseKey}", oldLicenseKey ?? "[none]", licenseVm.ActiveKey?.RawKey ?? "[none]" );
        }

        // True only when a key is active once the dialog has closed.
        return licenseVm.ActiveKey != null;
    }

    public void ShowTelemetryPrompt( object dialogOwnerWindow ) {
        // Captured before the dialog so that a switch from on to off inside it can be seen after
        // it closes.
        var wasTelemetryEnabled = licenseVm.IsTelemetryEnabled;
        licenseVm.ShowDialog( LicenseViewModel.TelemetryPromptModes.ShowOnly, dialogOwnerWindow );

        // the user just turned telemetry off, so the session stops sending now
        if ( wasTelemetryEnabled && !licenseVm.IsTelemetryEnabled )
            Session.EndTransmission();
    }

    public void ShowAbout( object dialogOwnerWindow ) {
        // The about screen is turned on and the telemetry screen off before the shared dialog
        // opens; the about flag is reset afterwards so the next license dialog opens on its usual
        // screens.
        licenseVm.IsAboutScreenVisible = true;
        licenseVm.IsTelemetryScreenVisible = false;
        licenseVm.AppVersion = appVersion;

        // The key and version are added as query values only when a key is active; otherwise the
        // bare page is used.
        licenseVm.CheckForUpdatesUrl = "https://belrovel.com/updates.php" + (licenseVm.ActiveKey == null ? "" : "?k=" + licenseVm.ActiveKey.RawKey + "&v=" + appVersion);
        licenseVm.ShowDialog( LicenseViewModel.TelemetryPromptModes.ShowOnly, dialogOwnerWindow );

        licenseVm.IsAboutScreenVisible = false;
    }

    public AppManager.LicenseInfo? GetLicenseInfo() {
        // Returns null when either the view model or its Licensing object is absent.
        if ( licenseVm == null ) {
            return null;
        }

        if ( licenseVm.Licensing == null ) {
            return null;
        }

        // A missing key or activation id becomes an empty string rather than null.
        var licenseString = licenseVm.Licensing.CurrentLicenseKey ?? "";

        var activationId = licenseVm.Licensing.CurrentLicenseActivationId ?? "";


        var name = licenseVm.ActiveKey != null ? licenseVm.ActiveKey.Name : "";
        // An activated user that is null or the literal "N/A" becomes an empty email.
        var email = licenseVm.Licensing.CurrentLicenseActivatedUser != "N/A" && licenseVm.Licensing.CurrentLicenseActivatedUser != null ? licenseVm.Licensing.CurrentLicenseActivatedUser : "";

        var expirationDate = licenseVm.Licensing.CurrentLicenseExpiration;
        var isTrial = licenseVm.Licensing.CurrentLicenseIsTrial;

        return new AppManager.LicenseInfo( licenseString, activationId, name, email, expirationDate, isTrial );
    }
}
