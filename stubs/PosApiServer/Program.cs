// Stand-in for the shop API server: serves the API that ApiService posts to, with in-memory state
// seeded from data.json, until Ctrl+C.
// Usage: PosApiServer <port> [data.json]
using PosApiServer;

int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
var dataPath = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppContext.BaseDirectory, "data.json");

using var server = new StubServer(port, dataPath);
server.Start();
Console.WriteLine($"API:   {server.ApiUrl}");
Console.WriteLine($"Files: {server.FileBaseUrl}");

var stop = new TaskCompletionSource();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
