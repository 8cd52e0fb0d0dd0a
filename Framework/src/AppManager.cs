using System;
using System.Threading.Tasks;
using KeyLibrary;
using KeyLibrary.New;
using Serilog;
using Framework.Core;
using Framework.Views;

namespace Framework;

/// <summary>
/// Owns the shared services of one application process. The order of the constructor steps matters:
/// folders first, then machine identity and telemetry setting, then licensing, then the log
/// session, and only after that does the global logger switch over.
/// </summary>
public class AppManager
{
    private readonly string appName;
    private readonly string version;
    private readonly BelrovelFolders folders;
    private readonly LicenseDialogs dialogs;
    private readonly LogSession session;

    /// <summary>
    /// A blank name or version throws ArgumentException before anything is created on disk. The
    /// other arguments are passed on unchecked.
    /// </summary>
    public AppManager( KeyLibrary.Products product, string version, string applicationName, string supportUrl ) {
        if ( string.IsNullOrWhiteSpace( applicationName ) )
            throw new ArgumentException( "null or whitespace", nameof( applicationName ) );

        if ( string.IsNullOrWhiteSpace( version ) )
            throw new ArgumentException( "null or whitespace", nameof( version ) );

        appName = applicationName;
        this.version = version;

        // the per-user folders have to exist before licensing and the log session use them
        folders = BelrovelFolders.ForCurrentUser( applicationName );
        folders.EnsureCreated();

        // machine id and telemetry switch feed both the log session and the license dialogs below
        var machineId = MachineIdentity.LoadOrCreate( folders );
        var telemetry = UsageDataSettings.Load( folders );

        // licensing logs to the global logger until the session is attached below
        dialogs = LicenseDialogs.CreateBeforeLogging( applicationName, version, product, supportUrl, folders, machineId );
        session = LogSession.Start( new LogSessionOptions(
            folders, machineId, product, version,
            telemetry ) {
                LicenseKey = dialogs.ActiveKey?.RawKey,
                ActivationId = null,
                SubmitLogsEndpoint = LogSession.DefaultSubmitLogsEndpoint,
                WriteToConsole = true
            } );

        // the key at teardown may be the one licensing activated mid-session
        session.SessionEndLicenseKey = () => dialogs.ActiveKey?.RawKey;
        // Until this runs the dialogs have no session, so a telemetry or license change made in a
        // dialog would throw InvalidOperationException.
        dialogs.AttachLog( session );
        // From here on, code that logs through Serilog.Log writes into this session.
        Log.Logger = session.Logger;
        // Crashes recorded before this point go to the global logger.
        CrashHandler.AttachSession( session );
    }

    /// <summary>
    /// inner method to be used by any class that runs inside the main application process and needs to check license
    /// </summary>
    public bool CheckFlexLicense( object dialogOwnerWindow, string? key, string? name, string? email, string? machineId, string? product ) {
        return dialogs.CheckFlexLicense( dialogOwnerWindow, key, name, email, machineId, product );
    }

    public bool CheckLicense( object dialogOwnerWindow, bool alwaysShowDialog = false, bool showTelemetryPromptOnFirstKeyInstallation = true ) {
        return dialogs.CheckLicense( dialogOwnerWindow, alwaysShowDialog, showTelemetryPromptOnFirstKeyInstallation );
    }

    public void ShowTelemetryPrompt( object dialogOwnerWindow ) {
        dialogs.ShowTelemetryPrompt( dialogOwnerWindow );
    }

    public void ShowAbout( object dialogOwnerWindow ) {
        dialogs.ShowAbout( dialogOwnerWindow );
    }


    public LicenseInfo? GetLicenseInfo() {
        return dialogs.GetLicenseInfo();
    }


    public class LicenseInfo
    {
        public string LicenseKey { get; }
        public string ActivationId { get; }
        public string Name { get; }
        public string Email { get; }

        public string ExpirationDate { get; }


        public bool IsTrial { get; }

        /// <summary>
        /// A null name or email becomes an empty string; the other values are stored as given.
        /// </summary>
        public LicenseInfo( string? licenseKey, string? activationId, string? name, string? email, string? expirationDate, bool isTrial ) {
            LicenseKey = licenseKey;
            ActivationId = activationId;
            Name = name ?? "";
            Email = email ?? "";
            ExpirationDate = expirationDate;
            IsTrial = isTrial;
        }


    }

    public string AppName => appName;

    public string AppVersion => version;

    /// <summary>
    /// Per-user Belrovel folder
    /// </summary>
    public string BelrovelDirectory => folders.BelrovelDirectory;

    /// <summary>
    /// Per-user working folder for this application
    /// </summary>
    public string AppDirectory => folders.AppDirectory;

    /// <summary>
    /// The application's logger, the log session's
    /// </summary>
    public ILogger Logger => session.Logger;

    /// <summary>
    /// Increments a named per-session counter
    /// </summary>
    public void IncrementCounter( string counterName ) {
        // An empty name is rejected here, although the logger extension would silently ignore it.
        if ( string.IsNullOrEmpty( counterName ) )
            throw new ArgumentException( "cannot be null or empty", nameof( counterName ) );

        Logger.IncrementCounter( counterName );
    }

    /// <summary>
    /// Flushes the session log now
    /// </summary>
    public void FlushLogs() {
        session.Flush();
    }

    /// <summary>
    /// Normal close (program exit, as opposed to a crash) of the log session.
    /// </summary>
    public Task Close( int timeLimitMs = 5000 ) {
        // The time limit goes to the session as given; the crash path uses its own shorter limit.
        return session.CloseAsync( timeLimitMs );
    }
}
