// Stand-in for the vendor's telemetry log collector: it keeps each batch of log events POSTed to
// its SubmitLogs path, as it came, and hands them back to a GET there.
using System.Collections.Concurrent;

namespace Stubs;

sealed class LogCollector {
    internal const string Path = "/api/SubmitLogs";
    readonly ConcurrentQueue<string> batches = new();

    internal IReadOnlyList<string> Batches => batches.ToArray();

    internal (int, object?) Take(string method, string body) {
        if (method == "GET") {
            return (200, Batches);
        }
        batches.Enqueue(body);
        return (200, null);
    }
}
