/*
 * Checks that a log session writes each event as a JSON line to a file named after its session id,
 * and also sends it to the stub collector. Events are stamped with whatever identity is current
 * when they are logged. The test also checks that the session-end event carries counters, that
 * EndTransmission stops sending without stopping the file, and that a session left unstopped is
 * reported once by the next LogSystem on the same folder. The collector is shared by every test,
 * so this class tells its own events apart by a fresh random machine id.
 */
using System.Text.Json;
using Framework.Core;
using Framework.Logging;
using KeyLibrary;

namespace Framework.Tests;

public class LogSessionTests : IDisposable {
    readonly BelrovelFolders folders = new(Directory.CreateTempSubdirectory("session").FullName, "Planner");
    readonly Guid machineId = Guid.NewGuid();

    public void Dispose() {
        Directory.Delete(Path.GetDirectoryName(folders.BelrovelDirectory)!, true);
    }

    /// <summary>
    /// Telemetry is on, as it is with no switch file, and goes to the stand-in collector.
    /// </summary>
    LogSession start() {
        // The folders must exist before UsageDataSettings.Load reads from them.
        folders.EnsureCreated();
        return LogSession.Start(new LogSessionOptions(folders, machineId, Products.Planner, "1.0", UsageDataSettings.Load(folders)) {
            LicenseKey = "KEY-1",
            SubmitLogsEndpoint = Stub.Server.SubmitLogsEndpoint,
            WriteToConsole = false,
        });
    }

    static List<JsonElement> events(IEnumerable<string> lines) {
        // Blank lines, such as one left by a trailing newline, are skipped before parsing.
        return lines.Where(line => line != "").Select(line => JsonDocument.Parse(line).RootElement).ToList();
    }

    List<JsonElement> fileEvents(LogSession session) {
        return events(File.ReadAllLines(Path.Combine(folders.LogDirectory, session.SessionId + ".clef")));
    }

    /// <summary>
    /// This session's events the collector holds, told apart by the machine id.
    /// </summary>
    List<JsonElement> collected() {
        // Each batch holds several events separated by newlines, so batches are split before
        // parsing.
        return events(Stub.Server.SubmittedBatches.SelectMany(batch => batch.Split('\n'))).Where(e => e.GetProperty("machineId").GetString() == machineId.ToString()).ToList();
    }

    static JsonElement withMessage(List<JsonElement> events, string message) {
        // Fails if no event, or more than one, has this message template.
        return Assert.Single(events, e => e.GetProperty("@mt").GetString() == message);
    }

    [Fact]
    public async Task EventsGoToTheSessionFileWithTheCurrentIdentity() {
        var session = start();
        session.Logger.Information("before");
        // Only events logged after this call carry the new key and id, so "before" keeps KEY-1.
        session.ChangeIdentity("KEY-2", "A-2");
        session.Logger.Information("after");
        // Flushes so that both events are in the file before it is read.
        session.Flush();

        var logged = fileEvents(session);
        Assert.Equal("KEY-1", withMessage(logged, "before").GetProperty("licenseKey").GetString());
        var after = withMessage(logged, "after");
        Assert.Equal("KEY-2", after.GetProperty("licenseKey").GetString());
        Assert.Equal("A-2", after.GetProperty("activationId").GetString());
        Assert.Equal(machineId.ToString(), after.GetProperty("machineId").GetString());
        await session.CloseAsync();
    }

    [Fact]
    public async Task TheSessionEndReachesTheCollectorWithCountersAndIdentity() {
        var session = start();
        // Counters is static; incrementing twice must show as 2 on the session-end event.
        Counters.Increment("sessionEndTestCounter");
        Counters.Increment("sessionEndTestCounter");
        await session.CloseAsync();

        var ended = withMessage(collected(), "session ended after {sessionDur} min");
        Assert.Equal(2, ended.GetProperty("sessionEndTestCounter").GetInt32());
        Assert.Equal("KEY-1", ended.GetProperty("licenseKey").GetString());
        Assert.Equal("Planner", ended.GetProperty("product").GetString());

        // A second close does not restart the shutdown; it returns a task that has already
        // completed.
        Assert.True(session.CloseAsync().IsCompleted);
    }

    [Fact]
    public async Task AfterEndTransmissionEventsReachOnlyTheFile() {
        var session = start();
        session.Logger.Information("sent");
        // "sent" was logged before this call and still reaches the collector; "kept" is logged
        // after it and goes only to the file.
        session.EndTransmission();
        session.Logger.Information("kept");
        await session.CloseAsync();

        withMessage(collected(), "sent");
        Assert.DoesNotContain(collected(), e => e.GetProperty("@mt").GetString() == "kept");
        withMessage(fileEvents(session), "kept");
    }

    [Fact]
    public async Task ASessionThatNeverStoppedIsReportedOnceByTheNextOne() {
        Directory.CreateDirectory(folders.LogDirectory);
        LogSystem next() => new(folders.LogDirectory, null, null, machineId.ToString(), "Planner", false, null, Stub.Server.SubmitLogsEndpoint, false);
        var unclean = next();
        // This session is flushed but never stopped, so the next LogSystem counts it as uncleanly
        // ended.
        unclean.Flush();

        var stopped = next();
        // The second system finds exactly one such session, the first.
        Assert.Equal(unclean.SessionId, Assert.Single(stopped.UncleanlyEndedSessions).endedSessionId);
        await stopped.StopAndFlush(CancellationToken.None);
        // The first session was reported and the second stopped cleanly, so a third system finds
        // none.
        Assert.Empty(next().UncleanlyEndedSessions);
    }
}
