using System.Buffers.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Stubs;

namespace Framework.Tests;

/// <summary>
/// The stand-in servers, started once for the test run on a free port of this machine, and the
/// texts the tests feed to the key checks.
/// </summary>
static class Stub {
    static readonly Lazy<StubServer> server = new(() => new StubServer(FreePort()));

    public static StubServer Server => server.Value;

    /// <summary>
    /// A port of this machine that nothing listens on.
    /// </summary>
    public static Uri Unreachable { get; } = new($"http://127.0.0.1:{FreePort()}/");

    public static int FreePort() {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// A record in the signed envelope's form whose signature is 64 random bytes, so it never
    /// verifies.
    /// </summary>
    public static string Forged(string json) {
        return Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json)) + "." + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(64));
    }

    public const string KeyRecord = """{"products":["Planner"],"expiration":null,"trial":false,"subscription":false,"activated":false,"users":1,"canOverwrite":false,"type":"Standard","name":"Ann Lee"}""";
}
