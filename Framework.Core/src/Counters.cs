using System.Collections.Concurrent;

namespace Framework.Core;

/// <summary>
/// Named per-process counters, safe to increment from any thread. The session-end event carries
/// them.
/// </summary>
public static class Counters
{
	private static readonly ConcurrentDictionary<string, int> counts = new();

	public static void Increment(string name) => counts.AddOrUpdate(name, 1, (_, count) => count + 1);

	public static KeyValuePair<string, int>[] GetCounters() => counts.ToArray();
}
