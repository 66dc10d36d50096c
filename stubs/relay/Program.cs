// Stand-in for the group relay server: starts the loopback relay on the port given (or a free
// one) and prints the address to give ZENSAVIO as its relayUrl.
using ZensaVio.Stubs.Relay;

using var relay = new Relay();
var port = relay.Start(args.Length > 0 && int.TryParse(args[0], out var p) ? p : 0);
Console.WriteLine($"relay stand-in listening on ws://127.0.0.1:{port}");
await Task.Delay(Timeout.Infinite);
