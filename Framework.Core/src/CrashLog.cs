using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Serilog;
using Serilog.Events;

namespace Framework.Core;

/// <summary>Where an unexpected exception was intercepted.</summary>
public enum CrashSource
{
	Reported,
	Dispatcher,
	AppDomain,
	UnobservedTask,
}

public sealed class CrashReport
{
	private CrashReport(string signature) => Signature = signature;

	/// <summary>
	/// A short error id: the same for the same exception type thrown at the same place (the
	/// throwing method and its IL offset), different for another type or place.
	/// </summary>
	public string Signature { get; }

	public static CrashReport From(Exception exception)
	{
		if (exception == null) throw new ArgumentNullException(nameof(exception));

		var frame = new StackTrace(exception, false).GetFrame(0);
		var method = frame?.GetMethod();
		var place = method == null ? "" : $"{method.DeclaringType?.FullName}::{method}+{frame!.GetILOffset()}";
		var hash = SHA256.HashData(Encoding.UTF8.GetBytes(exception.GetType().FullName + "@" + place));
		return new CrashReport(Convert.ToHexString(hash, 0, 4));
	}
}

/// <summary>What <see cref="CrashLog.Record"/> logged.</summary>
public sealed record CrashRecordResult(CrashSource Source, string Signature, bool CanContinue, LogEventLevel Level);

public sealed class CrashLog
{
	public static CrashLog Shared { get; } = new();

	/// <summary>
	/// Logs one event with the exception, where it was intercepted, its signature and whether the
	/// app can continue; fatal when it cannot.
	/// </summary>
	public CrashRecordResult Record(ILogger logger, Exception exception, CrashSource source, bool canContinue)
	{
		var signature = CrashReport.From(exception).Signature;
		var level = canContinue ? LogEventLevel.Error : LogEventLevel.Fatal;
		logger.Write(level, exception, "unexpected exception from {crashSource}, error id {errorId}, canContinue {canContinue}", source, signature, canContinue);
		return new CrashRecordResult(source, signature, canContinue, level);
	}
}
