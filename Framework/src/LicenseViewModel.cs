using System.Diagnostics;
using System.Windows;
using Framework.Core;
using KeyLibrary;
using KeyLibrary.New;
using KeyLibrary.WebService;
using Serilog;

namespace Framework.Views;

/// <summary>
/// Backs the license window: the licensing workflow, over the license store and service it is
/// given, and the telemetry and about screens. It is the licensing workflow's link to the app: the
/// clipboard through WPF, URLs through the shell, and no external key.
/// </summary>
public class LicenseViewModel : ViewModel, ILicensingDependencies
{
    [Flags]
    public enum TelemetryPromptModes
    {
        ShowOnly = 0,
        OnlyIfNoActiveKey = 1,
        OnceOnFirstKeyInstallationPerAppInstallation = 2
    }

    public readonly string supportUrl;

    private readonly ILicenseStore licenseStore;
    private readonly ILicenseService licenseService;
    private readonly string telemetrySwitchPath;
    private readonly LicenseWindowFactory windowFactory;
    private readonly ILogger logger;

    private TelemetryPromptModes promptModes;
    private bool isTelemetryEnabled;
    private bool isTelemetryScreenVisible;
    private bool isAboutScreenVisible;
    private string? appVersion;
    private string? checkForUpdatesUrl;

    /// <summary>
    /// The stored license is read here, so ActiveKey reflects the license file from the start.
    /// </summary>
    public LicenseViewModel( string appName, Products product, ILicenseStore licenseStore, ILicenseService licenseService, string telemetrySwitchPath,
        LicenseWindowFactory windowFactory, string supportUrl, string machineId, ILogger logger ) {
        this.licenseStore = licenseStore;
        this.licenseService = licenseService;
        this.telemetrySwitchPath = telemetrySwitchPath;
        this.windowFactory = windowFactory;
        this.supportUrl = supportUrl;
        this.logger = logger;
        isTelemetryEnabled = UsageDataSettings.ReadTransmit( telemetrySwitchPath );

        Licensing = new LicensingVM( new ProductInfo( product, appName ), this, logger, onWorkflowCompleted, machineId );
        Licensing.Init();
    }

    public LicensingVM Licensing { get; }

    public LicenseKey? ActiveKey => Licensing.ActiveLicenseKey;

    /// <summary>
    /// The user's telemetry choice, read from and written to the telemetry switch file.
    /// </summary>
    public bool IsTelemetryEnabled {
        get => isTelemetryEnabled;
        set {
            UsageDataSettings.WriteTransmit( telemetrySwitchPath, value );
            SetField( ref isTelemetryEnabled, value );
        }
    }

    public bool IsTelemetryScreenVisible {
        get => isTelemetryScreenVisible;
        set => SetField( ref isTelemetryScreenVisible, value );
    }

    public bool IsAboutScreenVisible {
        get => isAboutScreenVisible;
        set => SetField( ref isAboutScreenVisible, value );
    }

    /// <summary>
    /// True when the window shows the telemetry or about screen on its own, without the licensing workflow.
    /// </summary>
    public bool IsShownOnItsOwn => promptModes == TelemetryPromptModes.ShowOnly;

    public string? AppVersion {
        get => appVersion;
        set => SetField( ref appVersion, value );
    }

    public string? CheckForUpdatesUrl {
        get => checkForUpdatesUrl;
        set => SetField( ref checkForUpdatesUrl, value );
    }

    /// <summary>
    /// ShowOnly shows the telemetry screen, or the about screen when that is visible, without the
    /// licensing workflow. Otherwise the workflow starts over, with the telemetry screen first when
    /// asked for and there is no active key, or once the first key of this installation is in.
    /// </summary>
    public void ShowDialog( TelemetryPromptModes modes, object? owner ) {
        promptModes = modes;
        if ( modes == TelemetryPromptModes.ShowOnly ) {
            IsTelemetryScreenVisible = !IsAboutScreenVisible;
        } else {
            Licensing.EnterWorkflow();
            IsTelemetryScreenVisible = modes.HasFlag( TelemetryPromptModes.OnlyIfNoActiveKey ) && ActiveKey == null;
            // the user has just seen the prompt, so the first key does not bring it back
            if ( IsTelemetryScreenVisible )
                promptModes &= ~TelemetryPromptModes.OnceOnFirstKeyInstallationPerAppInstallation;
        }
        windowFactory.ShowLicenseDialog( this, owner );
        IsTelemetryScreenVisible = false;
    }

    /// <summary>
    /// A new activation means no key was stored before, so this is the first key of this installation.
    /// </summary>
    private void onWorkflowCompleted( bool isNewActivation ) {
        if ( isNewActivation && promptModes.HasFlag( TelemetryPromptModes.OnceOnFirstKeyInstallationPerAppInstallation ) )
            IsTelemetryScreenVisible = true;
    }

    public DateTime NowUtc => licenseService.NowUtc;

    public Task<WasKeyRenewedResult> PostToWasKeyRenewed( string key, CancellationToken token ) {
        return licenseService.PostToWasKeyRenewed( key, token );
    }

    public Task<ActivationKeysResult?> PostToActivationKeys( string name, string email, string key, CancellationToken token ) {
        return licenseService.PostToActivationKeys( name, email, key, token );
    }

    public LicenseFileRead ReadLicenseFile() {
        return licenseStore.ReadLicenseFile();
    }

    public void WriteLicenseFile( string contents ) {
        licenseStore.WriteLicenseFile( contents );
    }

    public string? ReadClipboard() {
        try {
            return Clipboard.ContainsText() ? Clipboard.GetText() : null;
        } catch ( Exception ex ) {
            // another process may hold the clipboard
            logger.Error( ex, "couldn't read the clipboard" );
            return null;
        }
    }

    public void WriteClipboard( string text ) {
        try {
            Clipboard.SetText( text );
        } catch ( Exception ex ) {
            logger.Error( ex, "couldn't write to the clipboard" );
        }
    }

    public void OpenUrl( string url ) {
        try {
            Process.Start( new ProcessStartInfo { FileName = url, UseShellExecute = true } );
        } catch ( Exception ex ) {
            logger.Error( ex, "couldn't open browser to url '{url}'", url );
        }
    }

    public string? GetExternalLicenseKeyOrActivationCode() {
        return null;
    }
}
