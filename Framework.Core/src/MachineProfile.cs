/*
 * Reports the OS version as (major, minor, build), the process and OS CPU architectures, and a
 * fixed list of four named machine facts. PropertiesEnricher adds any list of named values of that
 * shape onto each Serilog event it enriches.
 */
using System.Runtime.InteropServices;
using Serilog.Core;
using Serilog.Events;

namespace Framework.Core;

public static class OsVersion
{
	public static (int major, int minor, int build) Get()
	{
		var version = Environment.OSVersion.Version;
		return (version.Major, version.Minor, version.Build);
	}
}

public static class CpuArchitecture
{
	public static (Architecture processArchitecture, Architecture osArchitecture) Get() =>
		(RuntimeInformation.ProcessArchitecture, RuntimeInformation.OSArchitecture);
}

/// <summary>A few named facts about the machine, for the session's machine-profile event.</summary>
public static class MachineProfile
{
	/// <summary>
	/// TotalAvailableMemoryBytes is the memory the GC treats as available to the process, which can
	/// be below the machine's physical memory when a container or job limit applies.
	/// </summary>
	public static IReadOnlyList<KeyValuePair<string, object?>> Read() =>
	[
		new("processorCount", Environment.ProcessorCount),
		new("totalMemoryBytes", GC.GetGCMemoryInfo().TotalAvailableMemoryBytes),
		new("osDescription", RuntimeInformation.OSDescription),
		new("runtime", RuntimeInformation.FrameworkDescription),
	];
}

/// <summary>Adds the given named values onto each event, keeping any the event already has.</summary>
public sealed class PropertiesEnricher : ILogEventEnricher
{
	private readonly IReadOnlyList<KeyValuePair<string, object?>> properties;

	public PropertiesEnricher(IReadOnlyList<KeyValuePair<string, object?>> properties) => this.properties = properties;

	public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
	{
		// AddPropertyIfAbsent lets a property the event already carries, from its message template
		// or an earlier enricher, win over the value here.
		foreach (var (name, value) in properties)
			logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty(name, value));
	}
}
