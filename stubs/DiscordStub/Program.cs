// Stand-in for the Discord client: prints each rich presence activity LensCap sends.
// dotnet run --project stubs/DiscordStub [socket path]
using Telsavia.Stubs.DiscordStub;

var path = args.FirstOrDefault() ?? DiscordIpcStub.DefaultPath();
await using var stub = new DiscordIpcStub(path);
stub.ActivityReceived += activity => Console.WriteLine($"activity: {activity?.ToJsonString() ?? "(cleared)"}");
Console.WriteLine($"Discord stand-in listening on {path}; Ctrl+C ends it.");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
