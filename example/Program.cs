// One short example of a caller of MelraZo.Client, e.g. against the stand-in in stubs/CortexServer:
// dotnet run --project example -- http://127.0.0.1:5000 ws://127.0.0.1:5000/ws [uuid] [account] [token] [nickname]
using MelraZo.Client;

string Argument(int index, string plain) => args.Length > index ? args[index] : plain;

var client = new CortexClient(Argument(0, "http://127.0.0.1:5000"), Argument(1, "ws://127.0.0.1:5000/ws"), "1.0", null, null, false);
var connected = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
client.OnLogin += (sender, e) => Console.WriteLine($"Logged in: {e.User}");
client.OnMessageConnectionStateChanged += (sender, e) =>
{
    Console.WriteLine($"Message connection: {e.ConnectionState}");
    if (e.ConnectionState == MessageConnectionStates.Connected)
        connected.TrySetResult();
};
client.OnMessage += (sender, e) => Console.WriteLine($"Message: {e.TextData}");

client.StartConnect(Argument(2, "example-user"), Argument(3, "example-account"), Argument(4, "example-token"), Argument(5, "Example"), false);
await connected.Task;

Console.WriteLine($"Server time: {await client.GetServerTimeAsync(true, CancellationToken.None)}");
var games = await client.RequestAsync("games", HttpMethod.Get, new Dictionary<string, object?> { ["page"] = 1, ["size"] = 10 });
Console.WriteLine($"GET games: {games.Data}");
var profile = await client.RequestAsync("profile", HttpMethod.Post, new Dictionary<string, object?> { ["language"] = "en", ["theme"] = "dark" });
Console.WriteLine($"POST profile: {profile.Data}");

string[] topics = { "news", "events" };
await client.SubscribeMessage(topics, CancellationToken.None);
Console.WriteLine($"Subscribed to {string.Join(", ", topics)}; press Enter to stop.");
// Read on another thread: replies from the message server complete on the client's receive loop.
await Task.Run(Console.ReadLine);

await client.UnsubscribeMessage(topics, CancellationToken.None);
client.Dispose();
