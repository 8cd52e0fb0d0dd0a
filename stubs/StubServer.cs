// Stand-in for the vendor's servers: one HTTP listener on 127.0.0.1 that hands each request to the
// stand-in service for its path.
using System.Net;
using System.Text;
using System.Text.Json;

namespace Stubs;

public sealed class StubServer : IDisposable {
    static readonly JsonSerializerOptions jsonOptions = new(JsonSerializerDefaults.Web);
    readonly HttpListener listener = new();
    readonly LogCollector collector = new();

    public StubServer(int port) {
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = serve();
    }

    public Uri Address { get; }

    /// <summary>
    /// The address the telemetry log collector takes batches at.
    /// </summary>
    public Uri SubmitLogsEndpoint => new(Address, LogCollector.Path);

    /// <summary>
    /// Each batch POSTed to the collector, in the order they came.
    /// </summary>
    public IReadOnlyList<string> SubmittedBatches => collector.Batches;

    async Task serve() {
        while (listener.IsListening) {
            HttpListenerContext context;
            try {
                context = await listener.GetContextAsync();
            } catch (Exception) {
                return;
            }
            _ = Task.Run(() => answer(context));
        }
    }

    void answer(HttpListenerContext context) {
        using var response = context.Response;
        string body;
        using (var reader = new StreamReader(context.Request.InputStream)) {
            body = reader.ReadToEnd();
        }
        int status;
        object? reply;
        var path = context.Request.Url!.AbsolutePath;
        if (path == LogCollector.Path) {
            (status, reply) = collector.Take(context.Request.HttpMethod, body);
        } else {
            try {
                var request = body == "" ? default : JsonDocument.Parse(body).RootElement;
                (status, reply) = path switch {
                    "/wasKeyRenewed" => LicenseServices.WasKeyRenewed(request, Address),
                    "/activationKeys" => LicenseServices.ActivationKeys(request),
                    "/verifyFlex" => LicenseServices.VerifyFlex(request),
                    _ => (404, null),
                };
            } catch (JsonException) {
                (status, reply) = (400, null);
            }
        }
        response.StatusCode = status;
        if (reply != null) {
            var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply, jsonOptions));
            response.ContentType = "application/json";
            response.OutputStream.Write(bytes);
        }
    }

    public void Dispose() {
        listener.Close();
    }
}
