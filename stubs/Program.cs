// Stand-in for the vendor's servers, which can't be had here: serves the license web service, the
// Flex verification service and the telemetry log collector on 127.0.0.1 at the port it is given,
// until its input closes.
using Stubs;

if (args.Length != 1 || !int.TryParse(args[0], out var port)) {
    Console.Error.WriteLine("usage: Stubs <port>");
    return 2;
}
using var server = new StubServer(port);
Console.WriteLine("serving on " + server.Address);
Console.In.ReadToEnd();
return 0;
