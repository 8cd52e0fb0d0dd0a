using System.Runtime.InteropServices;
using KeyLibrary;
using Framework.Logging;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Framework.Core;

/// <summary>
/// Configuration for starting a session, grouped because the fields form one cohesive,
/// validated record.
/// </summary>
public sealed class LogSessionOptions
{
	/// <summary>
	/// Off unless set inside this assembly, since MachineTelemetry is internal.
	/// </summary>
	internal const bool MachineTelemetryEnabledByDefault = false;

	/// <summary>The endpoint the logs are submitted to.</summary>
	public Uri SubmitLogsEndpoint { get; set; } = LogSession.DefaultSubmitLogsEndpoint;
	/// <summary>Whether this host mirrors its output to the console.</summary>
	public bool WriteToConsole { get; set; } = true;

	public LogSessionOptions(BelrovelFolders folders, Guid machineId, Products product, string appVersion, UsageDataSettings settings)
	{
		// appVersion must be non-blank because every enricher stamps it onto events.
		if (string.IsNullOrWhiteSpace(appVersion)) throw new ArgumentException("null or whitespace", nameof(appVersion));
		Folders = folders ?? throw new ArgumentNullException(nameof(folders));
		MachineId = machineId;
		Product = product;
		AppVersion = appVersion;
		Settings = settings ?? throw new ArgumentNullException(nameof(settings));
	}

	public BelrovelFolders Folders { get; }

	public Guid MachineId { get; }

	public Products Product { get; }

	public string AppVersion { get; }

	public UsageDataSettings Settings { get; }

	public string? LicenseKey { get; set; }

	public string? ActivationId { get; set; }

	/// <summary>Whether the session logs its start, machine profile and environment fields.</summary>
	internal bool MachineTelemetry { get; set; } = MachineTelemetryEnabledByDefault;
}

/// <summary>
/// One app session's logging: sequenced files, an enriched contextual logger, optional telemetry
/// upload, and close-out. Each host calls <see cref="Start"/> once during startup and
/// <see cref="CloseAsync"/> on its shutdown path.
/// </summary>
public sealed class LogSession
{
	public static readonly Uri DefaultSubmitLogsEndpoint =
		new("https://telemetry.example/api/SubmitLogs");

	private readonly LogSystem logSystem;
	private readonly string appVersion;
	/// <summary>
	/// Kept in UTC because CloseAsync subtracts it from DateTime.UtcNow.
	/// </summary>
	private readonly DateTime sessionStart; // UTC
	private readonly bool machineTelemetry;
	/// <summary>
	/// Guards licenseKey and isClosed, which the close path and enrichers read from other threads.
	/// </summary>
	private readonly object syncRoot = new();
	private string? licenseKey;
	private bool isClosed;

	// Message templates of the events the session logs.
	public const string SessionStartedTemplate = "session started";
	public const string EndedWithoutClosingTemplate = "session {endedSessionId} ended without closing";
	public const string MachineProfileTemplate = "machine profile";

	// How long CloseAsync waits for the machine-profile record before logging the session end.
	private const int MachineProfileWaitMs = 1000;

	// The machine-profile read runs off the critical path and its record follows as its own event.
	private Task machineProfile = Task.CompletedTask;

	private LogSession(LogSystem logSystem, string appVersion, DateTime sessionStart, string? licenseKey, bool machineTelemetry)
	{
		this.logSystem = logSystem;
		this.machineTelemetry = machineTelemetry;
		this.appVersion = appVersion;
		this.sessionStart = sessionStart;
		this.licenseKey = licenseKey;
	}

	/// <summary>
	/// Creates the log folder, the sequenced log system and the session. With machine telemetry
	/// enabled it then logs the <c>session started</c> event, one event per session that ended
	/// without closing, and — in the background — the machine profile.
	/// </summary>
	public static LogSession Start(LogSessionOptions options)
	{
		if (options == null) throw new ArgumentNullException(nameof(options));

		// Taken before any setup, so the reported duration includes log system creation.
		var sessionStart = DateTime.UtcNow;
		var logDirectory = options.Folders.LogDirectory;
		// Must run before LogSystem is built, since it writes its files here. Does nothing if the
		// folder exists.
		Directory.CreateDirectory(logDirectory);

		LogSystem logSystem = new LogSystem(logDirectory, options.LicenseKey, options.ActivationId, options.MachineId.ToString(), options.Product.ToString(), options.Settings.Transmit,
			options.Settings.DevName, options.SubmitLogsEndpoint, options.WriteToConsole);
		var session = new LogSession(logSystem, options.AppVersion, sessionStart, options.LicenseKey, options.MachineTelemetry);

		// Without telemetry the session still logs normally, but with no start, unclean-end or
		// profile events.
		if (!options.MachineTelemetry)
			return session;

		session.Logger.ForContext(new MachineProfileEnricher(options.AppVersion, withArchitectures: true))
			.Information(SessionStartedTemplate);

		// One event for each earlier session that ended without closing, stamped with that
		// session's last write time.
		foreach (var (endedSessionId, lastWriteUtc) in logSystem.UncleanlyEndedSessions)
			session.Logger.ForContext("lastWriteUtc", lastWriteUtc).Information(EndedWithoutClosingTemplate, endedSessionId);

		// The profile read runs on the thread pool so Start returns at once. Its failures are
		// swallowed, and the task is kept so CloseAsync can wait for it.
		session.machineProfile = Task.Run(() =>
		{
			try    { session.Logger.ForContext(new PropertiesEnricher(MachineProfile.Read())).Information(MachineProfileTemplate); }
			catch ( Exception ) { /* no profile, never an app failure */ }
		});

		return session;
	}

	public ILogger Logger => logSystem.Logger;

	/// <summary>This session's id (the sequenced log file name stem).</summary>
	public Guid SessionId => logSystem.SessionId;

	internal LogSystem LogSystem => logSystem;

	/// <summary>
	/// Per-event license-key resolution for the session-end summary event. When set, the
	/// enricher uses its result; when unset, it uses the key given to <see cref="Start"/> or
	/// <see cref="ChangeIdentity"/>; a null key reads as "[none]".
	/// </summary>
	internal Func<string?>? SessionEndLicenseKey { get; set; }

	/// <summary>
	/// Updates the identity stamped onto this session's events.
	/// </summary>
	public void ChangeIdentity(string? licenseKey, string? activationId)
	{
		logSystem.ChangeIdentity(licenseKey, activationId);
		// The lock pairs with the enricher's read, which can run during CloseAsync on another
		// thread.
		lock (syncRoot) this.licenseKey = licenseKey;
	}

	/// <summary>Stops forwarding events to the log destination.</summary>
	public void EndTransmission() => logSystem.EndTransmission();

	/// <summary>
	/// Forces buffered local log output to disk.
	/// </summary>
	public void Flush() => logSystem.Flush();

	/// <summary>
	/// Emits the <c>session ended</c> summary (duration, transmission timings, counters), then
	/// stops and flushes the log system within <paramref name="timeLimitMs"/>. Idempotent.
	/// </summary>
	public async Task CloseAsync(int timeLimitMs = 5000)
	{
		// isClosed is set under the lock before any await. A repeat or concurrent call therefore
		// returns at once, without waiting for the first close to finish.
		lock (syncRoot)
		{
			if (isClosed) return;
			isClosed = true;
		}

		// Last chance for the session's own machine-profile record to reach the session log.
		await Task.WhenAny(machineProfile, Task.Delay(MachineProfileWaitMs)).ConfigureAwait(false);

		// "This session is over."
		var dur = DateTime.UtcNow - sessionStart;
		// The duration is truncated to whole minutes, e.g. 119 seconds logs as 1.
		Logger.ForContext(new SessionEndEnricher(this))
			.Information("session ended after {sessionDur} min", (int)dur.TotalMinutes);

		// The flush is canceled somewhat before the overall time limit runs out.
		var transmitLimitMs = Math.Max(0, timeLimitMs - 500);
		// With the default 5000 ms, the flush token cancels at 4500 ms. Any limit of 500 ms or
		// less gives a delay of 0.
		using var cts = new CancellationTokenSource(transmitLimitMs);

		Task stopAndFlush = logSystem.StopAndFlush(cts.Token);
		// The wait is capped at the full limit, so CloseAsync can return while the flush is still
		// running.
		await Task.WhenAny(stopAndFlush, Task.Delay(timeLimitMs)).ConfigureAwait(false);
		_ = stopAndFlush; // best-effort — don't block indefinitely on a slow log destination
	}

	/// <summary>Adds the session's identity, environment and transmission statistics onto each event.</summary>
	private sealed class SessionEndEnricher : ILogEventEnricher
	{
		private readonly LogSession session;
		public SessionEndEnricher(LogSession session) => this.session = session;

		public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
		{
			var ( initialMs, count, averageMs, maxMs ) = session.logSystem.TransmissionStats;

			string? licenseKey;
			// When set, the observer is called for every enriched event and overrides the stored
			// key.
			var observer = session.SessionEndLicenseKey;
			if (observer != null)
				licenseKey = observer();
			else
				lock (session.syncRoot) licenseKey = session.licenseKey;

			// AddPropertyIfAbsent keeps any same-named property the event already has.
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("appVersion", session.appVersion));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("licenseKey", licenseKey ?? "[none]"));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("activationId", "[none]"));

			// The telemetry flag doubles as withArchitectures, so CPU architectures reach the end
			// event only when telemetry is on.
			new MachineProfileEnricher(session.appVersion, session.machineTelemetry).Enrich(logEvent, propertyFactory);

			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("initialTransmissionMs", initialMs));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("numTransmissions", count));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("averageTransmissionMs", averageMs));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("maxTransmissionMs", maxMs));

			// Counters are added last, so a counter named like one of the fields above is dropped.
			foreach (var (key, value) in Counters.GetCounters())
				logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(key, value));
		}
	}

	/// <summary>Pushes version + OS data onto each event. <paramref name="withArchitectures"/>
	/// adds the CPU architectures.</summary>
	private sealed class MachineProfileEnricher : ILogEventEnricher
	{
		private readonly string appVersion;
		private readonly bool withArchitectures;

		public MachineProfileEnricher(string appVersion, bool withArchitectures)
		{
			this.appVersion = appVersion;
			this.withArchitectures = withArchitectures;
		}

		public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
		{
			// The OS version is read on every Enrich call, not cached.
			var ( major, minor, build ) = OsVersion.Get();

			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("appVersion", appVersion));

			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("osVersion", $"{major}.{minor}"));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("osFullVersion", $"{major}.{minor}.{build}"));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("osIs64Bit", Environment.Is64BitOperatingSystem));

			if (withArchitectures)
			{
				var ( processArchitecture, osArchitecture ) = CpuArchitecture.Get();
				logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("osArchitecture", osArchitecture.ToString()));
				logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("processArchitecture", processArchitecture.ToString()));
			}
		}
	}
}
