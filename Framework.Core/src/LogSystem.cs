using System.Diagnostics;
using System.Text;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Debugging;
using Serilog.Events;
using Serilog.Formatting.Compact;
using Serilog.Sinks.File;

namespace Framework.Logging;

/// <summary>
/// One session's Serilog logger. Events go to a file of the session's own in the log folder
/// (compact JSON, one event a line), to the console when asked, and, while transmission is on, in
/// batches to the SubmitLogs endpoint. Every event carries the machine, product, developer name and
/// the current license key and activation id.
/// </summary>
public sealed class LogSystem
{
	private const string LogExtension = ".clef";
	// Written beside a session's file once the session is closed or has been reported as ended
	// without closing.
	private const string ClosedExtension = ".closed";

	private readonly string logDirectory;
	private readonly Logger logger;
	private readonly FileSink file;
	private readonly SubmitLogsSink submit;
	private volatile bool transmitting;
	private volatile string? licenseKey;
	private volatile string? activationId;

	public LogSystem(string logDirectory, string? licenseKey, string? activationId, string machineId, string product,
		bool transmit, string? devName, Uri submitLogsEndpoint, bool writeToConsole)
	{
		this.logDirectory = logDirectory;
		this.licenseKey = licenseKey;
		this.activationId = activationId;
		transmitting = transmit;
		SessionId = Guid.NewGuid();
		UncleanlyEndedSessions = TakeUncleanlyEndedSessions(logDirectory);

		// The file sink is built directly, not through WriteTo.File, so that Flush can reach it.
#pragma warning disable CS0618
		file = new FileSink(Path.Combine(logDirectory, SessionId + LogExtension), new CompactJsonFormatter(), null, buffered: true);
#pragma warning restore CS0618
		submit = new SubmitLogsSink(submitLogsEndpoint);
		var configuration = new LoggerConfiguration()
			.Enrich.With(new IdentityEnricher(this))
			.Enrich.WithProperty("machineId", machineId)
			.Enrich.WithProperty("product", product)
			.Enrich.WithProperty("devName", devName)
			.WriteTo.Sink(file);
		if (writeToConsole)
			configuration.WriteTo.Console();
		// Transmission is checked as each event is written, so events after EndTransmission are
		// never queued for sending.
		if (transmit)
			configuration.WriteTo.Conditional(_ => transmitting, sink => sink.Sink(submit, new BatchingOptions()));
		logger = configuration.CreateLogger();
	}

	public ILogger Logger => logger;

	/// <summary>The session's id, its file's name.</summary>
	public Guid SessionId { get; }

	/// <summary>
	/// Earlier sessions in the log folder that never reached <see cref="StopAndFlush"/>, with their
	/// file's last write time. Each is reported by one session only.
	/// </summary>
	public IReadOnlyList<(Guid endedSessionId, DateTime lastWriteUtc)> UncleanlyEndedSessions { get; }

	/// <summary>(initialMs, count, averageMs, maxMs) of the POSTs to the SubmitLogs endpoint.</summary>
	public (long initialMs, int count, long averageMs, long maxMs) TransmissionStats => submit.Stats;

	public void ChangeIdentity(string? licenseKey, string? activationId)
	{
		this.licenseKey = licenseKey;
		this.activationId = activationId;
	}

	/// <summary>Stops sending; the file goes on.</summary>
	public void EndTransmission() => transmitting = false;

	public void Flush() => file.FlushToDisk();

	/// <summary>
	/// Sends what is pending, closes the file and marks the session closed. A cancel through
	/// <paramref name="token"/> gives up on the sends still running.
	/// </summary>
	public async Task StopAndFlush(CancellationToken token)
	{
		using (token.Register(submit.Cancel))
			await logger.DisposeAsync().ConfigureAwait(false);
		File.WriteAllText(Path.Combine(logDirectory, SessionId + ClosedExtension), "");
	}

	private static List<(Guid, DateTime)> TakeUncleanlyEndedSessions(string logDirectory)
	{
		var ended = new List<(Guid, DateTime)>();
		foreach (var path in Directory.EnumerateFiles(logDirectory, "*" + LogExtension))
		{
			var closed = Path.ChangeExtension(path, ClosedExtension);
			if (!Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var id) || File.Exists(closed))
				continue;
			ended.Add((id, File.GetLastWriteTimeUtc(path)));
			File.WriteAllText(closed, "");
		}
		return ended;
	}

	private sealed class IdentityEnricher : ILogEventEnricher
	{
		private readonly LogSystem system;
		public IdentityEnricher(LogSystem system) => this.system = system;

		public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
		{
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("licenseKey", system.licenseKey));
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("activationId", system.activationId));
		}
	}

	/// <summary>
	/// POSTs each batch as compact JSON lines. A failed POST is written to Serilog's SelfLog and the
	/// batch dropped, never thrown into the app.
	/// </summary>
	private sealed class SubmitLogsSink : IBatchedLogEventSink
	{
		private readonly HttpClient client = new();
		private readonly Uri endpoint;
		private readonly CompactJsonFormatter formatter = new();
		private readonly CancellationTokenSource stopping = new();
		private readonly object statsLock = new();
		private long initialMs, totalMs, maxMs;
		private int count;

		public SubmitLogsSink(Uri endpoint) => this.endpoint = endpoint;

		public (long, int, long, long) Stats
		{
			get { lock (statsLock) return (initialMs, count, count == 0 ? 0 : totalMs / count, maxMs); }
		}

		public void Cancel() => stopping.Cancel();

		public async Task EmitBatchAsync(IReadOnlyCollection<LogEvent> batch)
		{
			var body = new StringWriter();
			foreach (var logEvent in batch)
				formatter.Format(logEvent, body);

			var watch = Stopwatch.StartNew();
			try
			{
				using var content = new StringContent(body.ToString(), Encoding.UTF8, "application/vnd.serilog.clef");
				using var response = await client.PostAsync(endpoint, content, stopping.Token).ConfigureAwait(false);
				response.EnsureSuccessStatusCode();
			}
			catch ( Exception e )
			{
				SelfLog.WriteLine("submitting {0} log events failed: {1}", batch.Count, e.Message);
				return;
			}

			var ms = watch.ElapsedMilliseconds;
			lock (statsLock)
			{
				if (count == 0) initialMs = ms;
				count++;
				totalMs += ms;
				maxMs = Math.Max(maxMs, ms);
			}
		}

		public Task OnEmptyBatchAsync() => Task.CompletedTask;
	}
}
