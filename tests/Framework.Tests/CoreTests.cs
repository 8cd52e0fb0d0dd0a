/*
 * Each test gets its own BelrovelFolders under a fresh temporary folder, and Dispose deletes that
 * folder's parent recursively. loader() builds a new LicenseLoader on each call, pointed at the
 * stub server for renewal and Flex checks. State made by one loader is then passed to another.
 */
using Framework.Core;
using KeyLibrary;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Framework.Tests;

public class CoreTests : IDisposable {
    readonly BelrovelFolders folders = new(Directory.CreateTempSubdirectory("core").FullName, "Planner");
    readonly ILogger logger = new LoggerConfiguration().CreateLogger();

    public void Dispose() {
        Directory.Delete(Path.GetDirectoryName(folders.BelrovelDirectory)!, true);
    }

    /// <summary>
    /// The display name "Planner" matches the folders' app name and the product.
    /// </summary>
    LicenseLoader loader() => new(Products.Planner, "Planner", folders, new BelrovelLicenseService(Stub.Server.Address), new FlexValidator(Stub.Server.Address));

    [Fact]
    public void AMissingUnusableOrUnreadableLicenseFileIsClassified() {
        folders.EnsureCreated();
        // No file has been written yet, so the result is NotFound rather than Unusable.
        Assert.Equal(StoredLicenseStatus.NotFound, loader().Load(logger).Status);

        // The four lines follow the stored order: key, activation id, name, email. Only the key
        // line is bad, so the file is classified Unusable.
        File.WriteAllText(folders.LicenseFilePath, "not a key\nA-1\nAnn Lee\nann@example.com\n");
        Assert.Equal(StoredLicenseStatus.Unusable, loader().Load(logger).Status);

        // A folder where the file should be can't be read as one.
        File.Delete(folders.LicenseFilePath);
        // Reading a folder as a file fails with an error other than not-found. The status is
        // therefore Unusable and not NotFound, and no key becomes active.
        Directory.CreateDirectory(folders.LicenseFilePath);
        var state = loader().Load(logger);
        Assert.Equal(StoredLicenseStatus.Unusable, state.Status);
        Assert.Null(state.ActiveKey);
    }

    [Fact]
    public async Task WithoutAStoredKeyNothingIsRenewedOrVerified() {
        // The folders are never created here, so Load finds no file. RenewIfExpiredAsync must then
        // hand back the very same state object.
        var state = loader().Load(logger);
        Assert.Same(state, await loader().RenewIfExpiredAsync(state, logger, CancellationToken.None));
        Assert.Equal((FlexCheck.NotFlex, null), await loader().VerifyFlexAsync(state, Guid.NewGuid(), CancellationToken.None));
    }

    [Fact]
    public void TheMachineIdIsKeptReplacedWhenBrokenAndSharedByConcurrentCallers() {
        // Eight parallel first calls must all agree on one id. Distinct collapses them, and Single
        // fails if two callers created different GUIDs.
        var ids = Enumerable.Range(0, 8).AsParallel().Select(_ => MachineIdentity.LoadOrCreate(folders)).Distinct().ToList();
        Assert.Single(ids);
        Assert.Equal(ids[0], MachineIdentity.LoadOrCreate(folders));

        // A file that holds no GUID is replaced by a new id, which is written back in its string
        // form.
        File.WriteAllText(folders.MachineIdPath, "no guid here");
        var replaced = MachineIdentity.LoadOrCreate(folders);
        Assert.NotEqual(ids[0], replaced);
        Assert.Equal(replaced.ToString(), File.ReadAllText(folders.MachineIdPath));
    }

    /// <summary>
    /// Every event is collected in memory, so level, exception and properties can be inspected.
    /// </summary>
    sealed class Events : ILogEventSink {
        public List<LogEvent> All { get; } = new();
        public void Emit(LogEvent logEvent) => All.Add(logEvent);
    }

    /// <summary>
    /// thrownHere and thrownThere have the same exception type but different throw sites and
    /// messages, which gives the signature test one pair that should match and one that should
    /// differ.
    /// </summary>
    static Exception thrownHere() {
        try {
            throw new InvalidOperationException("here");
        } catch (Exception ex) {
            return ex;
        }
    }

    static Exception thrownThere() {
        try {
            throw new InvalidOperationException("there");
        } catch (Exception ex) {
            return ex;
        }
    }

    [Fact]
    public void ACrashIsRecordedAsOneEventWithItsSourceAndSignature() {
        var events = new Events();
        var crashLogger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();
        var exception = thrownHere();

        // canContinue: false records the crash at Fatal. The later call with canContinue: true
        // records it at Error.
        var recorded = CrashLog.Shared.Record(crashLogger, exception, CrashSource.Dispatcher, canContinue: false);

        var logged = Assert.Single(events.All);
        Assert.Equal(LogEventLevel.Fatal, logged.Level);
        Assert.Same(exception, logged.Exception);
        // The crash source is logged as a scalar holding the enum member's name, and errorId
        // carries the returned signature.
        Assert.Equal("Dispatcher", ((ScalarValue)logged.Properties["crashSource"]).Value?.ToString());
        Assert.Equal(recorded.Signature, ((ScalarValue)logged.Properties["errorId"]).Value);
        Assert.Equal(LogEventLevel.Error, CrashLog.Shared.Record(crashLogger, exception, CrashSource.Reported, canContinue: true).Level);
    }

    [Fact]
    public void TheSameThrowSiteGivesTheSameSignature() {
        Assert.Equal(CrashReport.From(thrownHere()).Signature, CrashReport.From(thrownHere()).Signature);
        Assert.NotEqual(CrashReport.From(thrownHere()).Signature, CrashReport.From(thrownThere()).Signature);
    }
}
