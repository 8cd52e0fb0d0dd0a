/*
 * The tests build AppManager, or LicenseViewModel through viewModel, against folders that resolve
 * under dataFolder, with the license service pointed at the stub server's address. newAppName
 * gives each test a fresh app name, so its app folder, machine id and .clef log belong to that
 * test alone. The session tests await Close before reading the log, so the session end event has
 * been written by then.
 */
using System.Text.Json;
using Framework.Core;
using Framework.Views;
using KeyLibrary;
using Serilog;

namespace Framework.Tests;

/// <summary>
/// AppManager under a temporary user data folder, with the user's telemetry choice off as the
/// telemetry screen writes it, so nothing leaves the machine.
/// </summary>
public class AppManagerTests {
    static readonly string dataFolder = Directory.CreateTempSubdirectory("appdata").FullName;

    /// <summary>
    /// XDG_DATA_HOME must be set before the first call to BelrovelFolders.ForCurrentUser, because
    /// the start test checks that BelrovelDirectory lies under dataFolder.
    /// </summary>
    static AppManagerTests() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataFolder);
        viewModel(BelrovelFolders.ForCurrentUser("telemetry")).IsTelemetryEnabled = false;
    }

    /// <summary>
    /// The folders are created before the view model is built. Setting IsTelemetryEnabled then
    /// stores the choice at TelemetrySwitchPath, where UsageDataSettings.Load reads it back.
    /// </summary>
    static LicenseViewModel viewModel(BelrovelFolders folders) {
        folders.EnsureCreated();
        return new LicenseViewModel("telemetry", Products.Planner, new FileLicenseStore(folders.LicenseFilePath), new BelrovelLicenseService(Stub.Server.Address),
            folders.TelemetrySwitchPath, new LicenseWindowFactory(), "", Guid.NewGuid().ToString(), new LoggerConfiguration().CreateLogger());
    }

    /// <summary>
    /// The "N" format is 32 hex digits without hyphens, so a name such as "App-3f2a…" is never
    /// shared between tests.
    /// </summary>
    static string newAppName() => "App-" + Guid.NewGuid().ToString("N");

    static AppManager start(string appName) => new(Products.Planner, "1.2.3", appName, "https://support.example/");

    [Fact]
    public void ABlankNameOrVersionThrowsAndCreatesNothing() {
        var appName = newAppName();
        Assert.Throws<ArgumentException>(() => new AppManager(Products.Planner, "1.2.3", " ", "https://support.example/"));
        Assert.Throws<ArgumentException>(() => new AppManager(Products.Planner, "", appName, "https://support.example/"));
        // Only the second case can be checked on disk, because the first case's name is blank.
        Assert.False(Directory.Exists(BelrovelFolders.ForCurrentUser(appName).AppDirectory));
    }

    /// <summary>
    /// Under a vendor folder of its own, so the other tests' choice stays off.
    /// </summary>
    [Fact]
    public void TelemetryIsOnUntilTheUserTurnsItOffAndTheChoiceIsKept() {
        var folders = new BelrovelFolders(Path.Combine(dataFolder, "choice"), "telemetry");
        var licenseViewModel = viewModel(folders);
        // Transmit is true before any choice is written, so a missing switch file counts as on.
        Assert.True(UsageDataSettings.Load(folders).Transmit);
        licenseViewModel.IsTelemetryEnabled = false;
        Assert.False(UsageDataSettings.Load(folders).Transmit);
        licenseViewModel.IsTelemetryEnabled = true;
        Assert.True(UsageDataSettings.Load(folders).Transmit);
    }

    [Fact]
    public async Task AStartCreatesTheFoldersMachineIdAndLogAndFindsNoLicense() {
        var appName = newAppName();
        var app = start(appName);
        var folders = BelrovelFolders.ForCurrentUser(appName);
        Assert.StartsWith(dataFolder, app.BelrovelDirectory);
        Assert.True(Directory.Exists(app.AppDirectory));
        Assert.True(Guid.TryParse(File.ReadAllText(folders.MachineIdPath), out _));
        // A start leaves exactly one CLEF log file in LogDirectory.
        Assert.Single(Directory.GetFiles(folders.LogDirectory, "*.clef"));

        var info = app.GetLicenseInfo()!;
        // With no license file, the key is an empty string rather than null, and the license is
        // not a trial.
        Assert.Equal("", info.LicenseKey);
        Assert.False(info.IsTrial);
        await app.Close();
    }

    [Fact]
    public async Task CountersReachTheSessionEndEvent() {
        var appName = newAppName();
        var app = start(appName);
        // AppManager.IncrementCounter rejects an empty name, while the Logger extension accepts it
        // without throwing. The last assert checks that this empty name adds no property to the
        // end event.
        Assert.Throws<ArgumentException>(() => app.IncrementCounter(""));
        app.IncrementCounter("appManagerCounter");
        app.Logger.IncrementCounter("");
        app.Logger.IncrementCounter("loggerExtensionCounter");
        await app.Close();

        var lines = File.ReadAllLines(Assert.Single(Directory.GetFiles(BelrovelFolders.ForCurrentUser(appName).LogDirectory, "*.clef")));
        // Each CLEF line is one JSON object, and the end event is found by its message template in
        // "@mt".
        var ended = lines.Select(line => JsonDocument.Parse(line).RootElement).Single(e => e.GetProperty("@mt").GetString() == "session ended after {sessionDur} min");
        Assert.Equal(1, ended.GetProperty("appManagerCounter").GetInt32());
        Assert.Equal(1, ended.GetProperty("loggerExtensionCounter").GetInt32());
        Assert.False(ended.TryGetProperty("", out _));
    }
}
